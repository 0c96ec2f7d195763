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
        Assert.Equal("MMTaskManager 2.3.101010", header.Title);
        Assert.Matches(@"^Avail:\d+[kMG] \(\d+\.\d\d%\) Total:\d+[kMG] \(100%\)$", header.MemoryText.ToString());
        foreach (Process process in new[] { first, second })
        {
            ClientDisplay row = Ui.Row(form, process);
            TaskItem item = (TaskItem)row.GetTag();
            Assert.Equal(process == first ? "First program" : "Second program", item.App.Title);
            Assert.Matches(@"^\d+[kMG] \(\d+\.\d\d%\)$", item.App.MemoryUsage);
            Assert.Single(row.GetButtons());
            Assert.NotNull(row.GetImage());
        }
        form.Dispose();
    }

    [Fact]
    public void BootStartWaitsTheDelayThenMinimizesOnFirstLoad()
    {
        Registry.SetValue(Ui.Key, "LoadOnBootDelay", 1, RegistryValueKind.DWord);
        Stopwatch watch = Stopwatch.StartNew();
        long shownAfter = 0;
        bool minimized = false;
        MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        using (Ui.Run(
            () => Application.OpenForms.OfType<MainForm>().Any(),
            Ui.Do(() => shownAfter = watch.ElapsedMilliseconds),
            () => minimized = !MM.IsWindowVisible(Application.OpenForms.OfType<MainForm>().First().Handle),
            Ui.Do(() => Ui.Menu(Application.OpenForms.OfType<MainForm>().First(), Language.Strings[7]).PerformClick())))
        {
            main.Invoke(null, new object[] { new[] { "startup" } });
        }
        Assert.InRange(shownAfter, 1000, 10000);
        Assert.True(minimized);
    }

    [Fact]
    public void ShowAllProcessesListsWindowlessOnesAndDisablesCloseAll()
    {
        Process windowless = Ui.Start("sleep", "60");
        MainForm form = Ui.OpenMainForm();
        Assert.Null(Ui.Row(form, windowless));

        MenuItem showAll = Ui.Menu(form, Language.Strings[8]);
        showAll.PerformClick();
        Assert.True(Ui.WaitFor(() => Ui.Row(form, windowless) != null));
        Assert.True(showAll.Checked);
        Ui.Call(Ui.Menu(form, Language.Strings[6]), "OnPopup", EventArgs.Empty);
        Assert.False(Ui.Menu(form, Language.Strings[2]).Enabled);
        form.Dispose();
    }

    [Fact]
    public void RefreshListsProgramsStartedSince()
    {
        MainForm form = Ui.OpenMainForm();
        Process later = Ui.StartWindow("Later program");
        Assert.Null(Ui.Row(form, later));

        Ui.Menu(form, Language.Strings[9]).PerformClick();
        Assert.True(Ui.WaitFor(() => Ui.Row(form, later) != null));
        form.Dispose();
    }

    [Fact]
    public void CloseButtonEndsThatProgramAndRemovesItsRow()
    {
        Process doomed = Ui.StartWindow("Doomed program");
        Process other = Ui.StartWindow("Other program");
        MainForm form = Ui.OpenMainForm();
        ClientDisplay row = Ui.Row(form, doomed);
        Rectangle button = row.GetButtons()[0].GetRectangle();

        Ui.Tap(Ui.List(form), button.X + 2, row.GetTop() + button.Y + 2);
        Assert.True(doomed.WaitForExit(5000));
        Assert.DoesNotContain(row, Ui.Rows(form));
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
        Assert.True(Ui.WaitFor(() => Ui.Rows(form).Count == 4));
        int self = Process.GetCurrentProcess().Id;
        Assert.All(Ui.Rows(form).Skip(1), r => Assert.Contains(((TaskItem)r.GetTag()).Process.GetpID().ToInt32(), new[] { first.Id, second.Id, self }));

        using (Ui.Steps answer = Ui.Answer(Language.Strings[4], DialogResult.Yes))
        {
            Ui.Menu(form, Language.Strings[2]).PerformClick();
            Assert.Equal(1, answer.Done);
        }
        Assert.True(first.WaitForExit(5000) && second.WaitForExit(5000));
        Assert.Equal(2, Ui.Rows(form).Count);
        Assert.False(MM.IsWindowVisible(form.Handle));
        form.Dispose();
    }

    [Fact]
    public void DoubleTapShowsThatProgramAndMinimizesItself()
    {
        Process target = Ui.StartWindow("Target program");
        MainForm form = Ui.OpenMainForm();
        ClientDisplay row = Ui.Row(form, target);
        IntPtr window = ((TaskItem)row.GetTag()).App.Handle;
        MM.ShowWindow(window, 6);
        Assert.False(MM.IsWindowVisible(window));

        Ui.Tap(Ui.List(form), 10, row.GetTop() + 5);
        Ui.Tap(Ui.List(form), 10, row.GetTop() + 5);
        Assert.True(MM.IsWindowVisible(window));
        Assert.False(MM.IsWindowVisible(form.Handle));
        form.Dispose();
    }

    /// <summary>
    /// Taps a row, and once its menu is up, clicks the menu's item at the given index.
    /// </summary>
    static void ChooseFromRowMenu(MainForm form, ClientDisplay row, int index)
    {
        Stopwatch watch = Stopwatch.StartNew();
        Point menu = Ui.List(form).PointToScreen(new Point(0, row.GetBounds().Y));
        using (Ui.Run(
            () => watch.ElapsedMilliseconds > SystemInformation.DoubleClickTime + 700,
            Ui.Do(() => Ui.Xdotool(string.Format("mousemove {0} {1} click 1", menu.X + 20, menu.Y + 10 + index * 19)))))
        {
            Ui.Tap(Ui.List(form), 10, row.GetTop() + 5);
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
        Assert.Equal("xmessage;", Registry.GetValue(Ui.Key, "PositionFix", null));
        ChooseFromRowMenu(form, Ui.Row(form, pinned), 1);
        Assert.Equal("", Registry.GetValue(Ui.Key, "PositionFix", null));

        ClientDisplay row = Ui.Row(form, excluded);
        string err = Ui.Stderr(() => ChooseFromRowMenu(form, row, 0));
        Assert.Equal(Utilities.DefaultExcludeList + "xmessage;", Registry.GetValue(Ui.Key, "ExcludeList", null));
        Assert.Contains("MMSetExcludeList(\"" + Utilities.DefaultExcludeList + "xmessage;\")", err);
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
}
