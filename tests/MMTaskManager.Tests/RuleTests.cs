/*
 * Checks the rules behind the jobs: memory text formatting, text wrapping, loading the language
 * file, reading and saving settings with their defaults, and the row and list behaviour under taps
 * and drags. As in JobTests, each test starts with reset settings and ends with its started
 * processes stopped. Tests that open modal dialogs drive them with Ui.Run steps and Ui.Answer
 * replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests : IDisposable
{
    public RuleTests()
    {
        Ui.ResetSettings();
    }

    public void Dispose()
    {
        Ui.StopStarted();
    }

    [Fact]
    public void ProcessMemoryUsageGivesSizeUnitAndShareOrOneKilobyteWithoutASnapshot()
    {
        // An id with no running process gives the fixed fallback text, whatever the total is.
        Assert.Equal("1k (0.00%)", MyProcess.GetProcessMemoryUsage(int.MaxValue, 1000));

        // The total is 2^31 bytes, or 2147483648.
        uint total = 1u << 31;
        Match usage = Regex.Match(MyProcess.GetProcessMemoryUsage((uint)Process.GetCurrentProcess().Id, total), @"^(\d+)([kMG]) \((\d+\.\d\d)%\)$");
        Assert.True(usage.Success);
        // The unit letter maps k to 1024, M to 1024^2 and G to 1024^3.
        double unit = Math.Pow(1024, "kMG".IndexOf(usage.Groups[2].Value[0]) + 1);
        double bytes = double.Parse(usage.Groups[3].Value, CultureInfo.InvariantCulture) / 100 * total;
        // The share is shown to two decimals, so it can be off by up to 0.005% of the total, which
        // is about 107374 bytes here.
        double rounding = 0.00005 * total;
        // The bytes implied by the share must lie between the shown size and one unit more. For
        // example, "3M (0.15%)" gives about 3221225 bytes, which must lie within [3038354,
        // 4301678].
        Assert.InRange(bytes, double.Parse(usage.Groups[1].Value) * unit - rounding, (double.Parse(usage.Groups[1].Value) + 1) * unit + rounding);
    }

    [Fact]
    public void MemoryTextIsRebuiltOnRefreshWithTheAvailableShare()
    {
        MemoryInfo info = new MemoryInfo();
        info.Refresh();
        // Exactly one "Avail:" shows that Refresh rebuilds the text rather than appending to it.
        Assert.Single(Regex.Matches(info.MemoryText.ToString(), "Avail:"));
        string meminfo = File.ReadAllText("/proc/meminfo");
        double share = double.Parse(Regex.Match(meminfo, @"MemAvailable:\s+(\d+)").Groups[1].Value) / double.Parse(Regex.Match(meminfo, @"MemTotal:\s+(\d+)").Groups[1].Value);
        double shown = double.Parse(Regex.Match(info.MemoryText.ToString(), @"^Avail:\S+ \((\d+\.\d\d)%\)").Groups[1].Value, CultureInfo.InvariantCulture) / 100;
        // The shown share must be within one percentage point of MemAvailable divided by MemTotal.
        Assert.InRange(shown, share - 0.01, share + 0.01);
        Assert.NotEqual(0u, Utilities.TotalMemory);
    }

    [Fact]
    public void WrapTextKeepsLineBreaksAndWrapsLongLinesAndWords()
    {
        using (Font font = new Font("Tahoma", 8f))
        using (Bitmap bitmap = new Bitmap(1, 1))
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            // Null input gives an empty string.
            Assert.Equal("", Utilities.WrapText(null, font, 100));
            Assert.Equal("a\nb", Utilities.WrapText("a\nb", font, 100));
            // The three cases are plain words, one word wider than the limit, and a long word
            // followed by a short one.
            foreach (string text in new[] { "one two three four five six seven eight", "abcdefghijklmnopqrstuvwxyz", "abcdefghijklmnopqrstuvwxyz ab" })
            {
                string wrapped = Utilities.WrapText(text, font, 40);
                // Wrapping only inserts "\n". No character is removed, spaces included.
                Assert.Equal(text, wrapped.Replace("\n", ""));
                Assert.True(wrapped.Split('\n').Length > 2);
                // Every line, once trimmed, must fit in 40 pixels.
                Assert.All(wrapped.Split('\n'), line => Assert.True(g.MeasureString(line.Trim(), font).Width <= 40));
            }
        }
    }

    [Fact]
    public void LanguageFileKeepsDefaultsWhereItIsShortOrALineLacksItsSemicolon()
    {
        List<string> english = new List<string>(Language.Strings);
        string file = Path.Combine(Environment.CurrentDirectory, "language.ini");
        try
        {
            // Without the file, Load keeps the English defaults.
            Language.Load();
            Assert.Equal(english, Language.Strings);

            // Lines map to strings by position. The second line has no semicolon, so string 1
            // keeps "Total". The file ends after three strings, so all the rest keep their
            // defaults.
            File.WriteAllLines(file, new[] { "[Language]", "Name=Test", "Avail;Libre", "no semicolon", "Close All;Tout fermer" });
            Language.Load();
            Assert.Equal(new[] { "Libre", "Total", "Tout fermer", "Memory" }, Language.Strings.Take(4));
            Assert.Equal(english.Skip(3), Language.Strings.Skip(3));
        }
        finally
        {
            File.Delete(file);
            Language.Strings = english;
        }
    }

    [Fact]
    public void SettingReadersFallBackToDefaultsWhenMissingOrUnreadable()
    {
        // With nothing stored, every flag is true, the delay is 15, the exclude list is the
        // default and the position fix list is empty.
        Assert.True(InfoDialog.LoadOnBoot() && InfoDialog.ShowDetails() && InfoDialog.ConfirmCloseAll() && InfoDialog.TapLaunch() && InfoDialog.getClickXAction());
        Assert.Equal(15, InfoDialog.LoadOnBootDelay());
        Assert.Equal(Utilities.DefaultExcludeList, InfoDialog.getExcludeList());
        Assert.Equal("", InfoDialog.getListFixPosition());

        // A value of the wrong kind falls back to the default. "yes" still reads as true, "soon"
        // as 15, and a number where text is expected as the default list.
        Registry.SetValue(Ui.Key, "LoadOnBoot", "yes");
        Registry.SetValue(Ui.Key, "LoadOnBootDelay", "soon");
        Registry.SetValue(Ui.Key, "ExcludeList", 5, RegistryValueKind.DWord);
        Registry.SetValue(Ui.Key, "ConfirmCloseAll", 0, RegistryValueKind.DWord);
        Registry.SetValue(Ui.Key, "PositionFix", "A.EXE;");
        Assert.True(InfoDialog.LoadOnBoot());
        Assert.Equal(15, InfoDialog.LoadOnBootDelay());
        Assert.Equal(Utilities.DefaultExcludeList, InfoDialog.getExcludeList());
        Assert.False(InfoDialog.ConfirmCloseAll());
        // The stored position fix list is lowercased when read.
        Assert.Equal("a.exe;", InfoDialog.getListFixPosition());
    }

    [Fact]
    public void SaveRefusesABadDelayAndEndsEachListWithASemicolon()
    {
        MainForm form = Ui.OpenMainForm();
        InfoDialog dialog = null;
        // A non-null sentinel, so that the Null assert shows the registry read really happened.
        object delay = "unset";
        // The steps are: enter a bad delay and save, which must be refused, then read the
        // registry. After that they save valid values. Done must be 5, and the refusal message
        // with "Boot Delay Time" must appear once.
        using (Ui.Steps steps = Ui.Run(
            () => (dialog = Ui.SettingsDialog()) != null,
            Ui.Do(() => Ui.Field<TextBox>(dialog, "tb_delay").Text = "soon"),
            Ui.Do(() => dialog.Menu.MenuItems[0].PerformClick()),
            Ui.Do(() => delay = Registry.GetValue(Ui.Key, "LoadOnBootDelay", null)),
            Ui.Do(() =>
            {
                Ui.Field<TextBox>(dialog, "tb_delay").Text = "5";
                Ui.Field<TextBox>(dialog, "tb_exclude_list").Text = " A.exe;B.EXE ";
                Ui.Field<TextBox>(dialog, "tb_position_fix").Text = " ";
                dialog.Menu.MenuItems[0].PerformClick();
            })))
        using (Ui.Steps refused = Ui.Answer("Boot Delay Time", DialogResult.OK))
        using (Ui.Steps saved = Ui.Answer(Language.Strings[29], DialogResult.OK))
        {
            Ui.Menu(form, Language.Strings[10]).PerformClick();
            Assert.Equal(5, steps.Done);
            Assert.Equal(1, refused.Done);
        }
        Assert.Null(delay);
        Assert.Equal(5, Registry.GetValue(Ui.Key, "LoadOnBootDelay", null));
        // Each entry is trimmed and lowercased, and the list always ends with a semicolon.
        Assert.Equal("a.exe;b.exe;", Registry.GetValue(Ui.Key, "ExcludeList", null));
        // A box holding only a space is saved as an empty string, with no semicolon.
        Assert.Equal("", Registry.GetValue(Ui.Key, "PositionFix", null));
        // LoadOnBoot defaults to true, so the save created the startup shortcut, and it is removed
        // here.
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "MMTaskManager.lnk"));
    }

    [Fact]
    public void CancelKeepsNothing()
    {
        MainForm form = Ui.OpenMainForm();
        InfoDialog dialog = null;
        using (Ui.Steps steps = Ui.Run(
            () => (dialog = Ui.SettingsDialog()) != null,
            Ui.Do(() => Ui.Field<TextBox>(dialog, "tb_delay").Text = "9"),
            Ui.Do(() => dialog.Menu.MenuItems[1].PerformClick())))
        {
            Ui.Menu(form, Language.Strings[10]).PerformClick();
            Assert.Equal(3, steps.Done);
        }
        // The delay typed before cancelling never reaches the registry.
        Assert.Null(Registry.GetValue(Ui.Key, "LoadOnBootDelay", null));
    }

    [Fact]
    public void ExcludedProgramsAreLeftOutOfTheList()
    {
        Registry.SetValue(Ui.Key, "ExcludeList", "xmessage;");
        Process excluded = Ui.StartWindow("Excluded program");
        MainForm form = Ui.OpenMainForm();
        Assert.Null(Ui.Row(form, excluded));
    }

    /// <summary>
    /// The task manager's own row, listed once its window is up.
    /// </summary>
    static ClientDisplay OwnRow(MainForm form)
    {
        // The task manager's own window did not exist at the first load, so it is listed only
        // after a reload. Two rows means the header plus that one row.
        Ui.Menu(form, Language.Strings[9]).PerformClick();
        Ui.WaitFor(() => Ui.Rows(form).Count == 2);
        ClientDisplay row = Ui.Rows(form)[1];
        Assert.Equal("MMTaskManager", ((TaskItem)row.GetTag()).App.Title);
        return row;
    }

    [Fact]
    public void CloseButtonOnItsOwnRowExitsTheProgram()
    {
        MainForm form = Ui.OpenMainForm();
        ClientDisplay row = OwnRow(form);
        Rectangle button = row.GetButtons()[0].GetRectangle();
        // Closing its own row ends the task manager itself. The form is disposed and the hook
        // threads are cleaned up.
        string err = Ui.Stderr(() => Ui.Tap(Ui.List(form), button.X + 2, row.GetTop() + button.Y + 2));
        Assert.True(form.IsDisposed);
        Assert.Contains("MMCleanupThreads()", err);
    }

    [Fact]
    public void DoubleTapOnItsOwnRowDoesNothing()
    {
        MainForm form = Ui.OpenMainForm();
        ClientDisplay row = OwnRow(form);
        Ui.Tap(Ui.List(form), 10, row.GetTop() + 5);
        Ui.Tap(Ui.List(form), 10, row.GetTop() + 5);
        // Double-tapping its own row must not minimize the window.
        Assert.False(Ui.Minimized(form.Handle));
    }

    [Fact]
    public void CloseAllDoesNotAskWhenConfirmIsOff()
    {
        Registry.SetValue(Ui.Key, "ConfirmCloseAll", 0, RegistryValueKind.DWord);
        Process program = Ui.StartWindow("Some program");
        MainForm form = Ui.OpenMainForm();
        // The task manager's own row is absent, since it was loaded before its window existed.
        Assert.Equal(2, Ui.Rows(form).Count);
        using (Ui.Steps asked = Ui.Answer(Language.Strings[4], DialogResult.No))
        {
            Ui.Menu(form, Language.Strings[2]).PerformClick();
            // No dialog should appear at all, so the No reply is never used.
            Assert.Equal(0, asked.Done);
        }
        Assert.True(program.WaitForExit(5000));
        // Only the header row remains.
        Assert.Single(Ui.Rows(form));
    }

    [Fact]
    public void SoftResetAnsweredNoNeitherRebootsNorMinimizes()
    {
        MainForm form = Ui.OpenMainForm();
        string err = Ui.Stderr(() =>
        {
            using (Ui.Answer(Language.Strings[30], DialogResult.No))
            {
                Ui.Menu(form, Language.Strings[30]).PerformClick();
            }
        });
        Assert.DoesNotContain("ExitWindowsEx", err);
        Assert.False(Ui.Minimized(form.Handle));
    }

    [Fact]
    public void APressedRowIsDrawnPressed()
    {
        Process program = Ui.StartWindow("Pressed program");
        MainForm form = Ui.OpenMainForm();
        ClientDisplay row = Ui.Row(form, program);
        Color pressed = Ui.Field<Bitmap>(form, "m_pressedImg").GetPixel(1, 1);
        // A tap in the middle of the row, 30 pixels in from the left, well clear of the close
        // button.
        MouseEventArgs tap = new MouseEventArgs(MouseButtons.Left, 1, 30, row.GetTop() + row.GetBounds().Height / 2, 0);
        Ui.Call(Ui.List(form), "OnMouseDown", tap);
        // While the mouse is down, the row's image shows the pressed image's colour. After mouse
        // up it no longer does.
        Assert.Equal(pressed.ToArgb(), row.GetImage().GetPixel(30, row.GetBounds().Height / 2).ToArgb());
        Ui.Call(Ui.List(form), "OnMouseUp", tap);
        Assert.NotEqual(pressed.ToArgb(), row.GetImage().GetPixel(30, row.GetBounds().Height / 2).ToArgb());
    }

    [Fact]
    public void DraggingScrollsOnlyRowsTallerThanTheListAndStopsAtTheLast()
    {
        MainForm form = Ui.OpenMainForm();
        InfoDialog dialog = null;
        // Starting values that the asserts would reject, so a step that never ran makes the test
        // fail.
        int mainTop = 1, firstTop = 1, lastBottom = 0;
        using (Ui.Steps steps = Ui.Run(
            () => (dialog = Ui.SettingsDialog()) != null,
            Ui.Do(() =>
            {
                // The main list's rows fit inside it, so dragging must not move them and the top
                // stays at 0.
                Drag(Ui.List(form), -500);
                mainTop = Ui.Rows(form)[0].GetTop();
                // The settings rows are taller than the list, so a large upward drag scrolls them.
                // It stops where the last row meets the bottom edge.
                Drag(Ui.List(dialog), -5000);
            }),
            () => Ui.Rows(dialog)[1].GetTop() == Ui.Rows(dialog)[0].GetBounds().Bottom,
            Ui.Do(() =>
            {
                firstTop = Ui.Rows(dialog)[0].GetTop();
                lastBottom = Ui.Rows(dialog).Last().GetBounds().Bottom;
                dialog.Menu.MenuItems[1].PerformClick();
            })))
        {
            Ui.Menu(form, Language.Strings[10]).PerformClick();
            Assert.Equal(4, steps.Done);
        }
        Assert.Equal(0, mainTop);
        Assert.True(firstTop < 0);
        Assert.Equal(dialog.ClientSize.Height, lastBottom);
    }

    static void Drag(Control list, int distance)
    {
        // Presses at y 100, moves by the distance, and releases there. A negative distance drags
        // upward.
        Ui.Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 100, 0));
        Ui.Call(list, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 10, 100 + distance, 0));
        Ui.Call(list, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 10, 100 + distance, 0));
    }
}
