using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Drives the program's windows on the test's own display (the README runs the tests under
/// xvfb-run), and starts the programs that the tests list and close.
/// </summary>
static class Ui
{
    public const string Key = @"HKEY_CURRENT_USER\Software\MMTaskManager";

    static readonly List<Process> started = new List<Process>();

    /// <summary>
    /// Forgets the program's settings, so that each test starts from the registry defaults.
    /// </summary>
    public static void ResetSettings()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\MMTaskManager", false);
    }

    /// <summary>
    /// Pumps the UI thread's messages until done() holds, for at most ms milliseconds.
    /// </summary>
    public static bool WaitFor(Func<bool> done, int ms = 10000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static void Pump(int ms)
    {
        WaitFor(() => false, ms);
    }

    /// <summary>
    /// Runs the steps one after the other from a timer on this thread, each until it returns true;
    /// they go on while a modal window that the test opened is up. A step that throws, or steps
    /// not done within 20 seconds, close the modal windows; Dispose stops them.
    /// </summary>
    public static Steps Run(params Func<bool>[] steps)
    {
        return new Steps(steps);
    }

    public class Steps : IDisposable
    {
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        int next;

        public Exception Error;

        public Steps(Func<bool>[] steps)
        {
            Stopwatch watch = Stopwatch.StartNew();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                try
                {
                    if (next < steps.Length && steps[next]()) next++;
                    if (next < steps.Length && watch.ElapsedMilliseconds > 20000) throw new TimeoutException("step " + next);
                }
                catch (Exception e)
                {
                    Error = e;
                    next = steps.Length + 1;
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form.Modal) form.DialogResult = DialogResult.Cancel;
                        else form.Dispose();
                    }
                }
            };
            timer.Start();
        }

        public int Done { get { return next; } }

        public void Dispose()
        {
            timer.Dispose();
            if (Error != null) throw new Exception("step failed", Error);
        }
    }

    public static Func<bool> Do(Action action)
    {
        return () => { action(); return true; };
    }

    /// <summary>
    /// Answers the message box with the given caption, once it is up.
    /// </summary>
    public static Steps Answer(string caption, DialogResult result)
    {
        return Run(() =>
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Text == caption);
            if (box == null) return false;
            box.DialogResult = result;
            return true;
        });
    }

    public static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    public static object Call(object target, string name, params object[] args)
    {
        return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
    }

    /// <summary>
    /// A tap on the list at (x, y), as the pen presses and lifts.
    /// </summary>
    public static void Tap(Control list, int x, int y)
    {
        MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
        Call(list, "OnMouseDown", e);
        Call(list, "OnMouseUp", e);
    }

    /// <summary>
    /// Starts a windowed program with the given title, and waits until its window is up: up to a
    /// minute, as a program's first start on a new machine is slow.
    /// </summary>
    public static Process StartWindow(string title)
    {
        Process process = Start("xmessage", "-title \"" + title + "\" \"" + title + "\"");
        Output("xdotool", "search --sync --onlyvisible --name \"^" + title + "$\"", 60000);
        return process;
    }

    public static Process Start(string file, string args)
    {
        Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        started.Add(process);
        return process;
    }

    /// <summary>
    /// Whether the program's window that holds this one is minimized, as the device's stand-in
    /// minimizes it: iconic (WM_STATE) under a window manager, unmapped on a bare display. A
    /// minimized window stays visible, as on Windows.
    /// </summary>
    public static bool Minimized(IntPtr window)
    {
        string id = "0x" + window.ToString("x");
        while (true)
        {
            string state = Output("xprop", "-id " + id + " WM_STATE");
            if (state.Contains("window state:")) return state.Contains("Iconic");
            string tree = Output("xwininfo", "-children -stats -id " + id);
            string parent = Regex.Match(tree, "Parent window id: (0x[0-9a-f]+)").Groups[1].Value;
            if (parent == Regex.Match(tree, "Root window id: (0x[0-9a-f]+)").Groups[1].Value) return tree.Contains("IsUnMapped");
            id = parent;
        }
    }

    public static void Xdotool(string args)
    {
        Output("xdotool", args);
    }

    /// <summary>
    /// Runs a command to its end, for at most ms milliseconds, and returns what it printed.
    /// </summary>
    public static string Output(string file, string args, int ms = 10000)
    {
        using (Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            if (!process.WaitForExit(ms))
            {
                process.Kill();
                throw new TimeoutException(file + " " + args);
            }
            return process.StandardOutput.ReadToEnd();
        }
    }

    /// <summary>
    /// Closes the windows that are left, and ends what the tests started and is still running.
    /// </summary>
    public static void StopStarted()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            form.Dispose();
        }
        foreach (Process process in started.Where(p => !p.HasExited))
        {
            process.Kill();
        }
        started.Clear();
    }

    /// <summary>
    /// Opens the main window as Program.Main does, without the boot delay, and waits for its rows.
    /// </summary>
    public static MainForm OpenMainForm()
    {
        MainForm form = new MainForm(false);
        form.Show();
        WaitFor(() => Rows(form).Count == Field<List<TaskItem>>(form, "processes").Count + 1);
        return form;
    }

    public static SquareGrid List(Form form)
    {
        return form.Controls.OfType<SquareGrid>().First();
    }

    public static List<ClientDisplay> Rows(Form form)
    {
        return List(form).GetAllItems();
    }

    public static ClientDisplay Row(Form form, Process process)
    {
        return Rows(form).FirstOrDefault(r => r.GetTag() is TaskItem && ((TaskItem)r.GetTag()).Process.GetpID().ToInt32() == process.Id);
    }

    /// <summary>
    /// The settings dialog, once its rows are in.
    /// </summary>
    public static InfoDialog SettingsDialog()
    {
        return Application.OpenForms.OfType<InfoDialog>().FirstOrDefault(d => Rows(d).Count == 11);
    }

    /// <summary>
    /// The menu item with the given text, in the main menu or one level below.
    /// </summary>
    public static MenuItem Menu(Form form, string text)
    {
        foreach (MenuItem item in form.Menu.MenuItems)
        {
            if (item.Text == text) return item;
            foreach (MenuItem sub in item.MenuItems)
            {
                if (sub.Text == text) return sub;
            }
        }
        return null;
    }

    [DllImport("libc")]
    static extern int dup(int fd);

    [DllImport("libc")]
    static extern int dup2(int fd, int fd2);

    [DllImport("libc")]
    static extern int open(string path, int flags, int mode);

    [DllImport("libc")]
    static extern int close(int fd);

    /// <summary>
    /// Runs action with the process's standard error going to a file, and returns what was written
    /// there: the device's stand-in reports the taskbar hook's calls and reboot requests on it.
    /// </summary>
    public static string Stderr(Action action)
    {
        string path = Path.GetTempFileName();
        int saved = dup(2);
        int file = open(path, 0x241, 420); // O_WRONLY | O_CREAT | O_TRUNC, 0644
        dup2(file, 2);
        close(file);
        try
        {
            action();
        }
        finally
        {
            dup2(saved, 2);
            close(saved);
        }
        string text = File.ReadAllText(path);
        File.Delete(path);
        return text;
    }
}
