/*
 * Provides the launcher's custom-painted controls and its controller-binding logic. The file
 * picker display, fret row and cover art all follow the same pattern: opaque user painting, with
 * the backdrop drawn by Aero.PaintBackground, then drawing in a fixed logical coordinate space
 * scaled to the control's size. ControllerDevices loads a native input library once, lists devices
 * and reads their state snapshots. It turns the difference between two snapshots into binding
 * strings such as "button:3", "hat:0:4" or "axis:1:0:32767". It also validates and serializes maps
 * from Controls.Actions ids to those strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace RockBand3DeluxeLauncher {
public sealed class FileDisplay : Control {
    /// <summary>
    /// A null value is stored as "", and the same string feeds the accessible description and the
    /// tooltip before the control repaints.
    /// </summary>
    public string Value { get { return value; } set { this.value = value ?? ""; AccessibleDescription = this.value; tip.SetToolTip(this, this.value); Invalidate(); } }
    readonly ToolTip tip = new ToolTip { AutoPopDelay = 15000 };
    string value = "";
    public FileDisplay() {
        // With Opaque, AllPaintingInWmPaint and an empty OnPaintBackground, nothing erases the
        // control, so OnPaint must cover every pixel itself, starting with Aero.PaintBackground.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Aero.Canvas;
        AccessibleName = "Game file";
    }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e) {
        var g=e.Graphics;
        Aero.PaintBackground(this,g);
        g.SmoothingMode=SmoothingMode.AntiAlias;
        Aero.DrawPanel(g,new RectangleF(1,1,Width-3,Height-3),Aero.Surface,Aero.Edge,6);
        // The layout is designed for a control 62 units tall. For example, Height 93 gives scale
        // 1.5, and Width 300 gives logicalWidth 200, so both text boxes are 141 units wide,
        // starting at x 49.
        float scale=Height/62f;
        g.ScaleTransform(scale,scale);
        float logicalWidth=Width/scale;
        using(var pen=new Pen(Aero.Accent,1.5f)){
            // Outline of a page with its top-right corner folded, drawn at (29,19)-(36,26).
            g.DrawPolygon(pen,new[]{new PointF(17,19),new PointF(29,19),new PointF(36,26),new PointF(36,43),new PointF(17,43)});
            g.DrawLines(pen,new[]{new PointF(29,19),new PointF(29,26),new PointF(36,26)});
        }
        // With no value, the two lines show prompts; otherwise they show the file name and the
        // name of the folder that contains it.
        using(var font=Aero.UI(11,FontStyle.Bold))Aero.Text(g,string.IsNullOrEmpty(value)?"Choose your game":Path.GetFileName(value),font,Aero.Ink,new RectangleF(49,7,logicalWidth-59,25),StringAlignment.Near);
        using(var font=Aero.UI(9.5f))Aero.Text(g,string.IsNullOrEmpty(value)?"default.xex from your extracted copy":Path.GetFileName(Path.GetDirectoryName(value)),font,Aero.Muted,new RectangleF(49,31,logicalWidth-59,22),StringAlignment.Near);
    }
    protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
}
public sealed class Frets : Control {
    /// <summary>
    /// OnPaint indexes both arrays from 0 to 4, so each needs at least five entries, and each
    /// ColorOrder value must be a valid index into Aero.FretColors.
    /// </summary>
    public string[] KeyLabels = { "1", "2", "3", "4", "5" };
    public int[] ColorOrder = { 0, 1, 2, 3, 4 };
    public Frets() { SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Aero.Canvas; }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g=e.Graphics;
        Aero.PaintBackground(this,g);
        g.SmoothingMode=SmoothingMode.AntiAlias;
        // Logical space is 325 by 55. Panels are 51 wide at a step of 63, so the fifth spans from
        // 253 to 304.
        g.ScaleTransform(Width/325f,Height/55f);
        for(int i=0;i<5;i++){
            Color c=Aero.FretColors[ColorOrder[i]];
            var r=new RectangleF(i*63+1,3,51,44);
            Aero.DrawPanel(g,r,Aero.Mix(Aero.Surface,c,.12f),Aero.Mix(Aero.Edge,c,.55f),6);
            using(var brush=new SolidBrush(c))g.FillRectangle(brush,r.X+8,r.Y+5,r.Width-16,3);
            r.Y+=4;
            // The font shrinks as labels grow: 13 for up to two characters, 9 for three to five,
            // and 7 beyond that.
            using(var font=Aero.UI(KeyLabels[i].Length>5?7:KeyLabels[i].Length>2?9:13,FontStyle.Bold))Aero.Text(g,KeyLabels[i],font,c,r,StringAlignment.Center);
        }
    }
}
public sealed class SleeveArt : Control {
    readonly Bitmap cover;
    [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern bool DestroyIcon(IntPtr icon);
    public SleeveArt() {
        AccessibleName="Original Rock Band 3 cover art";
        // If the embedded image is absent, cover stays null and OnPaint falls back to a panel with
        // the drawn pick.
        using(var stream=typeof(SleeveArt).Assembly.GetManifestResourceStream("rock-band-3-cover.png"))
        if(stream!=null)using(var source=Image.FromStream(stream))cover=new Bitmap(source);
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Aero.Canvas;
    }
    protected override void Dispose(bool disposing) { if (disposing && cover != null) cover.Dispose(); base.Dispose(disposing); }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // Pressing the left button on the art drags the window, but only when the form is an
        // AeroWindow.
        var window=FindForm() as AeroWindow;
        if(e.Button==MouseButtons.Left&&window!=null)window.DragWindow();
    }
    /// <summary>
    /// Draws in a 220 by 220 design space mapped onto bounds; Save and Restore leave the caller's
    /// transform untouched.
    /// </summary>
    static void Pick(Graphics g,RectangleF bounds){
        var state=g.Save();
        g.TranslateTransform(bounds.X,bounds.Y);
        g.ScaleTransform(bounds.Width/220,bounds.Height/220);
        using(var body=new GraphicsPath()){
            body.AddBezier(24,26,61,3,159,3,196,26);body.AddBezier(196,26,236,56,184,140,128,198);
            body.AddBezier(128,198,117,209,103,209,92,198);body.AddBezier(92,198,36,140,-16,56,24,26);
            body.CloseFigure();
            using(var brush=new LinearGradientBrush(new Rectangle(0,0,220,220),Aero.Accent,Color.FromArgb(36,92,183),115))g.FillPath(brush,body);
            using(var edge=new Pen(Color.FromArgb(161,223,255),2))g.DrawPath(edge,body);
        }
        // The bolt is filled with the canvas colour rather than cut out, so it only looks
        // transparent over a canvas-coloured background.
        var cut=new[]{new PointF(126,44),new PointF(67,120),new PointF(108,120),new PointF(93,167),new PointF(155,91),new PointF(116,91)};
        using(var brush=new SolidBrush(Aero.Canvas))g.FillPolygon(brush,cut);
        g.Restore(state);
    }
    /// <summary>
    /// Renders the pick into a 256 by 256 bitmap with a 10-pixel margin and writes it to path as an
    /// icon file.
    /// </summary>
    public static void SaveIcon(string path){
        using(var art=new Bitmap(256,256)){
            using(var graphics=Graphics.FromImage(art)){
                graphics.SmoothingMode=SmoothingMode.AntiAlias;
                Pick(graphics,new RectangleF(10,10,236,236));
            }
            // GetHicon creates an unmanaged icon handle. The icon is cloned and saved while the
            // handle is alive, and the finally block frees the handle even if saving throws.
            IntPtr handle=art.GetHicon();
            try{using(var icon=(Icon)Icon.FromHandle(handle).Clone())using(var file=File.Create(path))icon.Save(file);}
            finally{DestroyIcon(handle);}
        }
    }
    protected override void OnPaint(PaintEventArgs e) {
        var graphics=e.Graphics; Aero.PaintBackground(this,graphics); graphics.SmoothingMode=SmoothingMode.AntiAlias;
        if(cover!=null&&Width>10&&Height>10){
            // The source rectangle skips the top 102 pixel rows of the cover image.
            var art=new Rectangle(0,102,cover.Width,cover.Height-102);
            // Uniform fit with a one-pixel margin, centred. For example, art 500 by 400 in a 252
            // by 202 control gives scale min(0.5, 0.5), so it is drawn 250 by 200 at (1,1).
            float scale=Math.Min((Width-2)/(float)art.Width,(Height-2)/(float)art.Height);
            var target=new RectangleF((Width-art.Width*scale)/2,(Height-art.Height*scale)/2,art.Width*scale,art.Height*scale);
            graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
            using(var path=Aero.Round(target,8)){
                // Clipping to the rounded path trims the image corners; the clip is restored
                // before the border is stroked so the outline is not clipped.
                var state=graphics.Save();graphics.SetClip(path,CombineMode.Intersect);
                graphics.DrawImage(cover,target,art,GraphicsUnit.Pixel);graphics.Restore(state);
                using(var edge=new Pen(Aero.Edge))graphics.DrawPath(edge,path);
            }
            return;
        }
        var panel=new RectangleF(.5f,.5f,Width-1,Height-1);
        Aero.DrawPanel(graphics,panel,Aero.Surface,Aero.Edge,8);
        // The fallback pick takes 65% of the shorter side and is centred.
        float icon=Math.Min(Width,Height)*.65f;
        Pick(graphics,new RectangleF((Width-icon)/2,(Height-icon)/2,icon,icon));
    }
}
/// <summary>
/// ToString returns Name so list controls show the device name.
/// </summary>
public sealed class InputDevice { public string Id; public string Name; public override string ToString() { return Name; } }
public static class ControllerDevices {
    /// <summary>
    /// The library is loaded once by full path from the runtime folder. A zero handle means it
    /// failed to load, which List and Read check before calling native code.
    /// </summary>
    readonly static IntPtr library = LoadLibrary(Path.Combine(GameFiles.AppRoot, "runtime", "beatles-input.dll"));
    public static string Status = "Scanning for controllers…";
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern IntPtr LoadLibrary(string path);
    [DllImport("beatles-input.dll", CallingConvention=CallingConvention.Cdecl)] static extern int BR_List([Out] NativeDevice[] devices, int capacity);
    [DllImport("beatles-input.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)] static extern int BR_Read(string id,out State state);
    [DllImport("beatles-input.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)] public static extern float BR_Value(ref State state,string binding);
    /// <summary>
    /// Id and Name arrive as fixed-size byte buffers; Utf8 decodes them up to the first zero byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)] struct NativeDevice { [MarshalAs(UnmanagedType.ByValArray,SizeConst=128)] public byte[] Id; [MarshalAs(UnmanagedType.ByValArray,SizeConst=256)] public byte[] Name; public int Buttons; public int Axes; public int Hats; }
    [StructLayout(LayoutKind.Sequential)] public struct State { public ulong Buttons; [MarshalAs(UnmanagedType.ByValArray,SizeConst=16)] public int[] Axes; [MarshalAs(UnmanagedType.ByValArray,SizeConst=4)] public byte[] Hats; public int AxisCount; public int HatCount; }
    static string Utf8(byte[] value) { int n=Array.IndexOf(value,(byte)0); return Encoding.UTF8.GetString(value,0,n<0?value.Length:n); }
    public static List<InputDevice> List() {
        var devices=new List<InputDevice>();
        if(library==IntPtr.Zero){Status="Controller support is missing. Extract the complete package.";return devices;}
        var native=new NativeDevice[32];int count=BR_List(native,native.Length);
        // Status is shared text for the UI. A count of -2 means scanning is still in progress, any
        // other negative count means failure, and 0 means no device.
        Status=count==-2?"Scanning for controllers…":count<0?"Could not initialize controller support.":count==0?"No controller connected. Connect a Windows-compatible controller or guitar.":"Select a device, then click an action to assign its button, D-pad or axis.";
        // Min guards against a count larger than the buffer; a negative count runs no iterations.
        for(int i=0;i<Math.Min(count,native.Length);i++)devices.Add(new InputDevice{Id=Utf8(native[i].Id),Name=Utf8(native[i].Name)});
        return devices;
    }
    /// <summary>
    /// Returns false, with a default state, when the library is missing or BR_Read returns 0.
    /// </summary>
    public static bool Read(string id,out State state) { state=new State(); return library!=IntPtr.Zero&&BR_Read(id,out state)!=0; }
    public static Dictionary<string, string> Defaults(string instrument = "guitar") {
        // Values are positional, one per Controls.Actions entry in order, and "" means unassigned.
        // More than 15 actions would index past this array.
        var values = new[] {"button:0","button:1","button:3","button:2","button:4","hat:0:1","hat:0:4","","button:6","button:5","button:7","hat:0:8","hat:0:2","button:0","button:1"};
        if(instrument=="drums"){values[7]="";values[9]="";}
        return Controls.Actions.Select((a,i)=>new{a.Id,v=values[i]}).ToDictionary(x=>x.Id,x=>x.v);
    }
    public static Dictionary<string, string> Normalize(Dictionary<string, string> source,string instrument = "guitar") {
        var defaults=Defaults(instrument);
        // Ids absent from source take the default, while a present null becomes "" (explicitly
        // unassigned). Keys not in Controls.Actions are dropped.
        return Controls.Actions.ToDictionary(a=>a.Id,a=>source!=null&&source.ContainsKey(a.Id)?source[a.Id]??"":defaults[a.Id]);
    }
    public static string Display(string binding) {
        if(string.IsNullOrEmpty(binding))return "Unassigned";
        // Bindings have the form kind:index[:...], and the index is shown one-based.
        var parts=binding.Split(':');int i;if(parts.Length<2||!int.TryParse(parts[1],out i))return "Unassigned";
        if(parts[0]=="button")return "Button "+(i+1);
        // Hat bit 1 is up, 4 is down, 8 is left and any other value is right. Hat 0 gets no
        // number, so "hat:1:2" shows "D-pad → 2".
        if(parts[0]=="hat"&&parts.Length==3)return "D-pad "+(parts[2]=="1"?"↑":parts[2]=="4"?"↓":parts[2]=="8"?"←":"→")+(i==0?"":" "+(i+1));
        // The direction comes from the fourth field, the end value.
        if(parts[0]=="axis"&&parts.Length==4)return "Axis "+(i+1)+(parts[3]=="32767"?" +":" −");
        return "Unassigned";
    }
    /// <summary>
    /// Empty is valid and means unassigned. Button index is below 64 to fit the 64-bit mask, hat
    /// index is below 4 with a single direction bit, and axis index is below 16 with a 16-bit start
    /// and an end at either extreme that differs from the start.
    /// </summary>
    public static bool ValidBinding(string value) {
        if(string.IsNullOrEmpty(value))return true;
        var p=value.Split(':');int i,start,end;
        if(p.Length<2||!int.TryParse(p[1],out i)||i<0)return false;
        if(p[0]=="button")return p.Length==2&&i<64;
        if(p[0]=="hat")return p.Length==3&&i<4&&new[]{"1","2","4","8"}.Contains(p[2]);
        if(p[0]=="axis")return p.Length==4&&i<16&&int.TryParse(p[2],out start)&&int.TryParse(p[3],out end)&&start>=-32768&&start<=32767&&(end==-32768||end==32767)&&start!=end;
        return false;
    }
    /// <summary>
    /// Controls passes its own key check and display for keyboard bindings, here and to Serialize.
    /// </summary>
    public static string Validate(Dictionary<string, string> bindings,string instrument = "guitar",Func<string,bool> valid = null,Func<string,string> display = null) {
        valid=valid??ValidBinding;display=display??Display;
        string[] isolated={"green","red","yellow","blue","orange","start"};
        // Indexing throws if bindings lacks one of these ids, so callers pass a complete map such
        // as Normalize produces.
        foreach(var name in isolated)if(string.IsNullOrEmpty(bindings[name]))return "Assign an input to "+Controls.ForInstrument(instrument).First(a=>a.Id==name).Label+".";
        // At least one of strum_up and strum_down must be set; drums get menu wording instead.
        if(bindings["strum_up"]==""&&bindings["strum_down"]==""){
            if(instrument=="drums")return "Assign a menu up or down input.";
            return "Assign at least one strum input.";
        }
        var owner=new Dictionary<string,ControlAction>();
        foreach(var action in Controls.ForInstrument(instrument)) {
            string value=bindings[action.Id]; if(!valid(value))return "Assign a valid input to "+action.Label+".";
            if(value=="")continue;
            var parts=value.Split(':');
            // The axis key drops the start value, so "axis:2:0:32767" and "axis:2:-5:32767" both
            // become "axis:2:32767" and conflict.
            string key=parts[0]=="axis"?parts[0]+":"+parts[1]+":"+parts[3]:value;
            ControlAction previous;
            // Two actions may share an input only when their Output values match.
            if(owner.TryGetValue(key,out previous)&&previous.Output!=action.Output)return display(value)+" is assigned to both "+previous.Label+" and "+action.Label+".";
            // A null return means the bindings passed every check.
            owner[key]=action;
        }
        return null;
    }
    public static string Capture(State before, State now) {
        // Only buttons newly pressed since before count, and the lowest one wins. For example,
        // before 0b0100 and now 0b0110 give changed 0b0010, which returns "button:1".
        ulong changed=now.Buttons&~before.Buttons;
        for(int b=0;b<64;b++)if((changed&(1UL<<b))!=0)return "button:"+b;
        // Only hats reported in both snapshots are checked, for a direction bit that was clear
        // before and is set now.
        for(int h=0;h<Math.Min(before.HatCount,now.HatCount);h++)foreach(int bit in new[]{1,2,4,8})if((now.Hats[h]&bit)!=0&&(before.Hats[h]&bit)==0)return "hat:"+h+":"+bit;
        // An axis must move more than 14000 from its previous value. The binding records that
        // resting value and the extreme in the direction of movement, so 0 moving to -20000 gives
        // "axis:a:0:-32768".
        for(int a=0;a<Math.Min(before.AxisCount,now.AxisCount);a++)if(Math.Abs(now.Axes[a]-before.Axes[a])>14000)return "axis:"+a+":"+before.Axes[a]+":"+(now.Axes[a]>before.Axes[a]?32767:-32768);
        // Checks run in the order buttons, hats, then axes; null means no new input yet.
        return null;
    }
    public static string Serialize(Dictionary<string, string> bindings,string instrument = "guitar",Func<string,bool> valid = null,Func<string,string> display = null) {
        // Invalid bindings raise an ArgumentException carrying the validation message.
        string error=Validate(bindings,instrument,valid,display);if(error!=null)throw new ArgumentException(error);
        // Writes every Controls.Actions id in order as id=binding joined by ';'. For drums, whammy
        // and solo are always written empty.
        return string.Join(";",Controls.Actions.Select(a=>a.Id+"="+((instrument=="drums"&&(a.Id=="whammy"||a.Id=="solo"))?"":bindings[a.Id])));
    }
}
/// <summary>
/// Default holds the constructor's key argument, and Output groups actions that Validate allows to
/// share one input.
/// </summary>
public sealed class ControlAction { public string Id,Label,Default,Output;
    public ControlAction(string id,string label,string key,string output){Id=id;Label=label;Default=key;Output=output;}
}
}
