/*
 * Runs each user-facing job end to end. The tests start real windowed helper programs, open the
 * main form, and drive it through menu clicks, taps and xdotool input. They then check the
 * resulting rows, registry values, files and hook calls. Rows(form)[0] is always the memory
 * header, and each later row carries a TaskItem tag. Modal dialogs are driven by Ui.Run steps and
 * Ui.Answer replies while the call that opened them blocks. Their Done counts show how many steps
 * or replies actually took place. Calls into the hook are checked through what they write to
 * standard error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// One test for each job of the program, through Program and MainForm as the program joins them.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test. The constructor and Dispose therefore wrap each
    /// test: the constructor resets the settings first, and Dispose stops every process that test
    /// started.
    /// </summary>
    public JobTests()
    {
        Ui.ResetSettings();
    }

    public void Dispose()
    {
        Ui.StopStarted();
    }

    [Fact]
    public void StartShowsTheHeaderAndOneRowPerTitledProgram()
    {
        Process first = Ui.StartWindow("First program");
        Process second = Ui.StartWindow("Second program");
        MainForm form = Ui.OpenMainForm();

        MemoryInfo header = (MemoryInfo)Ui.Rows(form)[0].GetTag();
        // The title is a fixed string, including its version.
        Assert.Equal("MMTaskManager 2.3.101010", header.Title);
        // The available figure has a k, M or G unit and a share with two decimals. The total is
        // always shown as 100%.
        Assert.Matches(@"^Avail:\d+[kMG] \(\d+\.\d\d%\) Total:\d+[kMG] \(100%\)$", header.MemoryText.ToString());
        foreach (Process process in new[] { first, second })
        {
            ClientDisplay row = Ui.Row(form, process);
            TaskItem item = (TaskItem)row.GetTag();
            Assert.Equal(process == first ? "First program" : "Second program", item.App.Title);
            Assert.Matches(@"^\d+[kMG] \(\d+\.\d\d%\)$", item.App.MemoryUsage);
            // Every program row has exactly one button, which is the close button used in
            // CloseButtonEndsThatProgramAndRemovesItsRow.
            Assert.Single(row.GetButtons());
            Assert.NotNull(row.GetImage());
        }
        form.Dispose();
    }

    [Fact]
    public void BootStartWaitsTheDelayThenMinimizesOnFirstLoad()
    {
        // A delay of 1 second means the window may appear no sooner than 1000 ms. The upper bound
        // of 10000 ms leaves room for a slow machine.
        Registry.SetValue(Ui.Key, "LoadOnBootDelay", 1, RegistryValueKind.DWord);
        Stopwatch watch = Stopwatch.StartNew();
        long shownAfter = 0;
        bool minimized = false;
        // Main is static and non-public, so it is reached by reflection. The "startup" argument is
        // the one that the boot shortcut passes, as the settings test shows.
        MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        // The steps wait for the form, record how long it took to appear, and check that it is
        // minimized. They then click the menu item that ends the program, which is what lets Main
        // return.
        using (Ui.Run(
            () => Application.OpenForms.OfType<MainForm>().Any(),
            Ui.Do(() => shownAfter = watch.ElapsedMilliseconds),
            () => minimized = Ui.Minimized(Application.OpenForms.OfType<MainForm>().First().Handle),
            Ui.Do(() => Ui.Menu(Application.OpenForms.OfType<MainForm>().First(), Language.Strings[7]).PerformClick())))
        {
            // This call blocks until Main returns, so every assert below runs after the program
            // has ended.
            main.Invoke(null, new object[] { new[] { "startup" } });
        }
        Assert.InRange(shownAfter, 1000, 10000);
        Assert.True(minimized);
    }

    [Fact]
    public void ShowAllProcessesListsWindowlessOnesAndDisablesCloseAll()
    {
        // sleep opens no window, so by default it gets no row.
        Process windowless = Ui.Start("sleep", "60");
        MainForm form = Ui.OpenMainForm();
        Assert.Null(Ui.Row(form, windowless));

        MenuItem showAll = Ui.Menu(form, Language.Strings[8]);
        showAll.PerformClick();
        // The rows are rebuilt after the toggle rather than inside PerformClick, so the test waits
        // for the new row.
        Assert.True(Ui.WaitFor(() => Ui.Row(form, windowless) != null));
        Assert.True(showAll.Checked);
        // Calling OnPopup directly runs the handler that updates the menu's items, as opening the
        // menu would. With all processes shown, the Close All item then becomes disabled.
        Ui.Call(Ui.Menu(form, Language.Strings[6]), "OnPopup", EventArgs.Empty);
        Assert.False(Ui.Menu(form, Language.Strings[2]).Enabled);
        form.Dispose();
    }

    [Fact]
    public void RefreshListsProgramsStartedSince()
    {
        MainForm form = Ui.OpenMainForm();
        // This program starts after the form has loaded its list, so it stays absent until a
        // reload.
        Process later = Ui.StartWindow("Later program");
        Assert.Null(Ui.Row(form, later));

        Ui.Menu(form, Language.Strings[9]).PerformClick();
        Assert.True(Ui.WaitFor(() => Ui.Row(form, later) != null));

        // A reload while the rows of the one before are still coming in lists its own rows alone.
        Ui.Menu(form, Language.Strings[9]).PerformClick();
        // The second click comes while the first reload's rows are still arriving.
        Ui.Menu(form, Language.Strings[9]).PerformClick();
        // Reads, by reflection, the list that the latest reload built.
        List<TaskItem> listed = Ui.Field<List<TaskItem>>(form, "processes");
        // The count includes the header row, so being greater than listed.Count means every listed
        // row has arrived.
        Assert.True(Ui.WaitFor(() => Ui.Rows(form).Count > listed.Count));
        // Pumping for a further 500 ms gives any rows left over from the earlier reload time to
        // show up before the comparison.
        Ui.Pump(500);
        // After the header, the rows must match the latest list exactly and in the same order,
        // with no extras.
        Assert.Equal(listed, Ui.Rows(form).Skip(1).Select(r => r.GetTag() as TaskItem));
        form.Dispose();
    }

    [Fact]
    public void CloseButtonEndsThatProgramAndRemovesItsRow()
    {
        Process doomed = Ui.StartWindow("Doomed program");
        Process other = Ui.StartWindow("Other program");
        MainForm form = Ui.OpenMainForm();
        ClientDisplay row = Ui.Row(form, doomed);
        // The button's rectangle is relative to its row. Adding row.GetTop() turns it into list
        // coordinates, and the +2 places the tap just inside the button's corner.
        Rectangle button = row.GetButtons()[0].GetRectangle();

        Ui.Tap(Ui.List(form), button.X + 2, row.GetTop() + button.Y + 2);
        Assert.True(doomed.WaitForExit(5000));
        Assert.DoesNotContain(row, Ui.Rows(form));
        // Only the tapped program may end.
        Assert.False(other.HasExited);
        form.Dispose();
    }

    [Fact]
    public void CloseAllAsksThenEndsEveryProgramButItselfAndMinimizes()
    {
        Process first = Ui.StartWindow("First program");
        Process second = Ui.StartWindow("Second program");
        MainForm form = Ui.OpenMainForm();
        // A reload once the window is up lists the task manager's own row too.
        Ui.Menu(form, Language.Strings[9]).PerformClick();
        // Four rows means the header, the two programs and the task manager itself.
        Assert.True(Ui.WaitFor(() => Ui.Rows(form).Count == 4));
        int self = Process.GetCurrentProcess().Id;
        Assert.All(Ui.Rows(form).Skip(1), r => Assert.Contains(((TaskItem)r.GetTag()).Process.GetpID().ToInt32(), new[] { first.Id, second.Id, self }));

        // Replies Yes to the dialog whose text is Strings[4]. Done shows that exactly one such
        // dialog was shown.
        using (Ui.Steps answer = Ui.Answer(Language.Strings[4], DialogResult.Yes))
        {
            Ui.Menu(form, Language.Strings[2]).PerformClick();
            Assert.Equal(1, answer.Done);
        }
        Assert.True(first.WaitForExit(5000) && second.WaitForExit(5000));
        // The header and the task manager's own row are the only ones left.
        Assert.Equal(2, Ui.Rows(form).Count);
        Assert.True(Ui.Minimized(form.Handle));
        form.Dispose();
    }

    [Fact]
    public void DoubleTapShowsThatProgramAndMinimizesItself()
    {
        Process target = Ui.StartWindow("Target program");
        MainForm form = Ui.OpenMainForm();
        ClientDisplay row = Ui.Row(form, target);
        IntPtr window = ((TaskItem)row.GetTag()).App.Handle;
        // The next assert checks that the target window is minimized before the double tap.
        MM.ShowWindow(window, 6);
        Assert.True(Ui.Minimized(window));

        // Two taps at the same point within the double-click time count as a double tap.
        Ui.Tap(Ui.List(form), 10, row.GetTop() + 5);
        Ui.Tap(Ui.List(form), 10, row.GetTop() + 5);
        Assert.False(Ui.Minimized(window));
        Assert.True(Ui.Minimized(form.Handle));
        form.Dispose();
    }

    /// <summary>
    /// Taps a row, and once its menu is up, clicks the menu's item at the given index.
    /// </summary>
    static void ChooseFromRowMenu(MainForm form, ClientDisplay row, int index)
    {
        // The step waits for the double-click time plus 700 ms. That way the single tap is not
        // taken as half of a double tap, and its menu has time to open.
        Stopwatch watch = Stopwatch.StartNew();
        // The menu opens at the row's top edge. Items are taken to be 19 pixels tall, and the +10
        // aims at the middle of an item. For example, index 1 clicks at menu.Y + 29.
        Point menu = Ui.List(form).PointToScreen(new Point(0, row.GetBounds().Y));
        using (Ui.Run(
            () => watch.ElapsedMilliseconds > SystemInformation.DoubleClickTime + 700,
            Ui.Do(() => Ui.Xdotool(string.Format("mousemove {0} {1} click 1", menu.X + 20, menu.Y + 10 + index * 19)))))
        {
            Ui.Tap(Ui.List(form), 10, row.GetTop() + 5);
            // Waiting 1500 ms past the double-click time ensures the xdotool click has landed
            // before the helper returns.
            Assert.True(Ui.WaitFor(() => watch.ElapsedMilliseconds > SystemInformation.DoubleClickTime + 1500));
        }
    }

    [Fact]
    public void RowMenuExcludesTheProgramAndTogglesItsPositionFix()
    {
        Process pinned = Ui.StartWindow("Pinned program");
        Process excluded = Ui.StartWindow("Excluded program");
        MainForm form = Ui.OpenMainForm();

        ChooseFromRowMenu(form, Ui.Row(form, pinned), 1);
        // Choosing item 1 adds the program's executable name, ending in a semicolon, to the
        // position fix list. Choosing it a second time removes the name again, leaving an empty
        // string.
        Assert.Equal("xmessage;", Registry.GetValue(Ui.Key, "PositionFix", null));
        ChooseFromRowMenu(form, Ui.Row(form, pinned), 1);
        Assert.Equal("", Registry.GetValue(Ui.Key, "PositionFix", null));

        ClientDisplay row = Ui.Row(form, excluded);
        string err = Ui.Stderr(() => ChooseFromRowMenu(form, row, 0));
        // Excluding a program appends its name to the current list, which starts as the default
        // one.
        Assert.Equal(Utilities.DefaultExcludeList + "xmessage;", Registry.GetValue(Ui.Key, "ExcludeList", null));
        Assert.Contains("MMSetExcludeList(\"" + Utilities.DefaultExcludeList + "xmessage;\")", err);
        // The excluded row disappears immediately, without waiting for a reload.
        Assert.DoesNotContain(row, Ui.Rows(form));
        form.Dispose();
    }

    [Fact]
    public void SoftResetAsksThenRequestsAReboot()
    {
        MainForm form = Ui.OpenMainForm();
        string err = Ui.Stderr(() =>
        {
            using (Ui.Answer(Language.Strings[30], DialogResult.Yes))
            {
                Ui.Menu(form, Language.Strings[30]).PerformClick();
            }
        });
        Assert.Contains("ExitWindowsEx(2): a reboot was requested", err);
        form.Dispose();
    }

    /// <summary>
    /// The settings row whose check setting or label is the given text.
    /// </summary>
    static ClientDisplay SettingRow(InfoDialog dialog, string text)
    {
        // A row's tag is either the label string itself or an object with a StatusText property.
        // The null check on GetProperty avoids calling GetValue on a property that does not exist.
        return Ui.Rows(dialog).First(r => text.Equals(r.GetTag()) || (r.GetTag() != null && text.Equals(r.GetTag().GetType().GetProperty("StatusText") == null ? null : r.GetTag().GetType().GetProperty("StatusText").GetValue(r.GetTag()))));
    }

    static bool Status(ClientDisplay row)
    {
        // Throws if the row's tag has no Status property, so callers pass only check-setting rows.
        return (bool)row.GetTag().GetType().GetProperty("Status").GetValue(row.GetTag());
    }

    [Fact]
    public void SettingsSavesTheRegistryAndShortcutsAndHandsThemToTheHook()
    {
        Directory.CreateDirectory(@"\Windows");
        string startup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "MMTaskManager.lnk");
        string exe = Path.Combine(Utilities.GetAppDirectory(), "MMTaskManager.exe");
        MainForm form = Ui.OpenMainForm();
        InfoDialog dialog = null;
        Stopwatch watch = new Stopwatch();
        string err = Ui.Stderr(() =>
        {
            // The steps are: wait for the dialog, toggle two check rows, check both new states,
            // and fill in the boxes. After that they tap the reset button and save through menu
            // item 0. Done must be 6, one for each step.
            using (Ui.Steps steps = Ui.Run(
                () => (dialog = Ui.SettingsDialog()) != null,
                Ui.Do(() =>
                {
                    ClientDisplay confirm = SettingRow(dialog, Language.Strings[13]);
                    Ui.Tap(Ui.List(dialog), 10, confirm.GetTop() + 5);
                    ClientDisplay sendKey = SettingRow(dialog, Language.Strings[17]);
                    Ui.Tap(Ui.List(dialog), 10, sendKey.GetTop() + 5);
                }),
                () => !Status(SettingRow(dialog, Language.Strings[13])),
                () => Status(SettingRow(dialog, Language.Strings[17])),
                Ui.Do(() =>
                {
                    Ui.Field<TextBox>(dialog, "tb_delay").Text = "7";
                    Ui.Field<TextBox>(dialog, "tb_exclude_list").Text = "Foo.exe";
                    // The surrounding spaces and the capitals test the trimming and lowercasing
                    // that the save performs. Assert 518 checks the result.
                    Ui.Field<TextBox>(dialog, "tb_position_fix").Text = " A.EXE ";
                    ClientDisplay reset = SettingRow(dialog, Language.Strings[21]);
                    Rectangle button = reset.GetButtons()[0].GetRectangle();
                    // The reset button puts the default exclude list back. That is why Foo.exe is
                    // not saved, as assert 517 shows.
                    Ui.Tap(Ui.List(dialog), button.X + 2, reset.GetTop() + button.Y + 2);
                }),
                Ui.Do(() => dialog.Menu.MenuItems[0].PerformClick())))
            using (Ui.Steps answer = Ui.Answer(Language.Strings[29], DialogResult.OK))
            {
                Ui.Menu(form, Language.Strings[10]).PerformClick();
                Assert.Equal(6, steps.Done);
                Assert.Equal(1, answer.Done);
            }
        });
        Assert.Equal(0, Registry.GetValue(Ui.Key, "ConfirmCloseAll", null));
        Assert.Equal(1, Registry.GetValue(Ui.Key, "LoadOnBoot", null));
        Assert.Equal(7, Registry.GetValue(Ui.Key, "LoadOnBootDelay", null));
        Assert.Equal(Utilities.DefaultExcludeList, Registry.GetValue(Ui.Key, "ExcludeList", null));
        Assert.Equal("a.exe;", Registry.GetValue(Ui.Key, "PositionFix", null));
        // The startup shortcut's content is digits, then #, then the quoted executable path, then
        // the startup argument.
        Assert.Matches("^[0-9]+#\"" + exe + "\" startup$", File.ReadAllText(startup));
        Assert.Matches("^[0-9]+#\"" + exe + "\"$", File.ReadAllText("/Windows/Long_Send.lnk"));
        Assert.Contains("MMSetExcludeList(\"" + Utilities.DefaultExcludeList + "\")", err);
        Assert.Contains("MMSetPositionFixList(\"a.exe;\")", err);
        Assert.Contains("MMStartTaskbarHook(1)", err);
        // Both shortcut files are deleted here so that later tests start without them.
        File.Delete(startup);
        File.Delete("/Windows/Long_Send.lnk");
        form.Dispose();
    }

    [Fact]
    public void ExitStopsTheTaskbarHookAndEndsTheProgram()
    {
        MainForm form = null;
        MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        string err = Ui.Stderr(() =>
        {
            using (Ui.Run(
                () => (form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null,
                Ui.Do(() => Ui.Menu(form, Language.Strings[7]).PerformClick())))
            {
                // With no arguments, Main is not in boot mode, so the window appears without a
                // delay.
                main.Invoke(null, new object[] { new string[0] });
            }
        });
        Assert.True(form.IsDisposed);
        Assert.Contains("MMStartTaskbarHook(0)", err);
        Assert.Contains("MMCleanupThreads()", err);
    }

    [Fact]
    public void XButtonMinimizesActivationReloadsAndLosingFocusMinimizes()
    {
        // A window manager draws the X button and tells the program when it is activated.
        Ui.Start("openbox", "");
        // Its first start on a new machine is slow.
        Assert.True(Ui.WaitFor(() => Ui.Output("xprop", "-root _NET_SUPPORTING_WM_CHECK").Contains("window id"), 60000));
        // Clicking this window later takes the focus away from the task manager.
        Ui.StartWindow("Other program");
        // As on Windows, a program minimized through the window manager is still listed.
        Process minimized = Ui.StartWindow("Minimized program");
        // --sync makes xdotool wait until the window really is minimized before the form loads its
        // list.
        Ui.Xdotool("search --name \"^Minimized program$\" windowminimize --sync");
        MainForm form = Ui.OpenMainForm();
        Assert.NotNull(Ui.Row(form, minimized));
        Assert.True(Ui.WaitFor(() => Form.ActiveForm == form));
        bool deactivated = false;
        form.Deactivate += delegate { deactivated = true; };
        // Clicks 10 pixels left of the right edge and 10 pixels above the client area, which is in
        // the title bar where the X button sits. The form should be minimized, not closed.
        Ui.Xdotool(string.Format("search --name \"^MMTaskManager$\" mousemove --window %1 {0} -10 click 1", form.ClientSize.Width - 10));
        Assert.True(Ui.WaitFor(() => deactivated && Ui.Minimized(form.Handle)));
        Assert.False(form.IsDisposed);

        Process later = Ui.StartWindow("Later program");
        // Activating the window should restore it and reload the list, so a program started while
        // it was minimized shows up.
        Ui.Xdotool("search --name \"^MMTaskManager$\" windowactivate --sync");
        Assert.True(Ui.WaitFor(() => !Ui.Minimized(form.Handle) && Ui.Row(form, later) != null));

        Ui.Xdotool("search --name \"^Other program$\" mousemove --window %1 20 20 click 1");
        Assert.True(Ui.WaitFor(() => Ui.Minimized(form.Handle)));
        form.Dispose();
    }

    [Fact]
    public void LanguageFileReplacesTheTexts()
    {
        // Language.Strings is static and shared with every later test, so a copy is kept to
        // restore afterwards.
        List<string> english = new List<string>(Language.Strings);
        string file = Path.Combine(Environment.CurrentDirectory, "language.ini");
        // After the two header lines, each line gives an English text and its replacement,
        // separated by a semicolon.
        File.WriteAllLines(file, new[] { "[Language]", "Name=Test", "Avail;Libre", "Total;Gesamt", "Close All;Tout fermer" });
        try
        {
            MainForm form = Ui.OpenMainForm();
            Assert.StartsWith("Libre:", ((MemoryInfo)Ui.Rows(form)[0].GetTag()).MemoryText.ToString());
            Assert.Contains(" Gesamt:", ((MemoryInfo)Ui.Rows(form)[0].GetTag()).MemoryText.ToString());
            Assert.NotNull(Ui.Menu(form, "Tout fermer"));
            form.Dispose();
        }
        finally
        {
            File.Delete(file);
            Language.Strings = english;
        }
    }

    [Fact]
    public void PngBesideTheProgramReplacesTheRowImage()
    {
        // The PNG is written into the program's own directory under the file name that the main
        // form looks for.
        string file = Path.Combine(Utilities.GetAppDirectory(), Utilities.ProcessBgNormalImage);
        using (Bitmap green = new Bitmap(8, 8))
        {
            using (Graphics g = Graphics.FromImage(green)) g.Clear(Color.FromArgb(255, 20, 200, 40));
            green.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }
        try
        {
            Process program = Ui.StartWindow("Green program");
            MainForm form = Ui.OpenMainForm();
            // The loaded image's pixel must be the exact green written above. This shows the file
            // replaced the built-in image.
            Assert.Equal(Color.FromArgb(255, 20, 200, 40).ToArgb(), Ui.Field<Bitmap>(form, "m_normalImg").GetPixel(1, 1).ToArgb());
            Assert.NotNull(Ui.Row(form, program).GetImage());
            form.Dispose();
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void SoftKeyboardShrinksTheSettingsListAndScrollsTheFocusedBoxIntoView()
    {
        MainForm form = Ui.OpenMainForm();
        InfoDialog dialog = null;
        Microsoft.WindowsCE.Forms.InputPanel keyboard = null;
        TextBox box = null;
        Control list = null;
        // The steps are: wait for the dialog, size it to the working area, focus the box, and show
        // the keyboard. They then check that the list shrank with the focused row still visible,
        // hide the keyboard, check that the list is full size again, and cancel. Done must be 8.
        using (Ui.Steps steps = Ui.Run(
            () => (dialog = Ui.SettingsDialog()) != null,
            Ui.Do(() =>
            {
                // Full screen, as on the device.
                dialog.Bounds = Screen.PrimaryScreen.WorkingArea;
                keyboard = Ui.Field<Microsoft.WindowsCE.Forms.InputPanel>(dialog, "ip");
                box = Ui.Field<TextBox>(dialog, "tb_position_fix");
                list = Ui.List(dialog);
            }),
            () => box.Focus() && box.Focused,
            Ui.Do(() => keyboard.Enabled = true),
            () => list.Height == keyboard.VisibleDesktop.Height && Ui.Rows(dialog).First(r => r.GetControl() == box).GetBounds().Bottom <= keyboard.VisibleDesktop.Height,
            Ui.Do(() => keyboard.Enabled = false),
            () => list.Size == dialog.Size,
            Ui.Do(() => dialog.Menu.MenuItems[1].PerformClick())))
        {
            Ui.Menu(form, Language.Strings[10]).PerformClick();
            Assert.Equal(8, steps.Done);
        }
        form.Dispose();
    }
}
