/*
 * Shows a settings dialog whose rows live in a SquareGrid. Form_Load reads each option through the
 * static registry getters at the bottom of the class, then BuildSettings adds a title, six toggle
 * rows, three text-box rows and one reset button, each with its own draw callback. Toggle taps
 * flow through Setting_Click into the matching bool field. The text boxes keep their own text
 * until MenuSave_Click validates the delay, writes every value under HKEY_CURRENT_USER, updates
 * the startup and Long_Send shortcuts and passes the lists and flags to MM methods. Cancel and
 * deactivation unhook the resize, deactivate and input-panel handlers before the dialog result is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Reflection;
using Microsoft.WindowsCE.Forms;
using Microsoft.Win32;
using System.IO;
using MMTaskManager.Properties;

/// <summary>
/// The caller sees the outcome through DialogResult: OK once MenuSave_Click gets past the delay
/// check, Cancel after MenuCancel_Click or Form_Deactivate.
/// </summary>
class InfoDialog : System.Windows.Forms.Form {

    #region Internal Classes

    /// <summary>
    /// Data for one toggle row, shared by DrawCheckSetting and Setting_Click. StatusText is the
    /// bold title and also the key Setting_Click matches on. Name is the description, and Status is
    /// the current state. Help is the wrapped description that DrawCheckSetting writes during
    /// layout and uses only to measure height.
    /// </summary>
    private class CheckSetting {
        public string StatusText { get { return status_text; } set { status_text = value; } }
        public string Name { get { return name; } set { name = value; } }
        public bool Status { get { return status; } set { status = value; } }
        public string Help { get { return help; } set { help = value; } }

        private string status_text;
        private string name;
        private bool status;
        private string help;
    }

    #endregion

    #region Variables

    /// <summary>
    /// The grid holding every row, and the only control the constructor adds to the form; the text
    /// boxes reach it through sc.AddControl while their rows are drawn.
    /// </summary>
    private SquareGrid sc;
    /// <summary>
    /// The soft input panel; its EnabledChanged resizes the grid, and it is switched off again
    /// before the dialog closes.
    /// </summary>
    private InputPanel ip;
    /// <summary>
    /// The last form size pushed to sc by Form_Resize. It starts as Size.Empty, so the first resize
    /// to any non-empty size is applied.
    /// </summary>
    private System.Drawing.Size client_size;
    /// <summary>
    /// Lists read in Form_Load and copied into the text boxes; saving reads the boxes, so edits
    /// never flow back into these fields.
    /// </summary>
    private string position_fix;
    private string exclude_list;
    /// <summary>
    /// Working copies of the toggles. They are filled from the registry in Form_Load (send_key from
    /// the Long_Send shortcut instead), flipped by Setting_Click and written by MenuSave_Click.
    /// </summary>
    private bool close_on_x;
    private bool send_key;
    private bool confirm_close_all;
    private bool tap_launch;
    private bool show_mem;
    private bool run_boot;
    
    /// <summary>
    /// Edit boxes hosted inside grid rows. DrawTextBoxSetting places each one by its row label, and
    /// MenuSave_Click reads their text.
    /// </summary>
    private TextBox tb_position_fix;
    private TextBox tb_exclude_list;
    private TextBox tb_delay;
    
    /// <summary>
    /// Checkbox images loaded in Form_Load. DrawCheckSetting picks one by CheckSetting.Status and
    /// also uses its size for the row layout.
    /// </summary>
    private System.Drawing.Bitmap bmpCheckBox;
    private System.Drawing.Bitmap bmpUnCheckBox;

    #endregion

    /// <summary>
    /// Releases the grid, edit boxes, bitmaps, input panel and menu; Form_Deactivate calls this
    /// directly right after cancelling.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            if (sc != null) sc.Dispose();
            if (tb_position_fix != null) tb_position_fix.Dispose();
            if (tb_exclude_list != null) tb_exclude_list.Dispose();
            if (tb_delay != null) tb_delay.Dispose();
            if (bmpCheckBox != null) bmpCheckBox.Dispose();
            if (bmpUnCheckBox != null) bmpUnCheckBox.Dispose();
            if (ip != null) ip.Dispose();
            if (this.Menu != null) this.Menu.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Initialization

    /// <summary>
    /// Builds only the menu, input panel, edit boxes and an empty grid; no rows exist until
    /// Form_Load runs BuildSettings. With ControlBox off, the menu's Save and Cancel items and
    /// deactivation are what end the dialog.
    /// </summary>
    public InfoDialog(System.Windows.Forms.Form owner) {
        this.MinimizeBox = false;
        this.ControlBox = false;
        this.Owner = owner;

        System.Windows.Forms.MainMenu menu = new System.Windows.Forms.MainMenu() ;
        System.Windows.Forms.MenuItem menuItemSave = new System.Windows.Forms.MenuItem() { Text = Language.Strings[22] } ;
        menuItemSave.Click += MenuSave_Click ;
        System.Windows.Forms.MenuItem menuItemCancel = new System.Windows.Forms.MenuItem() { Text = Language.Strings[23] } ;
        menuItemCancel.Click += MenuCancel_Click ;
        menu.MenuItems.Add(menuItemSave);
        menu.MenuItems.Add(menuItemCancel);
        this.Menu = menu;

        ip = new InputPanel() ;
        ip.EnabledChanged += InputPanel_EnabledChanged ;

        tb_exclude_list = new TextBox() ;
        tb_exclude_list.BorderStyle = System.Windows.Forms.BorderStyle.None;
        tb_position_fix = new TextBox() ;
        tb_position_fix.BorderStyle = System.Windows.Forms.BorderStyle.None;
        tb_delay = new TextBox();
        tb_delay.BorderStyle = System.Windows.Forms.BorderStyle.None;
        
        sc = new SquareGrid(Color.White) ;
        // The grid starts at the form's size; Form_Resize and InputPanel_EnabledChanged resize it
        // later.
        sc.Size = this.Size;
        // Row taps go to Setting_Click, and button presses inside a row go to Setting_ButtonClick.
        sc.ItemClicked(Setting_Click);
        sc.SelectedItemChange(Setting_ButtonClick);
        this.Controls.Add(sc);

        this.Load += Form_Load ;
        this.Resize += Form_Resize ;
        this.Deactivate += Form_Deactivate ;
    }

    /// <summary>
    /// Every setting is read before BuildSettings, because each row copies its initial state from
    /// these fields when it is created.
    /// </summary>
    private void Form_Load(object sender, System.EventArgs e) {
        try {
            bmpCheckBox = Resources.check;
            bmpUnCheckBox = Resources.uncheck;
            position_fix = getListFixPosition();
            tb_position_fix.Text = position_fix;
            exclude_list = getExcludeList();
            tb_exclude_list.Text = exclude_list;
            tb_delay.Text = LoadOnBootDelay().ToString();
            tap_launch = TapLaunch();
            confirm_close_all = ConfirmCloseAll();
            close_on_x = getClickXAction();
            run_boot = LoadOnBoot();
            show_mem = ShowDetails();

            // send_key is on only when the shortcut exists and the text left in buff by
            // MM.SHGetShortcutTarget equals this executable's quoted full path. The string.Equals
            // comparison is ordinal, so a target that differs in letter case or carries arguments
            // gives false.
            if ( File.Exists(@"\Windows\Long_Send.lnk") ) {
                StringBuilder buff = new StringBuilder(1024);
                StringBuilder link = new StringBuilder(@"\Windows\Long_Send.lnk");
                MM.SHGetShortcutTarget(link, buff, buff.Capacity);
                string exe = string.Format("\"{0}\"", Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName);
                send_key = exe.Equals(buff.ToString());
            } else {
                send_key = false;
            }

            BuildSettings();
            // The handler is unhooked only after the rows are built, so BuildSettings cannot add a
            // second set of rows. After an exception it stays attached, and the message box
            // reports the error.
            this.Load -= this.Form_Load;
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, Language.Strings[24], MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }
    }

    /// <summary>
    /// Adds eleven rows in display order: the title, the load-on-boot toggle, the boot-delay box,
    /// five more toggles, the exclude and position boxes, and the reset button. Text and button
    /// rows are later told apart only by their label strings.
    /// </summary>
    private void BuildSettings() {
        //title
        ClientDisplay title = new ClientDisplay(Language.Strings[10], Language.Strings[10]);
        title.SetDrawFunction(DrawTitle);
        sc.AddClient(title);

        //checkbox
        CheckSetting boot_info = new CheckSetting() ;
        boot_info.StatusText = Language.Strings[32];
        boot_info.Name = Language.Strings[33];
        boot_info.Status = run_boot;
        // Each CheckSetting instance is passed as both ClientDisplay arguments; Setting_Click reads it back
        // through item.GetTag().
        ClientDisplay boot_setting = new ClientDisplay(boot_info, boot_info);
        boot_setting.SetDrawFunction(DrawCheckSetting);
        sc.AddClient(boot_setting);
        // Text-box and button rows carry strings rather than CheckSetting objects, so
        // Setting_Click's type test lets taps on them pass untouched.
        ClientDisplay delay_setting = new ClientDisplay(Language.Strings[34], Language.Strings[35]);
        delay_setting.SetDrawFunction(DrawTextBoxSetting);
        sc.AddClient(delay_setting);
        CheckSetting tap_launch_info = new CheckSetting() ;
        tap_launch_info.StatusText = Language.Strings[19];
        tap_launch_info.Name = Language.Strings[20];
        tap_launch_info.Status = tap_launch;
        ClientDisplay tap_launch_setting = new ClientDisplay(tap_launch_info, tap_launch_info);
        tap_launch_setting.SetDrawFunction(DrawCheckSetting);
        sc.AddClient(tap_launch_setting);
        CheckSetting close_on_x_info = new CheckSetting() ;
        close_on_x_info.StatusText = Language.Strings[15];
        close_on_x_info.Name = Language.Strings[16];
        close_on_x_info.Status = close_on_x;
        ClientDisplay close_on_x_setting = new ClientDisplay(close_on_x_info, close_on_x_info);
        close_on_x_setting.SetDrawFunction(DrawCheckSetting);
        sc.AddClient(close_on_x_setting);
        CheckSetting confirm_close_all_info = new CheckSetting() ;
        confirm_close_all_info.StatusText = Language.Strings[13];
        confirm_close_all_info.Name = Language.Strings[14];
        confirm_close_all_info.Status = confirm_close_all;
        ClientDisplay confirm_close_all_setting = new ClientDisplay(confirm_close_all_info, confirm_close_all_info);
        confirm_close_all_setting.SetDrawFunction(DrawCheckSetting);
        sc.AddClient(confirm_close_all_setting);
        CheckSetting show_mem_info = new CheckSetting() ;
        show_mem_info.StatusText = Language.Strings[36];
        show_mem_info.Name = Language.Strings[37];
        show_mem_info.Status = show_mem;
        ClientDisplay show_mem_setting = new ClientDisplay(show_mem_info, show_mem_info);
        show_mem_setting.SetDrawFunction(DrawCheckSetting);
        sc.AddClient(show_mem_setting);
        CheckSetting send_key_info = new CheckSetting() ;
        send_key_info.StatusText = Language.Strings[17];
        send_key_info.Name = Language.Strings[18];
        send_key_info.Status = send_key;
        ClientDisplay send_key_setting = new ClientDisplay(send_key_info, send_key_info);
        send_key_setting.SetDrawFunction(DrawCheckSetting);
        sc.AddClient(send_key_setting);

        //textbox
        ClientDisplay exclude_setting = new ClientDisplay(Language.Strings[11], Language.Strings[11]);
        exclude_setting.SetDrawFunction(DrawTextBoxSetting);
        sc.AddClient(exclude_setting);
        ClientDisplay position_setting = new ClientDisplay(Language.Strings[12], Language.Strings[12]);
        position_setting.SetDrawFunction(DrawTextBoxSetting);
        sc.AddClient(position_setting);
        // The reset row's label becomes its button text in DrawButtonSetting, and that text is
        // what Setting_ButtonClick compares against Language.Strings[21].
        ClientDisplay reset_setting = new ClientDisplay(Language.Strings[21], Language.Strings[21]);
        reset_setting.SetDrawFunction(DrawButtonSetting);
        sc.AddClient(reset_setting);
    }

    #endregion

    #region Event Handler

    /// <summary>
    /// The item argument is not consulted; the button is recognised only by its text.
    /// </summary>
    private void Setting_ButtonClick(ClientDisplay item, ItemButton button) {
        // Only the button labelled Language.Strings[21] is handled. It resets the exclude box to the built-in
        // list; nothing is saved until Save is chosen.
        if (button.GetText() == Language.Strings[21]) {
            // This default must stay identical to the one in getExcludeList(), or reset and first run would
            // disagree.
            tb_exclude_list.Text = "gwes.exe;services.exe;shell32.exe;manila.exe;cprog.exe;nk.exe;filesys.exe;device.exe;";
        }
    }
    
    /// <summary>
    /// Rows whose tag is null or not a CheckSetting, such as the title, text-box and reset rows,
    /// are ignored here.
    /// </summary>
    private void Setting_Click(ClientDisplay item) {
        if (item.GetTag() != null) {
            if (item.GetTag() is CheckSetting) {
                CheckSetting status_info = (CheckSetting)item.GetTag();
                // Flips the shared CheckSetting object. BuildSettings passes the same instance as
                // both ClientDisplay arguments, so the drawing code sees the new state too.
                status_info.Status = !status_info.Status;

                // A row is matched to its field by its title string, so each CheckSetting title
                // must stay distinct and equal to the Language.Strings entry used in BuildSettings.
                if (status_info.StatusText == Language.Strings[15]) {//close on x
                    close_on_x = status_info.Status;
                } else if (status_info.StatusText == Language.Strings[17]) {//send key shortcut
                    send_key = status_info.Status;
                } else if (status_info.StatusText == Language.Strings[19]) {//tap launch
                    tap_launch = status_info.Status;
                } else if (status_info.StatusText == Language.Strings[13]) {//confirm close all
                    confirm_close_all = status_info.Status;
                } else if (status_info.StatusText == Language.Strings[32]) {//load on boot
                    run_boot = status_info.Status;
                } else if (status_info.StatusText == Language.Strings[36]) {//show process memory
                    show_mem = status_info.Status;
                }
              
                // Status is changed before this call, so any redraw it causes reads the new value
                // through the shared CheckSetting.
                item.UpdateDisplayGrid(item.GetBounds().Width, item.GetTop(), true, true);
            }
        }
    }

    /// <summary>
    /// When the panel appears, the grid shrinks to VisibleDesktop, and the focused text box, if
    /// any, is looked up among the rows by GetControl. Hiding the panel restores the grid to the
    /// form's size. Both branches end in Invalidate so the new size is repainted.
    /// </summary>
    private void InputPanel_EnabledChanged(object sender, System.EventArgs e) {
        if ( ip.Enabled) {
            this.sc.Size = new System.Drawing.Size(ip.VisibleDesktop.Width, ip.VisibleDesktop.Height);
            Control c = null;
            if (tb_exclude_list.Focused) {
                c = tb_exclude_list;
            } else if (tb_delay.Focused) {
                c = tb_delay;
            } else if (tb_position_fix.Focused) {
                c = tb_position_fix;
            }

            if (c != null) {
                ClientDisplay info = sc.GetAllItems().Find((ClientDisplay i) => { return i.GetControl() != null && i.GetControl() == c; });
                if (info != null) {
                    Rectangle cri = info.GetBounds();
                    int bottom = cri.Y + cri.Height;

                    // Only a row whose bottom lies below the visible height triggers a change, and
                    // the negative overshoot goes to the first item's SetTop. For example, visible
                    // height 188 and row bottom 250 give SetTop(-62); a row ending at 150 changes
                    // nothing.
                    if (bottom > ip.VisibleDesktop.Height) {
                        sc.GetAllItems()[0].SetTop(ip.VisibleDesktop.Height - bottom);
                    }
                }
            }
        } else {
            this.sc.Size = this.Size;
        }
        sc.Invalidate();
    }

    /// <summary>
    /// Losing activation counts as Cancel: the handlers are unhooked, DialogResult is set to Cancel
    /// and the form is disposed at once.
    /// </summary>
    private void Form_Deactivate(object sender, System.EventArgs e) {
        this.MenuCancel_Click(null, null);
        this.Dispose(true);
    }
    
    /// <summary>
    /// EnabledChanged is unhooked before the panel is switched off, so turning it off does not
    /// resize and repaint the grid of a closing dialog. Nothing is written here, so toggle and text
    /// changes made in the dialog are dropped.
    /// </summary>
    private void MenuCancel_Click(object sender, System.EventArgs e) {
        this.Deactivate -= Form_Deactivate;
        this.Resize -= Form_Resize;
        this.ip.EnabledChanged -= InputPanel_EnabledChanged;
        this.ip.Enabled = false;
        this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
    }

    private void MenuSave_Click(object sender, System.EventArgs e) {
        try {
            // Blank or unparsable delay text shows a message, focuses tb_delay and returns before
            // any handler is removed, so the dialog stays open and working. int.Parse accepts
            // surrounding spaces and a sign, so " 20 " gives 20 and "-5" gives -5. A number too
            // large for int throws OverflowException, which lands in the same catch.
            int delay_time = 0;

            try {
                if (string.IsNullOrEmpty(this.tb_delay.Text.Trim())) {
                    throw new Exception();
                }
                delay_time = int.Parse(this.tb_delay.Text);
            } catch (Exception) {
                MessageBox.Show("Please enter a valid delay time.", "Boot Delay Time");
                this.tb_delay.Focus();
                return;
            }

	        // From here on the dialog is closing, so the handlers are unhooked as in
	        // MenuCancel_Click.
	        this.Deactivate -= Form_Deactivate;
            this.Resize -= Form_Resize;
            this.ip.EnabledChanged -= InputPanel_EnabledChanged ;
            this.ip.Enabled = false;
       
            // Both lists are trimmed, lowercased and given a trailing ';' when non-empty. For
            // example, " A.exe;B.EXE " becomes "a.exe;b.exe;", "x.exe;" is kept as is, and an
            // empty box stays empty. The same strings go to the registry and to MM below.
            string excluded_list = this.tb_exclude_list.Text.Trim().ToLower();
		    string position_list = this.tb_position_fix.Text.Trim().ToLower();

            if (!string.IsNullOrEmpty(excluded_list) && excluded_list[excluded_list.Length - 1] != ';') {
                excluded_list += ";";
            }
            if (!string.IsNullOrEmpty(position_list) && position_list[position_list.Length - 1] != ';') {
                position_list += ";";
            }

            // Toggles are stored as DWORD 1 or 0, which matches the static getters, where any
            // non-zero value reads as true; the delay is stored as parsed.
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "ExcludeList", excluded_list);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "PositionFix", position_list);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "TapLaunch", tap_launch ? 1 : 0, RegistryValueKind.DWord);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "ConfirmCloseAll", confirm_close_all ? 1 : 0, RegistryValueKind.DWord);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "CloseOnX", close_on_x ? 1 : 0, RegistryValueKind.DWord);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "LoadOnBoot", run_boot ? 1 : 0, RegistryValueKind.DWord);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "LoadOnBootDelay", delay_time, RegistryValueKind.DWord);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "ShowProcessMemory", show_mem ? 1 : 0, RegistryValueKind.DWord);
            
            // exe is built the same way as in Form_Load, so the target written to the Long_Send
            // shortcut is compared against the same form of the path.
            string startup_lnk_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup);
            string exe = string.Format("\"{0}\"", Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName);

            // The startup shortcut is always recreated with a "startup" argument, taking the path
            // from Utilities.GetAppDirectory(). Any existing link is deleted first because SHCreateShortcut is given a
            // path that already exists.
            if (run_boot) {
                StringBuilder src_lnk = new StringBuilder(Path.Combine(startup_lnk_path, "MMTaskManager.lnk"));
                StringBuilder src_exe = new StringBuilder(string.Format("\"{0}\" startup", Path.Combine(Utilities.GetAppDirectory(), "MMTaskManager.exe")));
                if (File.Exists(src_lnk.ToString())) {
                    File.Delete(src_lnk.ToString());
                }
                MM.SHCreateShortcut(src_lnk, src_exe);
            } else {
                // With load-on-boot off, the startup shortcut is removed; File.Delete does not
                // throw when the file itself is absent.
                File.Delete(Path.Combine(startup_lnk_path, "MMTaskManager.lnk"));
            }
            
            // Turning send_key on replaces any existing Long_Send shortcut with one aimed at exe.
            // Turning it off deletes the shortcut only when its target equals exe, so a shortcut
            // aimed at another program is left in place.
            if (send_key) {
                StringBuilder src_lnk = new StringBuilder(@"\Windows\Long_Send.lnk");
                StringBuilder src_exe = new StringBuilder(exe);
                if (File.Exists(src_lnk.ToString())) {
                    File.Delete(src_lnk.ToString());
                }
                MM.SHCreateShortcut(src_lnk, src_exe);
            } else if (File.Exists(@"\Windows\Long_Send.lnk")) {
                StringBuilder buff = new StringBuilder(1024);
                StringBuilder link = new StringBuilder(@"\Windows\Long_Send.lnk");
                MM.SHGetShortcutTarget(link, buff, buff.Capacity);
                if (exe.Equals(buff.ToString())) {
                    File.Delete(@"\Windows\Long_Send.lnk");
                }
            }

            // The registry and shortcuts are written before these calls, so an exception here
            // still leaves the stored values in place. Any exception is shown by the outer catch,
            // and DialogResult is set to OK afterwards.
            MM.MMSetExcludeList(excluded_list);
            MM.MMSetPositionFixList(position_list);
            MM.MMStartTaskbarHook(tap_launch);
            MM.MMSetCloseOnX(close_on_x);
            MessageBox.Show(Language.Strings[28], Language.Strings[29], MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, Language.Strings[24], MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }
        this.DialogResult = System.Windows.Forms.DialogResult.OK;
    }

    #endregion

    #region Drawing

    /// <summary>
    /// Draw callback for the three text rows. Layout records the label area as areas[0] and the
    /// framed edit area as areas[1], binds and positions the matching TextBox, and sets the row
    /// height. The draw pass paints the label, frame and bottom divider into image and hands the
    /// TextBox to sc.AddControl. Example with gap 2 and a 14 px label: the fill area starts at y
    /// 8+14+4 = 26 and is 22 high, the row is 14+22+20 = 56 high, and the box top is bounds.Y+30.
    /// </summary>
    private void DrawTextBoxSetting(int width, bool draw, bool layout, bool pressed, List<ItemButton> buttons, List<System.Drawing.Rectangle> areas, ref System.Drawing.Bitmap image, object data, bool refresh, ref System.Drawing.Rectangle bounds, ref System.Windows.Forms.Control control) {
        Graphics g = null;
        Bitmap bmp = null;
        Font f = null;
        int gap = SquareGrid.DISPLAY_PADDING;
        SolidBrush sbText = null;
        Pen pLine = null;

        try {
            if ( draw || layout ) {
                // A 1x1 bitmap supplies a Graphics for MeasureString before the row's real image
                // size is known.
                bmp = new Bitmap(1, 1);
                g = Graphics.FromImage(bmp);
                f = new Font("Tahoma",9.0f,FontStyle.Bold);
                string txt = (string)data;
                
                if (layout) {
                    // Text rows have no buttons, so layout empties any lists the grid passed in
                    // before adding areas.
                    buttons.Clear();
                    areas.Clear();
                    Size szTxt = g.MeasureString(txt, f).ToSize();

                    Rectangle crsTxt = new Rectangle(gap*3, gap*4, szTxt.Width, szTxt.Height);
                    areas.Add(crsTxt);

                    Rectangle crsFill = new Rectangle(crsTxt.X, crsTxt.Y + crsTxt.Height + gap*2, width - gap*6, szTxt.Height + gap*4);
                    areas.Add(crsFill);

                    // Label text picks the edit box: Language.Strings[11] binds tb_exclude_list and Language.Strings[12]
                    // binds tb_position_fix, while Language.Strings[34] binds tb_delay. A label matching none
                    // leaves control as passed in, and a null control then throws into the empty
                    // catch, leaving the row unlaid.
                    if (txt.Equals(Language.Strings[11])) {
                        control = tb_exclude_list;
                    } else if (txt.Equals(Language.Strings[12])) {
                        control = tb_position_fix;
                    } else if (txt.Equals(Language.Strings[34])) {
                        control = tb_delay;
                    }

                    control.Location = new System.Drawing.Point(crsFill.X + gap + 2, bounds.Y + crsFill.Y + gap*2);
                    // The text box is sized to the fill area minus one gap on each side, so it
                    // sits inside the rounded frame drawn by ImageHelper.DrawRoundedRectangle rather than over its border.
                    control.Size = new Size(crsFill.Width - gap*2, crsFill.Height - gap*2);

                    bounds = new Rectangle(bounds.X, bounds.Y, width, crsTxt.Height + crsFill.Height + gap*10);
                }

                if (draw) {
                    sbText = new SolidBrush(Color.Black);
                    pLine = new Pen(Color.LightGray);

                    // A new image is made whenever layout ran, since the height may have changed,
                    // and the old one is disposed first. Unlike the checkbox row, this row
                    // repaints on every draw.
                    if (image == null || layout) {
                        if ( image != null) image.Dispose();
                        image = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
                    }

                    // The scratch Graphics is replaced by one on image, and finally disposes that
                    // one. image itself stays with the caller through the ref parameter.
                    g.Dispose();
                    g = Graphics.FromImage(image);
                    g.Clear(Utilities.BackgroundColor);
                    g.DrawLine(pLine, 0, bounds.Height - 1, bounds.Width, bounds.Height - 1);

                    g.DrawString(txt, f, sbText, areas[0]);

                    ImageHelper.DrawRoundedRectangle(g, Color.Gray, Color.White, areas[1], new System.Drawing.Size(SquareGrid.CORNER_SIZE, SquareGrid.CORNER_SIZE));
                    sc.AddControl(control);
                }
            }
        } catch {

        } finally {
            if (f != null) f.Dispose();
            if (g != null) g.Dispose();
            if (bmp != null) bmp.Dispose();
            if (sbText != null) sbText.Dispose();
            if (pLine != null) pLine.Dispose();
        }
    }

    /// <summary>
    /// Measures, resizes and rebuilds the image on every draw or layout call, with no caching. The
    /// height is the text height plus six gaps. The top half gets a gradient from light gray to the
    /// base gray, and the white text is centred; for example, width 240 and text width 80 put it at
    /// x = 80.
    /// </summary>
    private void DrawTitle(int width, bool draw, bool layout, bool pressed, List<ItemButton> buttons, List<System.Drawing.Rectangle> areas, ref System.Drawing.Bitmap image, object data, bool refresh, ref System.Drawing.Rectangle bounds, ref System.Windows.Forms.Control control) {
        Font f = null;
        Graphics g = null;
        Bitmap bmp = null;
        int gap = SquareGrid.DISPLAY_PADDING;
        SolidBrush sbText = null;
        
        try {
            if ( draw || layout ) {
                bmp = new Bitmap(1, 1);
                g = Graphics.FromImage(bmp);
                f = new Font("Tahoma",10.0f,FontStyle.Bold);

                string txt = (string)data;
                Size szTxt = g.MeasureString(txt, f).ToSize();

                bounds = new Rectangle(bounds.X, bounds.Y, width, szTxt.Height + gap*6);
                if (image != null) image.Dispose();
                image = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
                sbText = new SolidBrush(Color.White);

                g.Dispose();
                g = Graphics.FromImage(image);

                g.Clear(Color.FromArgb(100,100,100));
                ImageHelper.FillGradient(g, new Rectangle(0, 0, bounds.Width, bounds.Height / 2), Color.FromArgb(175,175,175), Color.FromArgb(100,100,100), GradientDirection.Vertical);

                g.DrawString(txt, f, sbText, (bounds.Width - szTxt.Width) / 2, (bounds.Height - szTxt.Height) / 2);
            }
        } catch {

        } finally {
            if (g != null) g.Dispose();
            if (f != null) f.Dispose();
            if (bmp != null) bmp.Dispose();
            if (sbText != null) sbText.Dispose();
        }
    }

    /// <summary>
    /// areas must stay in the order title, description, checkbox, because the draw pass reads
    /// areas[0], [1] and [2] by index. Row height is the title height plus the description height
    /// plus eight gaps, and the checkbox is centred vertically. With gap 2, heights 14 and 24 and a
    /// 20 px box, the row is 54 high and the box top is (54-20)/2 = 17.
    /// </summary>
    private void DrawCheckSetting(int width, bool draw, bool layout, bool pressed, List<ItemButton> buttons, List<System.Drawing.Rectangle> areas, ref System.Drawing.Bitmap image, object data, bool refresh, ref System.Drawing.Rectangle bounds, ref System.Windows.Forms.Control control) {
        Font fTitle = null;
        Font fDesc = null;
        Graphics g = null;
        Bitmap bmp = null;
        Bitmap bmpStatus = null;
        int gap = SquareGrid.DISPLAY_PADDING;
        SolidBrush sbText = null;
        SolidBrush sbHelp = null;
        Pen pLine = null;
        
        try {
            if ( draw || layout ) {
                bmp = new Bitmap(1, 1);
                g = Graphics.FromImage(bmp);
                fTitle = new Font("Tahoma",9.0f,FontStyle.Bold);
                fDesc = new Font("Tahoma",8.0f,FontStyle.Regular);

                CheckSetting status = (CheckSetting)data;
                if (status.Status) {
                    bmpStatus = bmpCheckBox;
                } else {
                    bmpStatus = bmpUnCheckBox;
                }
            
                if (layout) {
                    areas.Clear();
                    buttons.Clear();
                    // When SquareGrid._IsHighQualityImage is false, the checkbox bitmap is shown at half its size.
                    Size szBmpDisplay = new Size(SquareGrid._IsHighQualityImage ? bmpStatus.Width : bmpStatus.Width / 2, SquareGrid._IsHighQualityImage ? bmpStatus.Height : bmpStatus.Height / 2);
                    // The title and description columns get the width left after the checkbox and
                    // eight gaps, e.g. 240 - 20 - 16 = 204 with gap 2.
                    int maxTitleWidth = width - szBmpDisplay.Width - gap*8;
                    // Help holds Name wrapped by Utilities.WrapText to the width left of the checkbox. When it
                    // is empty, "TEMP" is measured so the description line still gets one line of
                    // height.
                    status.Help = Utilities.WrapText(status.Name, fDesc, maxTitleWidth);
                    Size szTxtTitle = g.MeasureString(status.StatusText, fTitle).ToSize();
                    
                    Rectangle crsTxtTitle = new Rectangle(gap*3, gap*4, maxTitleWidth, szTxtTitle.Height);
                    areas.Add(crsTxtTitle);

                    Size szTxtDesc = g.MeasureString(status.Help == "" ? "TEMP" : status.Help, fDesc).ToSize();

                    Rectangle crsTxtDesc = new Rectangle(crsTxtTitle.X + gap*2, crsTxtTitle.Y + crsTxtTitle.Height, maxTitleWidth - gap*2, szTxtDesc.Height);
                    areas.Add(crsTxtDesc);

                    bounds = new Rectangle(bounds.X, bounds.Y, width, crsTxtTitle.Height + crsTxtDesc.Height + gap*8);

                    // The checkbox sits three gaps in from the right edge, e.g. x = 240 - 20 - 6 =
                    // 214 with gap 2.
                    Rectangle crsStatus = new Rectangle(width - szBmpDisplay.Width - gap*3, (bounds.Height - szBmpDisplay.Height)/2, szBmpDisplay.Width, szBmpDisplay.Height);
                    areas.Add(crsStatus);
                }
                
                if (draw) {
                    bool forceDrawBg = false;
                    // forceDrawBg makes a freshly created image paint even when refresh is false.
                    // An existing image is repainted only when refresh is true, and until then it
                    // keeps showing the old checkbox.
                    if (image == null || layout) {
                        if ( image != null) image.Dispose();
                        image = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
                        forceDrawBg = true;
                    }

                    if (refresh || forceDrawBg) {
                        sbText = new SolidBrush(Color.Black);
                        sbHelp = new SolidBrush(Color.DarkGray);
                        pLine = new Pen(Color.LightGray);

                        g.Dispose();
                        g = Graphics.FromImage(image);
                        g.Clear(Utilities.BackgroundColor);
                        g.DrawLine(pLine, 0, bounds.Height - 1, bounds.Width, bounds.Height - 1);

                        ImageHelper.DrawTransparent(g, bmpStatus, areas[2]);
                        g.DrawString(status.StatusText, fTitle, sbText, areas[0]);
                        // The description drawn is Name, placed into areas[1], whose height came
                        // from measuring the wrapped Help. DrawString wraps the text inside that
                        // rectangle.
                        g.DrawString(status.Name, fDesc, sbHelp, areas[1]);
                    }
                }
            }
        } catch {

        } finally {
            if (fTitle != null) fTitle.Dispose();
            if (fDesc != null) fDesc.Dispose();  
            if (g != null) g.Dispose();
            if (bmp != null) bmp.Dispose();
            if (sbText != null) sbText.Dispose();
            if (sbHelp != null) sbHelp.Dispose();
            if (pLine != null) pLine.Dispose();
        }
    }

    /// <summary>
    /// Layout creates a single unpressed ItemButton sized to its text and centred horizontally at y
    /// = 6 gaps. For example, width 240 and text width 60 put it at x = 90. The row height is the
    /// button height plus 12 gaps, and the draw pass reads that button back as buttons[0].
    /// </summary>
    private void DrawButtonSetting(int width, bool draw, bool layout, bool pressed, List<ItemButton> buttons, List<System.Drawing.Rectangle> areas, ref System.Drawing.Bitmap image, object data, bool refresh, ref System.Drawing.Rectangle bounds, ref System.Windows.Forms.Control control) {
        Bitmap bmp = null;
        Graphics g = null;
        Font f = null;
        int gap = SquareGrid.DISPLAY_PADDING;
        SolidBrush sbText = null;
        Pen pLine = null;
        
        try {
            if ( draw || layout ) {
                bmp = new Bitmap(1, 1);
                g = Graphics.FromImage(bmp);
                f = new Font("Tahoma",9.0f,FontStyle.Bold);

                string txt = (string)data;

                if (layout) {
                    areas.Clear();
                    buttons.Clear();
                    
                    ItemButton btn1 = new ItemButton();
                    btn1.SetText(txt);
                    btn1.SetSize(g.MeasureString(btn1.GetText(), f).ToSize());
                    btn1.SetRectangle(new Rectangle((width - btn1.GetSize().Width) / 2, gap*6, btn1.GetSize().Width, btn1.GetSize().Height));
                    btn1.SetPressed(false);

                    buttons.Add(btn1);

                    bounds = new Rectangle(bounds.X, bounds.Y, width, btn1.GetRectangle().Height + gap*12);
                }
                
                if (draw) {
                    bool forceDrawBg = false;
                    if (layout || image == null) {
                        if ( image != null) image.Dispose();
                        image = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
                        forceDrawBg = true;
                    }

                    ItemButton btnResult = buttons[0];
                    // The button row is repainted only when the button reports a change or the
                    // image was just rebuilt. IsPressed() chooses the pressed or normal frame colours.
                    if (btnResult.NeedRebuildBoundImage() || forceDrawBg) {
                        sbText = new SolidBrush(Color.White);
                        pLine = new Pen(Color.LightGray);

                        g.Dispose();
                        g = Graphics.FromImage(image);
                        g.Clear(Utilities.BackgroundColor);
                        g.DrawLine(pLine, 0, bounds.Height - 1, bounds.Width, bounds.Height - 1);

                        if (btnResult.IsPressed()) {
                            // The frame extends two gaps beyond the button's text rectangle on
                            // each side. The pressed branch exchanges Black and LightGray between
                            // the first colour argument and the other two.
                            ImageHelper.DrawRoundedButton(g, new Rectangle(btnResult.GetRectangle().X - gap*2, btnResult.GetRectangle().Y - gap*2, btnResult.GetRectangle().Width + gap*4, btnResult.GetRectangle().Height + gap*4), Color.Black, Color.LightGray, Color.LightGray, new System.Drawing.Size(SquareGrid.CORNER_SIZE, SquareGrid.CORNER_SIZE));
                        } else {
                            ImageHelper.DrawRoundedButton(g, new Rectangle(btnResult.GetRectangle().X - gap*2, btnResult.GetRectangle().Y - gap*2, btnResult.GetRectangle().Width + gap*4, btnResult.GetRectangle().Height + gap*4), Color.LightGray, Color.Black, Color.Black, new System.Drawing.Size(SquareGrid.CORNER_SIZE, SquareGrid.CORNER_SIZE));
                        }
                        g.DrawString(btnResult.GetText(), f, sbText, btnResult.GetRectangle());
                    }
                }
            }
        } catch {

        } finally {
            if (bmp != null) bmp.Dispose();
            if (g != null) g.Dispose();
            if (f != null) f.Dispose();
            if (sbText != null) sbText.Dispose();
            if (pLine != null) pLine.Dispose();
        }
    }

    #endregion

    /// <summary>
    /// The cast requires sender to be this dialog. The grid is resized only when the size really
    /// changed, and client_size records the last size applied.
    /// </summary>
    private void Form_Resize(object sender, System.EventArgs e) {
        System.Drawing.Size cSize = ((InfoDialog)sender).Size;
        if (!client_size.Equals(cSize)) {
            sc.Size = cSize;
            client_size = cSize;
        }
    }

    #region Static Methods

    /// <summary>
    /// Each boolean getter here returns true unless the stored value is 0. A missing value yields
    /// the default 1. A missing key makes Registry.GetValue return null, so the int cast throws and
    /// the catch keeps true. A value of another type also fails the cast and gives true.
    /// </summary>
    public static bool LoadOnBoot() {
        bool result = true;
        try {
            result = ((int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "LoadOnBoot", 1) == 0 ? false : true);
        } catch {

        }
        return result;
    }

    /// <summary>
    /// Same pattern with a default of 15 for a missing key or value or a failed int cast; any
    /// stored number, including 0 or a negative one, is returned unchanged.
    /// </summary>
    public static int LoadOnBootDelay() {
        int result = 15;
        try {
            result = (int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "LoadOnBootDelay", 15);
        } catch {

        }
        return result;
    }

    /// <summary>
    /// Reads the ShowProcessMemory value that MenuSave_Click writes from show_mem.
    /// </summary>
    public static bool ShowDetails() {
        bool result = true;
        try {
            result = ((int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "ShowProcessMemory", 1) == 0 ? false : true);
        } catch {

        }
        return result;
    }

    /// <summary>
    /// Reads the ConfirmCloseAll value written from confirm_close_all.
    /// </summary>
    public static bool ConfirmCloseAll() {
        bool result = true;
        try {
            result = ((int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "ConfirmCloseAll", 1) == 0 ? false : true);
        } catch {

        }
        return result;
    }

    /// <summary>
    /// Reads the TapLaunch value written from tap_launch; MenuSave_Click also passes that flag to
    /// MM.MMStartTaskbarHook.
    /// </summary>
    public static bool TapLaunch() {
        bool result = true;
        try {
            result = ((int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "TapLaunch", 1) == 0 ? false : true);
        } catch {

        }
        return result;
    }

    /// <summary>
    /// Reads the CloseOnX value written from close_on_x.
    /// </summary>
    public static bool getClickXAction() {
        bool result = true;
        try {
            result = ((int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "CloseOnX", 1) == 0 ? false : true);
        } catch {

        }
        return result;
    }

    /// <summary>
    /// Falls back to the built-in list when the key is absent (GetValue returns null) or the value
    /// is not a string, since the string cast then throws. The result is lowercased, matching what
    /// MenuSave_Click stores.
    /// </summary>
    public static string getExcludeList() {
        string list = string.Empty;
        try {
            list = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "ExcludeList", "gwes.exe;services.exe;shell32.exe;manila.exe;cprog.exe;nk.exe;filesys.exe;device.exe;");
            if (list == null) {
                list = "gwes.exe;services.exe;shell32.exe;manila.exe;cprog.exe;nk.exe;filesys.exe;device.exe;";
            }
        } catch {
            list = "gwes.exe;services.exe;shell32.exe;manila.exe;cprog.exe;nk.exe;filesys.exe;device.exe;";
        }
        return list.ToLower();
    }

    /// <summary>
    /// Works like getExcludeList but defaults to an empty string, so a first run starts with an
    /// empty position box.
    /// </summary>
    public static string getListFixPosition() {
        string list = string.Empty;
        try {
            list = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\MMTaskManager", "PositionFix", String.Empty);
            if (list == null) {
                list = string.Empty;
            }
        } catch {
            list = string.Empty;
        }
        return list.ToLower();
    }

    #endregion
}
