/*
 * Holds app-wide constants and shared static values, plus text wrapping helpers used with
 * System.Drawing fonts. WrapText splits text on its newline sequence, keeps lines that fit
 * maxWidth, and hands wider lines to WrapWords. WrapWords breaks at spaces, or between characters
 * when a word alone is too wide. Each helper measures text with a Graphics made from its own 1x1
 * bitmap and disposes both before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Drawing;

class Utilities
{
    public const string AppName = "MMTaskManager";
    public const string AppVersion = "2.3.101010";

    public static Color BackgroundColor = Color.FromArgb(245, 245, 245);

    public static uint SelectedProcessId = 0;

    public static uint TotalMemory = 0;

    public const string RegistryKeyPath = @"HKEY_CURRENT_USER\Software\MMTaskManager";
    public const string ShortcutName = @"MMTaskManager.lnk";
    public const string ExeName = "MMTaskManager.exe";

    /// <summary>
    /// These key strings are spelled the same as the matching Settings property names.
    /// </summary>
    public const string ExcludeListKey = "ExcludeList";
    public const string PositionFixKey = "PositionFix";
    public const string TapLaunchKey = "TapLaunch";
    public const string CloseOnXKey = "CloseOnX";
    public const string LoadOnBootKey = "LoadOnBoot";
    public const string LoadOnBootDelayKey = "LoadOnBootDelay";
    public const string ConfirmCloseAllKey = "ConfirmCloseAll";
    public const string ShowProcessMemoryKey = "ShowProcessMemory";

    /// <summary>
    /// Semicolon-separated executable names with a trailing semicolon, identical to the Settings
    /// default for ExcludeList.
    /// </summary>
    public const string DefaultExcludeList = "gwes.exe;services.exe;shell32.exe;manila.exe;cprog.exe;nk.exe;filesys.exe;device.exe;";
    public const string LongSendShortcutPath = @"\Windows\Long_Send.lnk";

    public const string ProcessBgNormalImage = "process_bg_normal.png";
    public const string ProcessBgPressedImage = "process_bg_pressed.png";
    public const string ProcessCloseButtonImage = "process_close_bt.png";
    public const string TitleBgImage = "title_bg.png";

    public static string GetAppDirectory()
    {
        var module = Assembly.GetExecutingAssembly().ManifestModule;
        // Removing the module file name from its full path leaves the directory with its trailing
        // separator, e.g. \Apps\MMTaskManager.exe becomes \Apps\.
        return module.FullyQualifiedName.Replace(module.Name, "");
    }

    public static string WrapText(string text, Font font, int maxWidth)
    {
        //Test is string fits in area, else enter new lines at word edges
        string result = string.Empty;
        if (text != null)
        {
            Bitmap bitmap = new Bitmap(1, 1);
            Graphics graphics = Graphics.FromImage(bitmap);
            // Environment.NewLine wins when present, else a bare "\n", else Environment.NewLine
            // again, so one separator is used for both splitting and rejoining.
            string newLine = (text.Contains(Environment.NewLine) ? Environment.NewLine :
                                (text.Contains("\n") ? "\n" : Environment.NewLine));
            int start = 0;
            int index = 0;
            string line = string.Empty;
            do
            {
                // IndexOf is relative to start, which is why the next start adds index to it. For
                // "ab\ncd" with "\n": index 2 gives "ab" and start 3, then index -1 takes the rest
                // "cd" and ends the loop.
                index = text.Substring(start).IndexOf(newLine);
                if (index >= 0) { line = text.Substring(start, index); }
                else { line = text.Substring(start); }
                if (graphics.MeasureString(line, font).ToSize().Width > maxWidth)
                {
                    result += WrapWords(string.Empty, line, font, maxWidth, newLine);
                }
                else
                {
                    result += line;
                }
                // The separator is re-added only between lines, so no trailing newline is appended
                // after the last one.
                if (index >= 0) { result += newLine; }
                start = start + index + newLine.Length;
            } while (index >= 0);
            graphics.Dispose();
            bitmap.Dispose();
        }
        return result;
    }

    static string WrapWords(string current, string text, Font font, int maxWidth, string newLine)
    {
        Bitmap bitmap = new Bitmap(1, 1);
        Graphics graphics = Graphics.FromImage(bitmap);
        // Wrapped text is appended to current, so recursive calls continue on the caller's partial
        // result.
        string result = current;
        string[] parts = text.Split(new char[] { ' ' });
        // Splitting on single spaces yields empty entries for runs of spaces; dropping them
        // collapses each run to one space in the output.
        var words = new List<string>(parts.Where(IsNotEmpty));
        // A lone word is broken per character: a newline goes before any character that would push
        // the measured width past maxWidth, while control characters are appended unmeasured.
        if (words.Count == 1)
        {
            string word = words.First();
            foreach (char c in word)
            {
                if (!Char.IsControl(c))
                {
                    Size charSize = graphics.MeasureString((result + c), font).ToSize();
                    if (charSize.Width > maxWidth)
                    {
                        result += (newLine + c);
                    }
                    else { result += c; }
                }
                else { result += c; }
            }
        }
        else
        {
            int position = 0;
            foreach (string word in words)
            {
                string piece = (word);
                // Every word but the last gets a trailing space.
                if (position++ != words.Count - 1) { piece += " "; }
                // The word is measured without its trailing space to decide whether it needs
                // character breaking.
                Size wordSize = graphics.MeasureString(word, font).ToSize();
                if (wordSize.Width > maxWidth)
                {
                    // An over-wide word is broken by characters, and keeps its trailing space.
                    result = WrapWords(result, word, font, maxWidth, newLine) + piece.Substring(word.Length);
                }
                else if (graphics.MeasureString((result + piece), font).ToSize().Width > maxWidth)
                {
                    // A piece that would overflow the current text starts on a new line, with its
                    // trailing space kept.
                    result += (newLine + piece);
                }
                else
                {
                    result += piece;
                }
            }
        }
        bitmap.Dispose();
        graphics.Dispose();
        return result;
    }

    static bool IsNotEmpty(string value) { return value != string.Empty; }
}
