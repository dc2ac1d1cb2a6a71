/*
 * Shows the packages already recorded in the userdata index and lets the user pick one or more
 * song files to import. Choose runs DlcInstaller.Import for each selected file in turn on a worker
 * task, routes its progress text back to the status label and counts imported, already-installed
 * and failed files. A shared CancellationTokenSource and busy flag tie the import loop to the
 * Close button and the closing event, so while an import runs both cancel it instead of closing.
 * After each batch the list is reloaded from disk.
 */
using System; using System.Drawing; using System.IO; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;

namespace RockBand3DeluxeLauncher {
    // Imports Xbox 360 DLC packages into the same userdata root used by the launcher.
    public sealed class DlcForm : ResponsiveWindow {
        private Label title, hint, status; private ListBox installed; private Button add, close; private ProgressBar progress;
        private AeroPane body; private CancellationTokenSource cancellation; private bool busy; private readonly bool preview;
        /// <summary>
        /// When rendering is true the window stays out of the taskbar, and ShowWithoutActivation
        /// keeps it from taking focus.
        /// </summary>
        public DlcForm(bool rendering = false) {
            preview = rendering;
            ShowInTaskbar = !rendering; Text="Import DLC · Rock Band 3 Deluxe"; ClientSize=new Size(760,560); WindowButtons(false); StartPosition=FormStartPosition.CenterParent;
            body=new AeroPane(){AutoScroll=true}; Controls.Add(body);
            title=Aero.Label(body,"Songs & DLC",Rectangle.Empty,Aero.Display(27f),Aero.Ink);
            hint=Aero.Label(body,"Choose Rock Band 3 Xbox 360 DLC or custom songs, including _rb3con files without an extension. Extract ZIP or RAR downloads first. Restart the game to scan imported songs.",Rectangle.Empty,Aero.UI(10f),Aero.Muted);
            installed=new ListBox(){Font=Aero.UI(10f),BackColor=Aero.Canvas,ForeColor=Aero.Ink,BorderStyle=BorderStyle.FixedSingle,HorizontalScrollbar=true,IntegralHeight=false}; body.Controls.Add(installed);
            status=Aero.Label(body,"",Rectangle.Empty,Aero.UI(10f),Aero.Muted); progress=new ProgressBar(){Visible=false,Style=ProgressBarStyle.Marquee}; body.Controls.Add(progress);
            add=Aero.Button("Choose song packages",Rectangle.Empty,true); add.Click+=Choose; Controls.Add(add);
            // While busy, both the button and Escape (through CancelButton) only request
            // cancellation; the running Import then throws OperationCanceledException and Choose
            // ends the batch.
            close=Aero.Button("Close",Rectangle.Empty,false); close.Click+=delegate { if(busy) cancellation.Cancel(); else Close(); }; Controls.Add(close); CancelButton=close;
            // Closing is refused while busy so the form is not disposed under a running import;
            // the user closes again once the finally block in Choose clears busy.
            FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;cancellation.Cancel();status.Text="Cancelling the current import…";}};
            RefreshInstalled(); RefreshLayout();
        }
        protected override Size PreferredSizeLogical { get { return new Size(760,600); } }
        protected override bool ShowWithoutActivation { get { return preview; } }
        protected override void LayoutContent() {
            // Layout is skipped until close, the last control the constructor builds, exists. At a
            // scale where S returns its argument, a 760-wide client gives width 712, and close
            // gets min(128, 696*40/100=278)=128, leaving 568 for add.
            if(close==null) return; ChromeLayout(); int M=S(24f); Size c=ClientSize; int width=c.Width-M*2,y=0,buttonGap=S(16f),closeWidth=Math.Min(S(128f),(width-buttonGap)*40/100),addWidth=width-buttonGap-closeWidth;
            Place(add,M,c.Height-M-S(42f),addWidth,S(42f)); Place(close,M+addWidth+buttonGap,c.Height-M-S(42f),closeWidth,S(42f));
            // The body starts 48 below the top and stops above the 42-high button row; the inner
            // width w reserves room for a vertical scrollbar so the labels wrap the same way
            // whether or not it shows.
            Place(body,M,S(48f),width,Math.Max(S(80f),c.Height-M-S(108f))); int w=width-SystemInformation.VerticalScrollBarWidth-S(4f); int h=TextHeight(title,w,48); Place(title,0,y,w,h); y+=h+S(12f);
            int hintH=TextHeight(hint,w,72); Place(hint,0,y,w,hintH); y+=hintH+S(16f);
            // The list takes whatever height the labels, progress bar and status leave, but never
            // less than S(130f); AutoScrollMinSize then lets the body scroll when that minimum
            // overflows.
            int statusH=TextHeight(status,w,54),listH=Math.Max(S(130f),body.ClientSize.Height-y-statusH-S(44f)); Place(installed,0,y,w,listH); y+=listH+S(12f);
            Place(progress,0,y,w,S(12f)); y+=S(22f); Place(status,0,y,w,statusH); body.AutoScrollMinSize=new Size(0,y+statusH+S(8f));
        }
        /// <summary>
        /// Errors from reading the index are shown in the status label instead of propagating,
        /// leaving the list empty.
        /// </summary>
        private void RefreshInstalled() { installed.Items.Clear(); try { var records=DlcInstaller.ListInstalled(); foreach(var r in records) installed.Items.Add(r); status.Text=records.Count==0?"No DLC imported yet.":records.Count+" DLC package(s) installed. Existing packages are never replaced."; } catch(Exception e){ status.Text=e.Message; } }
        private async void Choose(object sender,EventArgs args) {
            using(OpenFileDialog dialog=new OpenFileDialog()) {
                dialog.Title="Choose Rock Band 3 DLC or custom songs"; dialog.Filter="Xbox 360 song packages (all files)|*.*"; dialog.CheckFileExists=true; dialog.Multiselect=true;
                if(dialog.ShowDialog(this)!=DialogResult.OK) return;
                // Everything set here is undone in the finally block, which also reloads the list
                // and writes a summary such as "2 imported · 1 already installed · 0 failed."
                // followed by last or the restart hint.
                busy=true; cancellation=new CancellationTokenSource(); add.Enabled=false; close.Text="Cancel import"; progress.Visible=true; int imported=0,already=0,failed=0; string last=null;
                // Progress<string> is created on the UI thread, so reports raised on the worker
                // task are posted back to it; the IsDisposed check drops any that arrive after the
                // form is gone.
                var feedback=new Progress<string>(delegate(string text){ if(!IsDisposed){status.Text=text;RefreshLayout();} });
                try {
                    // Files are imported one at a time. A failing file only increments failed and
                    // stores its message in last, so a later failure overwrites an earlier one and
                    // the loop goes on; cancellation breaks out while keeping packages already
                    // installed.
                    foreach(var file in dialog.FileNames) { try { var result=await Task.Run(()=>DlcInstaller.Import(file,cancellation.Token,r=>((IProgress<string>)feedback).Report(r))); if(result.AlreadyInstalled) already++; else imported++; }
                        catch(OperationCanceledException){last="Import cancelled. Completed packages were kept.";break;}
                        catch(Exception ex){failed++;last=Path.GetFileName(file)+": "+ex.Message;}
                    }
                } finally { busy=false; cancellation.Dispose(); cancellation=null; progress.Visible=false; add.Enabled=true; close.Text="Close"; RefreshInstalled(); status.Text=imported+" imported · "+already+" already installed · "+failed+" failed. "+(last??"Restart the game to scan the new songs."); RefreshLayout(); }
            }
        }
    }
}
