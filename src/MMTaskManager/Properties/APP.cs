/*
 * Gathers visible top-level windows with non-blank titles into App records, formats physical
 * memory figures into a display string, and supplies UI strings and bitmaps to the rest of the
 * program. Language.Strings gets English defaults from its static constructor, and Load can
 * overwrite them in order from language.ini. MemoryInfo reads entries 0 and 1 as labels, so Load
 * has to run before a MemoryInfo is built for translated labels to appear.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

public class App
{
	public IntPtr Handle { get; set; }

	public string Title { get; set; }

	public string FilePath { get; set; }

	/// <summary>
	/// A field rather than a property because GetRunningApps passes it as an out argument, which C#
	/// does not allow for properties.
	/// </summary>
	public int ProcessId;

	public string MemoryUsage { get; set; }

	public App()
	{
		this.Title = string.Empty;
		this.FilePath = string.Empty;
		this.Handle = IntPtr.Zero;
		this.ProcessId = 0;
	}

	/// <summary>
	/// Walks a chain of windows, starting from one obtained through ownerHandle, and keeps those
	/// that are valid, visible, parentless and titled with more than whitespace.
	/// </summary>
	public static List<App> GetRunningApps(IntPtr ownerHandle)
	{
		List<App> list = new List<App>();
		IntPtr hwnd = IntPtr.Zero;
		App app = null;
		hwnd = MM.GetWindow(ownerHandle, 0U);
		for (; hwnd != IntPtr.Zero; hwnd = MM.GetWindow(hwnd, 2U))
		{
			if (MM.IsWindow(hwnd) && MM.IsWindowVisible(hwnd) && MM.GetParent(hwnd) == IntPtr.Zero)
			{
				IntPtr length = IntPtr.Zero;
				// The out value of this first call is read as the title length, and zero skips the
				// window.
				MM.SendMessageTimeout(hwnd, 14U, 0U, null, 0U, 5000U, out length);
				if (length.ToInt32() > 0)
				{
					// One character beyond the reported length is reserved, and that same size is
					// passed to the second call, which fills the buffer.
					StringBuilder text = new StringBuilder(length.ToInt32() + 1);
					MM.SendMessageTimeout(hwnd, 13U, (uint)(length.ToInt32() + 1), text, 0U, 5000U, out length);
					if (!string.IsNullOrEmpty(text.ToString().Trim()))
					{
						app = new App();
						app.Handle = hwnd;
						app.Title = text.ToString();
						MM.GetWindowThreadProcessId(hwnd, out app.ProcessId);
						list.Add(app);
					}
				}
			}
			MM.CloseHandle(hwnd);
		}
		MM.CloseHandle(hwnd);
		return list;
	}

	/// <summary>
	/// Returns the icon handle written into the struct, or IntPtr.Zero if the call fills nothing;
	/// the two flag values differ only in their lowest bit.
	/// </summary>
	public static IntPtr GetAppIcon(string path, bool largeIcon)
	{
		MM.SHFILEINFO shfileinfo = default(MM.SHFILEINFO);
		if (largeIcon)
		{
			MM.SHGetFileInfo(path, 0U, ref shfileinfo, (uint)Marshal.SizeOf(shfileinfo), 256U);
		}
		else
		{
			MM.SHGetFileInfo(path, 0U, ref shfileinfo, (uint)Marshal.SizeOf(shfileinfo), 257U);
		}
		return shfileinfo.hIcon;
	}
}

internal class Language
{
	private const string LanguageFile = "language.ini";

	public static List<string> Strings;

	/// <summary>
	/// Looks for language.ini next to this assembly's module and returns silently if it is absent.
	/// </summary>
	public static void Load()
	{
		string str = Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName;
		str = str.Substring(0, str.LastIndexOf('\\') + 1) + "language.ini";
		if (!File.Exists(str))
		{
			return;
		}
		using (StreamReader streamReader = new StreamReader(str))
		{
			streamReader.ReadLine();
			streamReader.ReadLine();
			int index = 0;
			// After two header lines, each line replaces the next slot in order, and reading stops
			// once all 38 slots are filled.
			while (!streamReader.EndOfStream && Language.Strings.Count > index)
			{
				try
				{
					string line = streamReader.ReadLine();
					// Takes the text between the first and second semicolons. The index is
					// incremented before the split, so a line without a semicolon throws, is
					// swallowed, and still uses up its slot, which keeps that default.
					Language.Strings[index++] = line.Split(new char[]
					{
						';'
					})[1].Trim();
				}
				catch (Exception)
				{
				}
			}
		}
	}

	static Language()
	{
		// A translation file must list its lines in this same order.
		List<string> list = new List<string>();
		list.Add("Avail");
		list.Add("Total");
		list.Add("Close All");
		list.Add("Memory");
		list.Add("Confirmation");
		list.Add("Close all processes");
		list.Add("Menu");
		list.Add("Exit");
		list.Add("Show all processes");
		list.Add("Refresh");
		list.Add("Settings");
		list.Add("Exclude processes");
		list.Add("Position fix processes");
		list.Add("Confirm on Close All");
		list.Add("Confirm before closing all processes");
		list.Add("Close on X Button");
		list.Add("This will enable you to close inside an app by tapping on the X button.");
		list.Add("Long Press Send Key");
		list.Add("Activate MMTaskManager by pressing and hold on the Send Key.");
		list.Add("Enable Taskbar Launch");
		list.Add("Activate MMTaskManager by pressing on the open spaces of the top taskbar.");
		list.Add("Reset Exclude List");
		list.Add("Done");
		list.Add("Cancel");
		list.Add("Error");
		list.Add("Exclude");
		list.Add("Please try to re-install the app.");
		list.Add("Position Fix");
		list.Add("You need to soft reset your device for some changes to take effect.");
		list.Add("Changes Saved");
		list.Add("Soft Reset");
		list.Add("All unsaved data will be lost. Are you sure you want to Soft Reset your device?");
		list.Add("Load On Boot");
		list.Add("Load MMTaskManager when device starts up.");
		list.Add("Load On Boot Delay (seconds)");
		list.Add("Delay x seconds before loading MMTaskManager. This option is only effected Load On Boot option.");
		list.Add("Show Process Memory");
		list.Add("Show/Hide process memory usage for each process.");
		Language.Strings = list;
	}
}

internal static class Program
{
	[MTAThread]
	private static void Main(string[] args)
	{
		// Any argument counts as a boot launch: it triggers the delay and passes true to MainForm.
		if (args.Length >= 1)
		{
			int delay = 15;
			try
			{
				// A missing key makes the cast of null throw, and so does a value that is not an
				// int; both are caught and leave the delay at 15 seconds.
				delay = (int)Registry.GetValue("HKEY_CURRENT_USER\\Software\\MMTaskManager", "LoadOnBootDelay", 15);
			}
			catch
			{
			}
			Thread.Sleep(delay * 1000);
		}
		Application.Run(new MainForm(args.Length >= 1));
	}
}

internal class TaskItem
{
	public App App { get; set; }

	public MyProcess Process { get; set; }

	public bool Excluded { get; set; }

	/// <summary>
	/// Runs when either the window handle or the process id is nonzero: it destroys the window,
	/// opens the process by id, terminates it with exit code 0, and closes both handles.
	/// </summary>
	public void Close()
	{
		if (this.App.Handle != IntPtr.Zero || this.Process.GetpID() != IntPtr.Zero)
		{
			MM.DestroyWindow(this.App.Handle);
			IntPtr hProcess = MM.OpenProcess(1, false, this.Process.GetpID().ToInt32());
			MM.TerminateProcess(hProcess, 0);
			MM.CloseHandle(this.App.Handle);
			MM.CloseHandle(hProcess);
		}
	}
}

internal class MemoryInfo
{
	public string Title { get; set; }

	public StringBuilder MemoryText { get; set; }

	public MemoryInfo()
	{
		this.Title = string.Format("{0} {1}", "MMTaskManager", "2.3.101010");
		this.MemoryText = new StringBuilder();
		// Every build of the text also publishes total physical memory to Utilities.TotalMemory.
		Utilities.TotalMemory = this.BuildMemoryText(this.MemoryText);
	}

	public void Refresh()
	{
		this.MemoryText.Remove(0, this.MemoryText.Length);
		Utilities.TotalMemory = this.BuildMemoryText(this.MemoryText);
	}

	/// <summary>
	/// If the status call fails, nothing is appended and the returned total keeps the struct's
	/// default of zero.
	/// </summary>
	private uint BuildMemoryText(StringBuilder text)
	{
		MM.SMEMORYSTATUS smemorystatus = default(MM.SMEMORYSTATUS);
		if (this.GetMemoryStatus(ref smemorystatus))
		{
			int sizeUnit = 0;
			uint size = smemorystatus.dwAvailPhys;
			// The value is divided while it exceeds 1024: 52,428,800 becomes 50 after two steps
			// and prints as 50M, while 1,048,576 stops at 1024 after one step and prints as 1024k.
			// One step prints k, two print M, and any other count prints G.
			while (size > 1024U)
			{
				size /= 1024U;
				sizeUnit++;
			}
			// The percentage is available over total, so 50M of 100M gives " (50.00%)".
			text.Append(string.Concat(new string[]
			{
				Language.Strings[0],
				":",
				size.ToString(),
				(sizeUnit == 2) ? "M" : ((sizeUnit == 1) ? "k" : "G"),
				string.Format(" ({0:0.00%})", (double)smemorystatus.dwAvailPhys / (double)smemorystatus.dwTotalPhys)
			}));
			sizeUnit = 0;
			size = smemorystatus.dwTotalPhys;
			while (size > 1024U)
			{
				size /= 1024U;
				sizeUnit++;
			}
			text.Append(string.Concat(new string[]
			{
				" ",
				Language.Strings[1],
				":",
				size.ToString(),
				(sizeUnit == 2) ? "M" : ((sizeUnit == 1) ? "k" : "G"),
				" (100%)"
			}));
		}
		else
		{
			text.Append("");
		}
		return smemorystatus.dwTotalPhys;
	}

	private bool GetMemoryStatus(ref MM.SMEMORYSTATUS status)
	{
		bool result = true;
		status.dwLength = 32U;
		try
		{
			MM.GlobalMemoryStatus(ref status);
		}
		catch
		{
			result = false;
		}
		return result;
	}
}

namespace MMTaskManager.Properties
{
	[DebuggerNonUserCode]
	internal class Resources
	{
		private static ResourceManager resourceMan;

		/// <summary>
		/// When this is null, lookups use the current UI culture; setting Culture changes which
		/// localized bitmaps the getters return.
		/// </summary>
		private static CultureInfo resourceCulture;

		/// <summary>
		/// Each bitmap getter looks up its own name through the shared ResourceManager.
		/// </summary>
		internal static Bitmap check
		{
			get
			{
				return (Bitmap)Resources.ResourceManager.GetObject("check", Resources.resourceCulture);
			}
		}

		internal static Bitmap close_bt
		{
			get
			{
				return (Bitmap)Resources.ResourceManager.GetObject("close_bt", Resources.resourceCulture);
			}
		}

		internal static Bitmap process_bg
		{
			get
			{
				return (Bitmap)Resources.ResourceManager.GetObject("process_bg", Resources.resourceCulture);
			}
		}

		internal static Bitmap process_pressed
		{
			get
			{
				return (Bitmap)Resources.ResourceManager.GetObject("process_pressed", Resources.resourceCulture);
			}
		}

		internal static Bitmap title
		{
			get
			{
				return (Bitmap)Resources.ResourceManager.GetObject("title", Resources.resourceCulture);
			}
		}

		internal static Bitmap uncheck
		{
			get
			{
				return (Bitmap)Resources.ResourceManager.GetObject("uncheck", Resources.resourceCulture);
			}
		}

		internal Resources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				// The manager is created on first access and then reused.
				if (object.ReferenceEquals(Resources.resourceMan, null))
				{
					Resources.resourceMan = new ResourceManager("MMTaskManager.Properties.Resources", typeof(Resources).Assembly);
				}
				return Resources.resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return Resources.resourceCulture;
			}
			set
			{
				Resources.resourceCulture = value;
			}
		}
	}
}
