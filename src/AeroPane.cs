/*
 * A Panel that paints its whole background itself through Aero.PaintBackground and asks
 * Aero.SetWindowTheme for the DarkMode_Explorer theme once its window handle exists.
 */
using System.Windows.Forms;
using System;

namespace RockBand3DeluxeLauncher {
    public sealed class AeroPane : Panel {
        public AeroPane() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Opaque, true);
            BackColor = Aero.Canvas;
        }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Aero.SetWindowTheme(Handle, "DarkMode_Explorer", null); }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { Aero.PaintBackground(this, e.Graphics); base.OnPaint(e); }
        /// <summary>
        /// Scrolling invalidates the panel and all children, so the background is painted again
        /// over the scrolled area.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs e) { base.OnScroll(e); Invalidate(true); }
    }
}
