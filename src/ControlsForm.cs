/*
 * A dialog for editing input bindings for guitar and drums, kept separately for the keyboard and
 * for each controller device. Four binding stores are held: a keyboard map and a per-device
 * profile map for each instrument. The field `bindings` points at whichever map matches the
 * current device and instrument, so edits write straight into that store. Clicking a row's button
 * sets a pending action, which is filled by a key press in ProcessCmdKey or by a controller change
 * seen by the 16 ms timer. Save closes with OK only when validation passes, and the public
 * properties hand out copies.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Windows.Forms;
namespace RockBand3DeluxeLauncher {
public sealed class ControlsForm:ResponsiveWindow{
 /// <summary>
 /// `bindings` is an alias of one of the four stores, not a copy. `baseline` is the controller
 /// state that later input is compared against, and `hasBaseline` says whether it has been read
 /// yet.
 /// </summary>
 readonly Dictionary<string,string> keyboard,drumKeyboard; readonly Dictionary<string,Dictionary<string,string>> profiles,drumProfiles; Dictionary<string,string> bindings; string selected="keyboard",selectedInstrument="guitar"; ComboBox device,instrument; Timer deviceTimer; ControllerDevices.State baseline; bool hasBaseline;
 /// <summary>
 /// `captureStarted` drives the 15-second capture timeout. `deviceTicks` counts timer ticks between
 /// device rescans. `rebuilding` blocks layout while the cards are half built. `deviceSignature`
 /// records the last device list seen.
 /// </summary>
 DateTime captureStarted; string pending; int deviceTicks; bool rebuilding; string deviceSignature="";
 Label title,hint,deviceLabel,instrumentLabel,deviceStatus,message,groupTitle,menuTitle; Button refresh,reset,cancel,save; AeroPane body; Card pads,menu;
 /// <summary>
 /// Only the guitar keyboard map comes from the caller; every other setting is whatever a new
 /// Settings holds.
 /// </summary>
 public ControlsForm(Dictionary<string,string> current,bool rendering):this(new Settings{Keys=current},rendering){}
 /// <summary>
 /// Bindings always returns a copy of the guitar keyboard map, whatever instrument is selected.
 /// </summary>
 public string DeviceId{get{return selected;}} public string Instrument{get{return selectedInstrument;}} public Dictionary<string,string> Bindings{get{return new Dictionary<string,string>(keyboard);}}
 public Dictionary<string,string> DrumBindings{get{return new Dictionary<string,string>(drumKeyboard);}}
 public Dictionary<string,Dictionary<string,string>> DeviceProfiles{get{return Copy(profiles,"guitar");}} public Dictionary<string,Dictionary<string,string>> DrumDeviceProfiles{get{return Copy(drumProfiles,"drums");}}
 /// <summary>
 /// A null source yields an empty map. Otherwise a new outer dictionary is built, with each profile
 /// passed through Normalize for the given instrument kind.
 /// </summary>
 static Dictionary<string,Dictionary<string,string>> Copy(Dictionary<string,Dictionary<string,string>> source,string kind){return source==null?new Dictionary<string,Dictionary<string,string>>():source.ToDictionary(p=>p.Key,p=>ControllerDevices.Normalize(p.Value,kind));}
 public ControlsForm(Settings current,bool rendering){
  // Any instrument value other than "drums" is treated as guitar. `bindings` starts on the
  // keyboard map, and RefreshDevices below repoints it through SelectBindings.
  keyboard=RockBand3DeluxeLauncher.Controls.Normalize(current.Keys,"guitar"); drumKeyboard=RockBand3DeluxeLauncher.Controls.Normalize(current.DrumKeys,"drums"); profiles=Copy(current.DeviceBindings,"guitar"); drumProfiles=Copy(current.DrumDeviceBindings,"drums"); selected=string.IsNullOrEmpty(current.InputDevice)?"keyboard":current.InputDevice; selectedInstrument=current.Instrument=="drums"?"drums":"guitar"; bindings=keyboard; preview=rendering; ShowInTaskbar=!rendering;
  Text="Controls · Rock Band 3 Deluxe"; ClientSize=new Size(940,740); MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterParent; KeyPreview=true; WindowButtons(false);
  body=new AeroPane { AutoScroll=true}; Controls.Add(body);
  title=AddLabel(body,"Controls",32,Aero.Ink); hint=AddLabel(body,"Choose an instrument and device. Click an action, then press a key, button or pad, or move an axis.",10,Aero.Muted); instrumentLabel=AddLabel(body,"Instrument",10,Aero.Muted); deviceLabel=AddLabel(body,"Device",10,Aero.Muted);
  // The action set differs per instrument, so a switch drops any pending capture and rebuilds the
  // rows.
  instrument=new AeroCombo(); instrument.Items.AddRange(new object[]{"Guitar","Drums"}); instrument.SelectedIndex=selectedInstrument=="drums"?1:0; instrument.SelectedIndexChanged+=delegate{selectedInstrument=instrument.SelectedIndex==1?"drums":"guitar"; pending=null; SelectBindings(); BuildGroups();}; body.Controls.Add(instrument);
  // RefreshDevices sets `refreshing` while it repopulates the list, so the change events it fires
  // are ignored here. Clearing `hasBaseline` makes the next capture read a fresh state from the
  // new device.
  device=new AeroCombo(); device.SelectedIndexChanged+=delegate{ if(refreshing||device.SelectedItem==null)return; selected=((InputDevice)device.SelectedItem).Id; pending=null; hasBaseline=false; SelectBindings();}; body.Controls.Add(device);
  refresh=Aero.Button("Refresh devices",Rectangle.Empty,false); refresh.Click+=delegate{RefreshDevices(true);}; body.Controls.Add(refresh); deviceStatus=AddLabel(body,"Scanning for controllers…",9,Aero.Muted); message=AddLabel(body,"",9,Aero.Muted); message.TextChanged+=delegate{RefreshLayout();};
  // Defaults are written into the current store key by key, so keys that the defaults lack keep
  // their values.
  reset=Aero.Button("Restore defaults",Rectangle.Empty,false); reset.Click+=delegate{pending=null; var defaults=selected=="keyboard"?RockBand3DeluxeLauncher.Controls.Defaults(selectedInstrument):ControllerDevices.Defaults(selectedInstrument); foreach(var pair in defaults)bindings[pair.Key]=pair.Value; RefreshKeys();}; Controls.Add(reset);
  cancel=Aero.Button("Cancel",Rectangle.Empty,false); cancel.Click+=delegate{DialogResult=DialogResult.Cancel;Close();}; Controls.Add(cancel);
  // Problem is checked again even though RefreshKeys already disables Save when it fails.
  save=Aero.Button("Save",Rectangle.Empty,true); save.Click+=delegate{if(Problem()!=null)return;DialogResult=DialogResult.OK;Close();}; Controls.Add(save); CancelButton=cancel;
  // The order matters: RefreshDevices needs the combo and status label, and RefreshKeys needs
  // `save` to exist. At 16 ms per tick, the 60-tick rescan in PollDevice runs about once a second.
  // No timer runs when rendering.
  RefreshDevices(true); BuildGroups(); RefreshLayout(); if(!rendering){deviceTimer=new Timer{Interval=16};deviceTimer.Tick+=PollDevice;deviceTimer.Start();}
 }
 protected override Size PreferredSizeLogical{get{return new Size(940,860);}}
 static Label AddLabel(Control parent,string text,float size,Color color){return Aero.Label(parent,text,Rectangle.Empty,size>=16?Aero.Display(size):Aero.UI(size,FontStyle.Regular),color);} readonly Dictionary<string,Button> keyButtons=new Dictionary<string,Button>(); readonly List<Control[]> rows=new List<Control[]>(); bool refreshing;
 /// <summary>
 /// The old cards are removed and disposed before new ones are made, and keyButtons and rows are
 /// cleared. `rebuilding` keeps LayoutContent from running on a half-built state.
 /// </summary>
 void BuildGroups(){rebuilding=true;keyButtons.Clear();rows.Clear(); if(pads!=null){body.Controls.Remove(pads);pads.Dispose();body.Controls.Remove(menu);menu.Dispose();} pads=new Card();menu=new Card();body.Controls.Add(pads);body.Controls.Add(menu); groupTitle=AddLabel(pads,selectedInstrument=="drums"?"DRUM PADS & PEDAL":"GUITAR",10,Aero.Muted); menuTitle=AddLabel(menu,"MENU & EXTRAS",10,Aero.Muted);
  // The first padCount actions go on the pads card (5 for drums, 9 for guitar), and the rest go on
  // the menu card.
  var actions=RockBand3DeluxeLauncher.Controls.ForInstrument(selectedInstrument); int padCount=selectedInstrument=="drums"?5:9;
  // The colour comes from the action's position in the global Actions list, and only the first
  // five get fret colours. For a controller, the click reads a baseline at once. If that read
  // fails, `hasBaseline` stays false and PollDevice takes its first read as the baseline.
  for(int n=0;n<actions.Length;n++){var action=actions[n];var card=n<padCount?pads:menu;int colour=Array.FindIndex(RockBand3DeluxeLauncher.Controls.Actions,a=>a.Id==action.Id);var label=AddLabel(card,action.Label,10,colour>=0&&colour<5?Aero.FretColors[colour]:Aero.Ink);var button=Aero.Button("",Rectangle.Empty,false);button.Font=Aero.UI(9,FontStyle.Bold);button.AccessibleName=action.Label;button.Click+=delegate{pending=action.Id;captureStarted=DateTime.UtcNow;hasBaseline=selected!="keyboard"&&ControllerDevices.Read(selected,out baseline);RefreshKeys();};card.Controls.Add(button);keyButtons.Add(action.Id,button);var clear=Aero.Button("×",Rectangle.Empty,false);clear.AccessibleName="Clear "+action.Label;clear.Link=true;clear.Click+=delegate{pending=null;bindings[action.Id]="";RefreshKeys();};card.Controls.Add(clear);rows.Add(new Control[]{label,button,clear});}
  RefreshKeys(); rebuilding=false; RefreshLayout();
 }
 /// <summary>
 /// Lays out the rows whose label belongs to this card and returns the card height. At width 400
 /// and scale 1: clear = min(124, 136) = 124 and label = max(75, 400 − 124 − 64) = 212. The binding
 /// button then sits at x = 233 and the × at x = 368. Each row is at least 38 high.
 /// </summary>
 int ArrangeCard(Card card,Label heading,int width){Place(heading,S(14),S(12),width-S(28),S(24));int y=S(46),gap=S(7);foreach(var row in rows.Where(r=>r[0].Parent==card)){int clear=Math.Min(S(124),width*34/100),label=Math.Max(S(75),width-clear-S(64)),height=Math.Max(S(38),TextHeight((Label)row[0],label,30));Place(row[0],S(14),y,label,height);Place(row[1],width-clear-S(43),y,clear,height);Place(row[2],width-S(32),y,S(26),height);y+=height+gap;}return y+S(10);}
 /// <summary>
 /// The action buttons sit along the bottom. Below a width of 500 they split the row into thirds:
 /// at width 400 each is (400 − 16) / 3 = 128.
 /// </summary>
 protected override void LayoutContent(){if(save==null||pads==null||rebuilding)return;ChromeLayout();int margin=S(22),y=ClientSize.Height-margin-S(42),actionWidth=ClientSize.Width-margin*2;if(actionWidth>=S(500)){Place(reset,margin,y,S(178),S(40));Place(cancel,ClientSize.Width-margin-S(250),y,S(110),S(40));Place(save,ClientSize.Width-margin-S(126),y,S(126),S(40));}else{int button=(actionWidth-S(16))/3;Place(reset,margin,y,button,S(40));Place(cancel,margin+button+S(8),y,button,S(40));Place(save,margin+2*(button+S(8)),y,button,S(40));}
  // The scrolling body fills the space between the header and the buttons. Its content width
  // leaves room for a vertical scrollbar.
  Place(body,margin,S(43),actionWidth,Math.Max(S(80),y-S(57)));int width=actionWidth-SystemInformation.VerticalScrollBarWidth-S(4),yy=0;Place(title,0,yy,width,S(55));yy+=S(62);int hintHeight=TextHeight(hint,width,30);Place(hint,0,yy,width,hintHeight);yy+=hintHeight+S(14);int controlHeight=Math.Max(S(35),device.PreferredHeight);
  // Wide bodies put the two combos and the refresh button on one row; narrow ones stack them.
  if(width>=S(650)){Place(instrumentLabel,0,yy,S(150),S(24));Place(deviceLabel,S(180),yy,width-S(180),S(24));yy+=S(29);Place(instrument,0,yy,S(160),controlHeight);Place(device,S(180),yy,width-S(344),controlHeight);Place(refresh,width-S(150),yy,S(150),controlHeight);yy+=controlHeight+S(10);}else{Place(instrumentLabel,0,yy,S(100),S(24));Place(instrument,S(112),yy,width-S(112),controlHeight);yy+=controlHeight+S(12);Place(deviceLabel,0,yy,width,S(24));yy+=S(28);Place(device,0,yy,width,controlHeight);yy+=controlHeight+S(8);Place(refresh,0,yy,S(160),S(36));yy+=S(44);}
  // At 680 or wider the two cards sit side by side; otherwise the menu card goes below the pads.
  // AutoScrollMinSize is set to the total height so the body can scroll.
  hintHeight=TextHeight(deviceStatus,width,30);Place(deviceStatus,0,yy,width,hintHeight);yy+=hintHeight+S(12); bool wide=width>=S(680);int col=wide?(width-S(18))/2:width;int lh=ArrangeCard(pads,groupTitle,col),rh=ArrangeCard(menu,menuTitle,col);Place(pads,0,yy,col,lh);Place(menu,wide?col+S(18):0,wide?yy:yy+lh+S(14),col,rh);yy+=(wide?Math.Max(lh,rh):lh+S(14)+rh)+S(14);hintHeight=TextHeight(message,width,65);Place(message,0,yy,width,hintHeight);body.AutoScrollMinSize=new Size(0,yy+hintHeight+S(12));}
 /// <summary>
 /// The first time a device is used with an instrument, a default profile is stored for it. That
 /// profile then appears in DeviceProfiles or DrumDeviceProfiles.
 /// </summary>
 void SelectBindings(){if(selected=="keyboard")bindings=selectedInstrument=="drums"?drumKeyboard:keyboard;else{var store=selectedInstrument=="drums"?drumProfiles:profiles;if(!store.ContainsKey(selected))store[selected]=ControllerDevices.Defaults(selectedInstrument);bindings=store[selected];}if(save!=null)RefreshKeys();}
 /// <summary>
 /// Every action id must be present in `bindings`, since the indexer is used directly. Save stays
 /// disabled during a capture or while validation fails. The message shows the problem in warning
 /// colour, the instrument tips, or the capture prompt.
 /// </summary>
 void RefreshKeys(){foreach(var pair in keyButtons){pair.Value.Text=pending==pair.Key?"Press input…":selected=="keyboard"?RockBand3DeluxeLauncher.Controls.Display(bindings[pair.Key]):ControllerDevices.Display(bindings[pair.Key]);((AeroButton)pair.Value).Highlight=pending==pair.Key;}string problem=Problem();save.Enabled=pending==null&&problem==null;string note=pending==null?problem??(selectedInstrument=="drums"?"Four pads and a kick pedal. Hit the pads directly; no strumming.\nOverdrive: complete a drum fill and hit the final green note.\nChanges apply the next time you start the game.":"Frets, strum and whammy can be used together.\nEach instrument and device keeps its own profile.\nChanges apply the next time you start the game."):"Press the new input for "+RockBand3DeluxeLauncher.Controls.ForInstrument(selectedInstrument).First(a=>a.Id==pending).Label+". Escape cancels controller capture.";message.Text=note;message.ForeColor=problem==null?Aero.Muted:Aero.Warning;RefreshLayout();}
 string Problem(){return selected=="keyboard"?RockBand3DeluxeLauncher.Controls.Validate(bindings,selectedInstrument):ControllerDevices.Validate(bindings,selectedInstrument);}
 /// <summary>
 /// If the list of ids and names is unchanged and the refresh is not forced, nothing is rebuilt. A
 /// saved device that is missing gets a placeholder entry. Because of that, First always finds the
 /// selection, whether it is the keyboard, a listed device or the placeholder.
 /// </summary>
 void RefreshDevices(bool force){var devices=ControllerDevices.List();deviceStatus.Text=ControllerDevices.Status;var signature=string.Join("|",devices.Select(d=>d.Id+":"+d.Name));if(!force&&signature==deviceSignature)return;deviceSignature=signature;refreshing=true;device.Items.Clear();device.Items.Add(new InputDevice { Id="keyboard",Name="Keyboard"});foreach(var item in devices)device.Items.Add(item); if(selected!="keyboard"&&!devices.Any(d=>d.Id==selected))device.Items.Add(new InputDevice{Id=selected,Name="Saved controller (disconnected)"});device.SelectedIndex=Enumerable.Range(0,device.Items.Count).First(i=>((InputDevice)device.Items[i]).Id==selected);refreshing=false;SelectBindings();RefreshLayout();}
 /// <summary>
 /// Rescans are skipped during a capture so the list is not rebuilt mid-capture. Reads only happen
 /// while capturing for a controller and while the form has focus.
 /// </summary>
 void PollDevice(object sender,EventArgs args){if(++deviceTicks>=60){deviceTicks=0;if(pending==null)RefreshDevices(false);}if(pending==null||selected=="keyboard"||!ContainsFocus)return;
  // After 15 seconds the capture is dropped. If the device is disconnected, a message is shown but
  // the capture stays pending. Buttons and hats are ANDed into the baseline, so an input held when
  // capture began drops out of the baseline once released, and Capture compares this narrowed
  // baseline with the current state.
  if(DateTime.UtcNow-captureStarted>TimeSpan.FromSeconds(15)){pending=null;RefreshKeys();return;}ControllerDevices.State state;if(!ControllerDevices.Read(selected,out state)){message.Text="Device disconnected. Reconnect it or choose Keyboard.";return;}if(!hasBaseline){baseline=state;hasBaseline=true;return;}baseline.Buttons&=state.Buttons;for(int i=0;i<Math.Min(baseline.HatCount,state.HatCount);i++)baseline.Hats[i]&=state.Hats[i];string bind=ControllerDevices.Capture(baseline,state);if(bind!=null){bindings[pending]=bind;pending=null;RefreshKeys();}}
 protected override bool ProcessCmdKey(ref Message msg,Keys keyData){
  // While a capture is pending, every key is swallowed. For a controller, only Escape does
  // anything, and it cancels. For the keyboard, modifiers are stripped; a key with no name leaves
  // the capture pending, and Escape is bound as a key rather than cancelling.
  if(pending!=null){ if(selected!="keyboard"){if((keyData&Keys.KeyCode)==Keys.Escape){pending=null;RefreshKeys();}return true;}string name=KeyName(keyData&Keys.KeyCode);if(name!=null){bindings[pending]=name;pending=null;RefreshKeys();}else message.Text="That key is unavailable. Try another one.";return true;}return base.ProcessCmdKey(ref msg,keyData);
 }
 /// <summary>
 /// The timer is stopped before disposal so no tick runs against a disposed form.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing&&deviceTimer!=null){deviceTimer.Stop();deviceTimer.Dispose();}base.Dispose(disposing);}
 /// <summary>
 /// Digit and letter key codes map to their own character. Numpad digits become "Numpad" plus 0–9,
 /// and 112–135 become F1–F24: for example, 113 − 111 gives "F2". Unlisted keys return null.
 /// </summary>
 public static string KeyName(Keys key){int code=(int)key;if((code>=48&&code<=57)||(code>=65&&code<=90))return((char)code).ToString();if(code>=96&&code<=105)return"Numpad"+(code-96);if(code>=112&&code<=135)return"F"+(code-111);switch(key){case Keys.Back:return"Backspace";case Keys.Tab:return"Tab";case Keys.Return:return"Return";case Keys.ShiftKey:case Keys.LShiftKey:case Keys.RShiftKey:return"Shift";case Keys.ControlKey:case Keys.LControlKey:case Keys.RControlKey:return"Control";case Keys.Menu:case Keys.LMenu:case Keys.RMenu:return"Alt";case Keys.Pause:return"Pause";case Keys.Capital:return"CapsLock";case Keys.Escape:return"Escape";case Keys.Space:return"Space";case Keys.Prior:return"PageUp";case Keys.Next:return"PageDown";case Keys.End:return"End";case Keys.Home:return"Home";case Keys.Left:return"Left";case Keys.Up:return"Up";case Keys.Right:return"Right";case Keys.Down:return"Down";case Keys.Snapshot:return"PrintScreen";case Keys.Insert:return"Insert";case Keys.Delete:return"Delete";case Keys.Add:return"NumpadPlus";case Keys.Subtract:return"NumpadMinus";case Keys.Multiply:return"NumpadStar";case Keys.Divide:return"NumpadSlash";case Keys.NumLock:return"NumLock";case Keys.Scroll:return"ScrollLock";case Keys.Oemtilde:return"Backtick";case Keys.OemMinus:return"Minus";case Keys.Oemplus:return"Plus";case Keys.Oemcomma:return"Comma";case Keys.OemPeriod:return"Period";case Keys.OemSemicolon:return"Semicolon";case Keys.OemQuestion:return"Slash";case Keys.OemPipe:return"Backslash";case Keys.OemOpenBrackets:return"LBracket";case Keys.OemCloseBrackets:return"RBracket";case Keys.OemQuotes:return"Quote";default:return null;}}
 /// <summary>
 /// With preview set, the window is shown without taking focus. DoEvents and PerformLayout let it
 /// lay out before the whole window is drawn into a bitmap of its size and saved as a PNG.
 /// </summary>
 readonly bool preview; protected override bool ShowWithoutActivation{get{return preview;}} public void Render(string output){Show();Application.DoEvents();PerformLayout();using(Bitmap bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height));bitmap.Save(output,System.Drawing.Imaging.ImageFormat.Png);}}
}}
