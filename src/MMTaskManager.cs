/*
 * Lists the running processes of a Windows CE device in a scrolling grid and lets the user close
 * them, hide them from the list, pin their window positions or reboot the device. MyProcess takes
 * Toolhelp snapshots to collect process IDs with their module paths, and walks a process's heaps
 * to total its block sizes. MainForm_Load rebuilds the list on load, on refresh, on a show-all
 * toggle and on most activations. It pairs each process with a window from App.GetRunningApps,
 * filters by show-all mode and the exclude list, then hands a copy to a background thread that
 * adds one ClientDisplay row per item through Invoke. Rows paint through DrawClient and the header
 * through DrawHeader. The flags skipRefresh and userActive are shared by the handlers: one lets a
 * single activation pass without a reload, the other lets a single deactivation pass without
 * minimizing the form.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using MMTaskManager.Properties;

using Microsoft.WindowsCE.Forms;

/// <summary>
/// Pairs a process ID with the module path read for it, and offers static helpers that enumerate
/// processes and measure a process's heap memory.
/// </summary>
class MyProcess
{
    /// <summary>
    /// Snapshot flags for CreateToolhelp32Snapshot: the heap-list flag is used for memory totals,
    /// the process flag together with no-heaps for plain enumeration.
    /// </summary>
    private const uint TH32CS_SNAPHEAPLIST = 0x00000001;
    private const uint TH32CS_SNAPPROCESS = 0x00000002;
    private const uint TH32CS_SNAPNOHEAPS = 0x40000000;

    /// <summary>
    /// Process ID kept as an IntPtr; callers turn it back into a number with ToInt32.
    /// </summary>
    private IntPtr pID;
    private string modulePath;

    private void SetpID(IntPtr value)
    {
        pID = value;
    }

    public IntPtr GetpID()
    {
        return pID;
    }

    private void SetModulePath(string value)
    {
        modulePath = value;
    }

    public string GetModulePath()
    {
        return modulePath;
    }

    public MyProcess()
    {
        SetpID(IntPtr.Zero);
        SetModulePath(string.Empty);
    }

    /// <summary>
    /// The path is whatever GetModuleFileName writes into a 260-character buffer, with the process
    /// ID passed as the module argument; if nothing is written the path stays empty, and
    /// MainForm_Load then skips that process.
    /// </summary>
    public MyProcess(IntPtr _pid)
    {
        SetpID(_pid);
        StringBuilder _fileName = new StringBuilder(260);
        MM.GetModuleFileName(GetpID(), _fileName, _fileName.Capacity);
        SetModulePath(_fileName.ToString());
    }

    /// <summary>
    /// Returns the module path, so a MyProcess shows as its executable path wherever it is turned
    /// into text.
    /// </summary>
    public override string ToString()
    {
        return GetModulePath();
    }

    /// <summary>
    /// Returns one MyProcess per entry in a fresh process snapshot, in snapshot order. It throws a
    /// Win32Exception when no snapshot can be made, and the snapshot is closed in the finally block
    /// even if building an entry throws.
    /// </summary>
    public static List<MyProcess> GetRunningProcesses()
    {
        //A list for results
        List<MyProcess> processes = new List<MyProcess>();

        //First of all, we have to get the snapshow of running process
        IntPtr hSnap = MM.CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS | TH32CS_SNAPNOHEAPS, 0u);
        // A handle of -1 is the invalid-handle value; the last error is read right away so that
        // later calls cannot overwrite it.
        if (hSnap.ToInt32() == -1)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateToolhelp32Snapshot error.");

        try
        {
            //Second, we will start to read information from the
            //snapshot using Process32First/Next

            //Create and pouplate PROCESSENTRY32 struct (You don't need to use this struct if you don't want to access information like modules, heaps,...)
            MM.PROCESSENTRY32 Pe32 = new MM.PROCESSENTRY32();
            // Toolhelp requires dwSize to be set before the first Process32First call, and the
            // same struct is reused for every Process32Next.
            Pe32.dwSize = (uint)Marshal.SizeOf(Pe32);

            //Our Win32API will return an integer value
            //Must be 1 (TRUE) while there are more processes
            int CeNextExists = MM.Process32First(hSnap, ref Pe32);
            // Only a return of exactly 1 continues the loop; 0 or any other value ends the
            // enumeration.
            while (CeNextExists == 1)
            {
                // The 32-bit process ID is widened into an IntPtr through int; reading the module
                // path here costs one native call per process.
                processes.Add(new MyProcess(new IntPtr((int)Pe32.th32ProcessID)));

                //Read next process
                CeNextExists = MM.Process32Next(hSnap, ref Pe32);
            }
        }
        finally
        {
            //Free the snapshot
            MM.CloseToolhelp32Snapshot(hSnap);
        }

        //Return the result
        return processes;
    }

    /// <summary>
    /// Sums dwBlockSize over every block of every heap in the process and formats the total with a
    /// unit and a share of totalMemory. Example: 3,500,000 bytes divides to 3417 and then 3, so
    /// sizeUnit is 2 and the result is "3M", followed by " (3.50%)" when totalMemory is
    /// 100,000,000. If the snapshot cannot be made, count stays 0 and the result is "1k (0.00%)".
    /// </summary>
    public static string GetProcessMemoryUsage(uint processId, uint totalMemory)
    {
        uint count = 0;
        IntPtr hSnap = MM.CreateToolhelp32Snapshot(TH32CS_SNAPHEAPLIST, processId);
        bool iGotHeap;
        bool iGotBlock;
        MM.HEAPLIST32 hl;
        // Handles of 0 and -1 both count as failure, leaving count at 0.
        if (hSnap.ToInt32() > 0)
        {
            hl = new MM.HEAPLIST32();
            // Both structs need dwSize set before the first call; the block struct is reused for
            // every heap.
            hl.dwSize = (uint)Marshal.SizeOf(hl);
            MM.HEAPENTRY32 he = new MM.HEAPENTRY32();
            he.dwSize = (uint)Marshal.SizeOf(he);

            iGotHeap = MM.Heap32ListFirst(hSnap, ref hl);
            while (iGotHeap)
            {
                // Each heap's blocks are walked from its own first block, using the process and
                // heap IDs taken from the current list entry.
                iGotBlock = MM.Heap32First(hSnap, ref he, hl.th32ProcessID, hl.th32HeapID);
                while (iGotBlock)
                {
                    count += he.dwBlockSize;
                    iGotBlock = MM.Heap32Next(hSnap, ref he);
                }
                iGotHeap = MM.Heap32ListNext(hSnap, ref hl);
            }
            MM.CloseToolhelp32Snapshot(hSnap);
        }

        // Keeps the raw byte count for the percentage, because the loop below divides count in
        // place.
        uint remainMemory = count;
        int sizeUnit = 0;
        // Each pass divides by 1024 with integer truncation, so 1,500,000 bytes becomes 1464 and
        // then 1, giving "1M".
        while (count > 1024)
        {
            count /= 1024;
            sizeUnit++;
        }
        // A total of under 1024 bytes prints as "1"; a sizeUnit of 0 or 1 prints "k", 2 prints "M"
        // and any higher value prints "G".
        return (count < 1024 && sizeUnit == 0 ? "1" : count.ToString()) + (sizeUnit <= 1 ? "k" : (sizeUnit == 2 ? "M" : "G")) + string.Format(" ({0:0.00%})", (remainMemory / (double)totalMemory));
    }
}

/// <summary>
/// Main window. It hosts a SquareGrid holding a header row followed by one row per listed task.
/// Closing it only minimizes it; mApp_Close is the exit path.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// SW_SHOWNORMAL and SW_MINIMIZE are ShowWindow commands; EWX_REBOOT asks ExitWindowsEx to
    /// restart the device.
    /// </summary>
    private const int SW_SHOWNORMAL = 1;
    private const int SW_MINIMIZE = 6;
    private const uint EWX_REBOOT = 2;

    /// <summary>
    /// The grid keeps the header at index 0, which mCloseAll_Click relies on when it skips the
    /// first row.
    /// </summary>
    private SquareGrid gridObj;
    /// <summary>
    /// Items from the latest load; AddRows adds a row only while its item is still in this list.
    /// </summary>
    private List<TaskItem> processes;
    private ClientDisplay headerDisplay;
    private MemoryInfo memoryInfo;
    /// <summary>
    /// Last form size seen by MainForm_Resize, so the grid is only resized when the size really
    /// changes.
    /// </summary>
    private Size size;
    private InputPanel inputPanel1;
    private bool showAllProcesses;
    /// <summary>
    /// True until MinimizeOnStart has run once.
    /// </summary>
    private bool firstOpen;
    /// <summary>
    /// When true, the next Deactivate is let through without minimizing; handlers that open a
    /// dialog set it.
    /// </summary>
    private bool userActive;
    /// <summary>
    /// When true, the next Activated does not reload the list; it starts true so the first
    /// activation after Load does not reload the list a second time.
    /// </summary>
    private bool skipRefresh;
    /// <summary>
    /// When true, the form minimizes itself after its first load.
    /// </summary>
    private bool alwaysstart;
    /// <summary>
    /// Row background, pressed background, close glyph and header background, each loaded from a
    /// file beside the program or taken from the embedded resources.
    /// </summary>
    private Bitmap m_bgImg;
    private Bitmap m_normalImg;
    private Bitmap m_pressedImg;
    private Bitmap m_closeImg;

    private System.ComponentModel.IContainer components;
    private MainMenu mainMenu1;
    private MenuItem mAction;
    private MenuItem mExit;
    private MenuItem mSettings;
    private MenuItem mShowAll;
    private MenuItem mRefresh;
    private MenuItem mSeparator;
    private MenuItem restartsDeviceMnu;
    private MenuItem mCloseAll;

    public MainForm() : this(false)
    {
    }

    /// <summary>
    /// Language.Load runs before InitializeComponent because the menu texts are read from
    /// Language.Strings. The native MM calls come last and take Handle, which needs the window to
    /// exist.
    /// </summary>
    public MainForm(bool _alwaysstart)
    {
        this.skipRefresh = true;
        this.firstOpen = true;
        this.showAllProcesses = false;
        this.alwaysstart = _alwaysstart;

        Language.Load();
        InitializeComponent();

        processes = new List<TaskItem>();

        // The grid starts at the form's size; MainForm_Resize keeps it matched afterwards.
        gridObj = new SquareGrid(Color.White);
        gridObj.Size = this.Size;
        // The close-button callback closes the tapped task, a double-click brings its window
        // forward, and a single tap opens its context menu.
        gridObj.SelectedItemChange(new Action<ClientDisplay, ItemButton>(gridObj_SelectedItemChange));
        gridObj.ItemDoubleClicked(new Action<ClientDisplay>(gridObj_DoubleClick));
        gridObj.ItemClicked(new Action<ClientDisplay>(gridObj_ItemClicked));
        this.Controls.Add(gridObj);

        inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();

        LoadPanelBitmap("process_bg_normal.png", ref m_normalImg);
        LoadPanelBitmap("process_bg_pressed.png", ref m_pressedImg);
        LoadPanelBitmap("process_close_bt.png", ref m_closeImg);
        LoadPanelBitmap("title_bg.png", ref m_bgImg);

        Load += new EventHandler(MainForm_Load);
        Resize += new EventHandler(MainForm_Resize);
        Activated += new EventHandler(MainForm_Activated);
        Deactivate += new EventHandler(MainForm_Deactivate);
        Closing += new CancelEventHandler(MainForm_Closing);

        MM.MMInitialize(Handle);
        // The taskbar hook and the close-on-X behaviour are set from the values InfoDialog
        // returns.
        MM.MMStartTaskbarHook(InfoDialog.TapLaunch());
        MM.MMSetCloseOnX(InfoDialog.getClickXAction());
    }

    /// <summary>
    /// Rebuilds the grid from scratch: header first, then the filtered processes. Row displays are
    /// added later by AddRows.
    /// </summary>
    void MainForm_Load(object sender, EventArgs e)
    {
        gridObj.Clear();
        processes.Clear();

        // The header and its MemoryInfo are created once and reused; later loads only refresh the
        // figures.
        if (memoryInfo == null)
        {
            memoryInfo = new MemoryInfo();
            headerDisplay = new ClientDisplay(memoryInfo, memoryInfo);
            headerDisplay.SetDrawFunction(new ClientDisplay.RenderDisplay(DrawHeader));
        }
        else
        {
            memoryInfo.Refresh();
        }

        // Added first so that it always sits at index 0 of the grid.
        gridObj.AddClient(headerDisplay);

        bool isShowDetail = InfoDialog.ShowDetails();
        string listExclude = InfoDialog.getExcludeList();
        string listFixPosition = InfoDialog.getListFixPosition();

        // The current exclude and position-fix lists are pushed to the native side on every load.
        MM.MMSetExcludeList(listExclude);
        MM.MMSetPositionFixList(listFixPosition);

        List<App> windows = App.GetRunningApps(Handle);
        var detectedProcesses = MyProcess.GetRunningProcesses();

        foreach (var dp in detectedProcesses)
        {
            TaskItem client = new TaskItem();
            client.Process = dp;

            // Takes the first window whose process ID matches, ignoring any window whose title
            // contains "popup" in any letter case.
            client.App = windows.Find(w => dp.GetpID().ToInt32() == w.ProcessId && !w.Title.ToLower().Contains("popup"));

            // In normal mode a process needs a window with a non-empty title to be listed.
            if (showAllProcesses == false && (client.App == null || string.IsNullOrEmpty(client.App.Title)))
            {
                continue;
            }
            // In show-all mode, a window-less process gets an empty App, so later App reads never
            // give null for listed clients.
            if (showAllProcesses == true && client.App == null)
            {
                client.App = new App();
            }

            // Processes with no module path are dropped in both modes.
            if (dp.GetModulePath().Length > 0)
            {
                FileInfo fileInfo = new FileInfo(dp.GetModulePath());
                // Exclusion is a substring test of the lower-cased file name against the whole
                // list string, not a per-entry comparison.
                client.Excluded = listExclude.Contains(fileInfo.Name.ToLower());

                if (!client.Excluded)
                {
                    // The heap walk runs only when details are shown, once per listed process.
                    if (isShowDetail) client.App.MemoryUsage = MyProcess.GetProcessMemoryUsage((uint)dp.GetpID().ToInt32(), Utilities.TotalMemory);

                    processes.Add(client);
                }
            }
        }

        // Row displays are added on a background thread, from a copy of the list that a later
        // load cannot change. This method returns before the rows appear, and only the header is
        // in place at that point.
        var thread = new Thread(AddRows);
        thread.IsBackground = true;
        thread.Start(processes.ToArray());

        GC.Collect();
    }

    /// <summary>
    /// A file of this name in the program's directory takes precedence over the built-in resource.
    /// The previous image is disposed only when it is replaced from a file, and a name not matched
    /// below leaves _outImage unchanged.
    /// </summary>
    private void LoadPanelBitmap(string _fileName, ref Bitmap _outImage)
    {
        FileInfo fileInfo = new FileInfo(Path.Combine(Utilities.GetAppDirectory(), _fileName));
        if (fileInfo.Exists)
        {
            if (_outImage != null)
            {
                _outImage.Dispose();
            }
            _outImage = new Bitmap(fileInfo.FullName);
        }
        else
        {
            switch (_fileName)
            {
                case "process_bg_normal.png":
                    _outImage = Resources.process_bg;
                    break;
                case "process_bg_pressed.png":
                    _outImage = Resources.process_pressed;
                    break;
                case "process_close_bt.png":
                    _outImage = Resources.close_bt;
                    break;
                case "title_bg.png":
                    _outImage = Resources.title;
                    break;
            }
        }
    }

    /// <summary>
    /// Close All is turned off while every process is shown.
    /// </summary>
    private void mAction_Popup(object sender, EventArgs e)
    {
        mCloseAll.Enabled = !showAllProcesses;
    }

    /// <summary>
    /// Flips the check mark, stores it as the show-all mode and rebuilds the list at once.
    /// </summary>
    private void mShowAll_Click(object sender, System.EventArgs e)
    {
        MenuItem checkMenu = (MenuItem)sender;
        checkMenu.Checked = !checkMenu.Checked;
        showAllProcesses = checkMenu.Checked;
        this.MainForm_Load(null, null);
    }

    /// <summary>
    /// Closes every listed task except this program's own row, then minimizes the form.
    /// </summary>
    private void mCloseAll_Click(object sender, EventArgs e)
    {
        var allChildWindows = gridObj.GetAllItems();
        // A count of 1 or less means only the header is present.
        if (allChildWindows.Count <= 1) return;
        // Set before the message box, so returning from it neither reloads the list nor minimizes
        // the form.
        skipRefresh = userActive = true;
        // The question is asked only when the confirm setting is on; otherwise the answer counts
        // as Yes.
        DialogResult dlr = !InfoDialog.ConfirmCloseAll() ? DialogResult.Yes : MessageBox.Show(Language.Strings[5] + "?", Language.Strings[4], MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
        if (DialogResult.No == dlr) return;
        // Starts at 1 to skip the header. Rows are removed as they are killed, so the index only
        // advances past this program's own row, and the loop ends when only rows before i remain.
        int i = 1;
        while (allChildWindows.Count > i)
        {
            var client = (allChildWindows[i].GetTag() as TaskItem);
            // This program's own row is recognised by the title set as the form's Text in
            // InitializeComponent.
            if (client.App.Title == "MMTaskManager")
            {
                i++;
                continue;
            }

            client.Close();
            gridObj.RemoveItem(allChildWindows[i]);
        }

        // Runs after all closes have been sent, including when nothing but this program's own row
        // was left.
        MM.ShowWindow(Handle, SW_MINIMIZE);
    }

    private void mRefresh_Click(object sender, EventArgs e)
    {
        MainForm_Load(null, null);
    }

    /// <summary>
    /// Asks before rebooting; No is the default button.
    /// </summary>
    private void restartsDeviceMnu_Click(object sender, EventArgs e)
    {
        skipRefresh = userActive = true;
        DialogResult result = MessageBox.Show(Language.Strings[31], Language.Strings[30], MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
        if (result == DialogResult.Yes)
        {
            MM.ExitWindowsEx(EWX_REBOOT, 0);
        }
    }

    /// <summary>
    /// The settings dialog is modal and disposed once it returns.
    /// </summary>
    private void mSettings_Click(object sender, System.EventArgs e)
    {
        skipRefresh = userActive = true;
        InfoDialog infoDialog = new InfoDialog(this);
        infoDialog.ShowDialog();
        infoDialog.Dispose();
    }

    /// <summary>
    /// Builds a context menu for the tapped row: an entry that hides the program and, for windowed
    /// programs, an entry that toggles a fixed window position. Rows without a TaskItem or with a
    /// blank module path get no menu.
    /// </summary>
    private void gridObj_ItemClicked(ClientDisplay item)
    {
        if (item.GetTag() == null || !(item.GetTag() is TaskItem) || ((TaskItem)item.GetTag()).Process == null || ((TaskItem)item.GetTag()).Process.GetModulePath().Trim().Length == 0)
            return;

        ContextMenu contextMenu = new ContextMenu();
        TaskItem client = (TaskItem)item.GetTag();
        FileInfo fileInfoProcess = new FileInfo(client.Process.GetModulePath());

        // hide this program from the list
        MenuItem excludeItem = new MenuItem();
        // The label uses the window title, or the executable's file name when the title is empty.
        excludeItem.Text = string.Format("{0} {1}", Language.Strings[25], client.App.Title != string.Empty ? client.App.Title : fileInfoProcess.Name);
        excludeItem.Click += delegate(object sender, EventArgs e)
        {
            try
            {
                // Entries are lower-cased file names, each ending with ';'. The new list goes to
                // the registry and to the native side, and the row is dropped from both the item
                // list and the grid without a full reload.
                string excludeList = string.Format("{0}{1};", InfoDialog.getExcludeList(), fileInfoProcess.Name.ToLower());
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\MMTaskManager", "ExcludeList", excludeList);
                MM.MMSetExcludeList(excludeList);
                processes.Remove(client);
                gridObj.RemoveItem(item);
            }
            catch (Exception excludeError)
            {
                // Flags are set so that closing the error box neither reloads the list nor
                // minimizes the form.
                skipRefresh = userActive = true;
                MessageBox.Show(excludeError.Message + ". " + Language.Strings[26], Language.Strings[24], MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
        };
        contextMenu.MenuItems.Add(excludeItem);

        try
        {
            // The position-fix entry is offered only for processes that have a titled window.
            if (client.App.Title != string.Empty)
            {
                // pin the window position of this program
                string positionFixProcesses = InfoDialog.getListFixPosition();
                // The check state is taken once, when the menu is built, and the click handler
                // toggles from that value.
                bool hasPositionFix = positionFixProcesses.Contains(fileInfoProcess.Name.ToLower());
                MenuItem positionFix = new MenuItem();
                positionFix.Text = string.Format("{0} {1}", Language.Strings[27], client.App.Title);
                positionFix.Checked = hasPositionFix;
                positionFix.Click += delegate(object sender, EventArgs e)
                {
                    string entry = string.Format("{0};", fileInfoProcess.Name.ToLower());
                    // Toggling removes or appends the "name;" entry and writes the whole list back
                    // to the registry.
                    if (hasPositionFix)
                    {
                        positionFixProcesses = positionFixProcesses.Replace(entry, "");
                    }
                    else
                    {
                        positionFixProcesses += entry;
                    }
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\MMTaskManager", "PositionFix", positionFixProcesses);
                    positionFix.Checked = !positionFix.Checked;
                };
                contextMenu.MenuItems.Add(positionFix);
            }
        }
        catch (Exception ex)
        {
            skipRefresh = userActive = true;
            MessageBox.Show(ex.Message + ". " + Language.Strings[26], Language.Strings[24], MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }

        // The menu opens at the left edge, level with the top of the tapped row.
        contextMenu.Show(gridObj, new Point(0, item.GetBounds().Y));
        contextMenu.Dispose();
        GC.Collect();
    }

    /// <summary>
    /// Brings the tapped program's window to the front and minimizes this form.
    /// </summary>
    private void gridObj_DoubleClick(ClientDisplay item)
    {
        // The header row carries a MemoryInfo rather than a TaskItem, so it is ignored here.
        if (item.GetTag() == null || !(item.GetTag() is TaskItem)) return;

        try
        {
            var client = item.GetTag() as TaskItem;

            // Nếu window không có tiêu đề hoặc là window của ta -> không làm gì cả
            if (string.IsNullOrEmpty(client.App.Title) || client.App.Title == "MMTaskManager")
                return;

            // hiện thị app lên trước nếu có bị ẩn trước đó
            MM.ShowWindow(client.App.Handle, SW_SHOWNORMAL);

            // ẩn mát ộc ta
            MM.ShowWindow(this.Handle, SW_MINIMIZE);
        }
        catch (Exception e)
        {
            // Flags are set before the message box so that closing it neither reloads the list nor
            // minimizes the form.
            skipRefresh = userActive = true;
            MessageBox.Show(e.Message, Language.Strings[24], MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }
        finally
        {
            // Restore Cursors Default
            Cursor.Current = Cursors.Default;
        }
    }

    /// <summary>
    /// Runs when a row's close button is tapped. On this program's own row it exits the program. On
    /// any other row it closes the task, removes the row and redraws the header with refreshed
    /// memory figures.
    /// </summary>
    private void gridObj_SelectedItemChange(ClientDisplay item, ItemButton button)
    {
        // The header has no TaskItem and is ignored.
        if (item.GetTag() == null || !(item.GetTag() is TaskItem)) return;

        try
        {
            // Wait cursor
            Cursor.Current = Cursors.WaitCursor;
            var client = item.GetTag() as TaskItem;
            if (client.App.Title == "MMTaskManager")
                mApp_Close(null, null);
            else
            {
                client.Close();
                gridObj.RemoveItem(item);
                memoryInfo.Refresh();
                headerDisplay.UpdateDisplayGrid(headerDisplay.GetBounds().Width, headerDisplay.GetTop(), true, true);
            }
        }
        catch (Exception e)
        {
            skipRefresh = userActive = true;
            MessageBox.Show(e.Message, Language.Strings[24], MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }
        finally
        {
            // Restore Cursors Default
            Cursor.Current = Cursors.Default;
            GC.Collect();
        }
    }

    /// <summary>
    /// Exit path. Activated and Deactivate are unhooked first so that disposal cannot start a
    /// reload or a minimize; the taskbar hook and native threads are stopped before the form is
    /// disposed.
    /// </summary>
    private void mApp_Close(object sender, EventArgs e)
    {
        // Remove event handlers
        Deactivate -= new EventHandler(MainForm_Deactivate);
        Activated -= new EventHandler(MainForm_Activated);

        // Stop taskbar hook
        MM.MMStartTaskbarHook(false);
        // Cleanup
        MM.MMCleanupThreads();
        // And we're outta here!
        Dispose(true);
    }

    /// <summary>
    /// Every close request is cancelled and the form is minimized instead.
    /// </summary>
    private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
        MM.ShowWindow(Handle, SW_MINIMIZE);
    }

    private void MainForm_Activated(object sender, EventArgs e)
    {
        if (inputPanel1 != null)
        {
            // The soft input panel is hidden whenever the form is activated.
            inputPanel1.Enabled = false;
        }

        // skipRefresh lets exactly one activation pass without a reload. Code that opens a dialog
        // sets it, so returning from that dialog does not rebuild the list. Any other activation
        // reloads everything.
        if (skipRefresh == false)
        {
            MainForm_Load(null, null);
            return;
        }
        skipRefresh = false;
    }

    /// <summary>
    /// Minimizes the form whenever it loses focus, unless a handler has just set userActive to open
    /// a dialog; that flag covers one deactivation only.
    /// </summary>
    private void MainForm_Deactivate(object sender, EventArgs e)
    {
        if (inputPanel1 != null)
        {
            inputPanel1.Enabled = false;
        }

        if (userActive == false)
        {
            MM.ShowWindow(Handle, SW_MINIMIZE);
            return;
        }
        userActive = false;
    }

    /// <summary>
    /// Render callback for a task row. When draw and layoutChanged are both false it frees the
    /// cached image. Otherwise it lays out the icon, title and detail text in itemPositions[0], [1]
    /// and [2] and the close button in itemButtons[0], then paints into returnImage. Exceptions are
    /// swallowed, and the finally block disposes every drawing object created here.
    /// </summary>
    private void DrawClient(
              int width, bool draw, bool layoutChanged, bool pressed, List<ItemButton> itemButtons, List<Rectangle> itemPositions, 
              ref Bitmap returnImage, object data, bool dataChanged, ref Rectangle activeRectangle, ref Control control)
    {
        Bitmap dummyBitmap = null;
        Graphics gfx = null;
        Font font = null, font2 = null;
        int pad = SquareGrid.DISPLAY_PADDING;
        TaskItem client = null;
        SolidBrush brush = null, brush2 = null;
        try
        {
            if (draw || layoutChanged)
            {
                //create a dummy bitmap object for the sake of accessing measurestring
                dummyBitmap = new Bitmap(1, 1);

                //get the graphics object from the image
                gfx = Graphics.FromImage(dummyBitmap);
                font = new Font("Tahoma", 10, FontStyle.Bold);
                font2 = new Font("Tahoma", 8, FontStyle.Regular);

                client = (TaskItem)data;
                bool isDetail = InfoDialog.ShowDetails();

                // Icons are 64 pixels for high-quality images and 32 otherwise, halved when
                // details are off. With a padding of 4, detail off and low quality, heightIcon is
                // 16 and the row is 16 + 24 = 40 pixels high.
                int heightIcon = SquareGrid._IsHighQualityImage ? 64 : 32;
                if (!isDetail)
                {
                    heightIcon /= 2;
                }

                int itemHeight = heightIcon + (isDetail ? pad * 4 : pad * 6);

                FileInfo fileInfo = new FileInfo(client.Process.GetModulePath());
                string title = string.IsNullOrEmpty(client.App.Title) ? fileInfo.Name : client.App.Title;
                string textTitle = string.Empty;
                if (isDetail)
                {
                    textTitle = string.Format("{0}: {1}", Language.Strings[3], client.App.MemoryUsage);
                }

                if (layoutChanged)
                {
                    //clear current layouts
                    itemPositions.Clear();
                    itemButtons.Clear();

                    //define the close button
                    ItemButton closeButton = null;
                    // A close button is created only for items that are not excluded, and the icon
                    // and glyph are drawn only when it exists.
                    if (!client.Excluded)
                    {
                        closeButton = new ItemButton();
                        // With a padding of 4, detail on, low quality and a width of 240:
                        // heightIcon is 32, the row is 48 high, the button is 22 square at x = 240
                        // - 12 - 22 = 206 and y = 13.
                        int closeSize = isDetail ? (int)(heightIcon * 0.7) : heightIcon;
                        closeButton.SetRectangle(new Rectangle(width - pad * 3 - closeSize, (itemHeight - closeSize) / 2, closeSize, closeSize));
                        itemButtons.Add(closeButton);
                    }

                    //define the rectangle of the icon
                    Rectangle iconRectangle = new Rectangle(pad + 2, (itemHeight - heightIcon) / 2, heightIcon, heightIcon);
                    itemPositions.Add(iconRectangle);

                    //define the size of the title text box
                    Size titleSize = gfx.MeasureString(title, font).ToSize();

                    //define the size of the fixed text box
                    Size detailSize = gfx.MeasureString(textTitle, font2).ToSize();

                    //define the rectangle location of the title text
                    Rectangle titleRectFull = new Rectangle(heightIcon + (pad * 3), (itemHeight - (titleSize.Height + detailSize.Height)) / 2, width - heightIcon - (closeButton != null ? closeButton.GetRectangle().Width : 0) - (pad * 9), titleSize.Height);
                    itemPositions.Add(titleRectFull);

                    //define the rectangle location of the fixed text
                    Rectangle detailRect = new Rectangle(titleRectFull.X, titleRectFull.Height + titleRectFull.Y, titleRectFull.Width, detailSize.Height);
                    itemPositions.Add(detailRect);

                    //get the size of the item
                    activeRectangle = new Rectangle(activeRectangle.X, activeRectangle.Y, width, itemHeight);
                }

                if (draw)
                {
                    //set the colours for the boxes and the text
                    brush = new SolidBrush(Color.Gray);
                    brush2 = new SolidBrush(Color.Black);

                    ItemButton button = itemButtons.Count > 0 ? itemButtons[0] : null;

                    // create the bitmap image (instead of a bitmap this time we assign the bitmap to the return image)
                    bool initImage = false;
                    // A new bitmap is needed whenever the row size may have changed or none exists
                    // yet.
                    if (layoutChanged || returnImage == null)
                    {
                        if (returnImage != null)
                        {
                            returnImage.Dispose();
                        }
                        returnImage = new Bitmap(activeRectangle.Width, activeRectangle.Height);
                        initImage = true;
                    }

                    // Repaints only when the data changed, the bitmap is new, or the button asks
                    // for a rebuild; otherwise the cached image is kept as it is.
                    if (dataChanged || initImage || (button != null && button.NeedRebuildBoundImage()))
                    {
                        // we need to update the graphics object to point to the image
                        gfx.Dispose();
                        gfx = Graphics.FromImage(returnImage);

                        // The background image is stretched to fill the whole row.
                        Bitmap _bgCell = pressed ? m_pressedImg : m_normalImg;
                        gfx.DrawImage(_bgCell, new Rectangle(0, 0, activeRectangle.Width, activeRectangle.Height), new Rectangle(0, 0, _bgCell.Width, _bgCell.Height), GraphicsUnit.Pixel);

                        gfx.DrawString(title, font, brush2, itemPositions[1]);
                        if (isDetail)
                        {
                            gfx.DrawString(textTitle, font2, brush, itemPositions[2]);
                        }

                        if (button != null)
                        {
                            // The icon handle is destroyed right after drawing, so each repaint
                            // fetches a fresh one.
                            System.IntPtr _hIcon = App.GetAppIcon(client.Process.GetModulePath(), isDetail);
                            Icon iconApp = Icon.FromHandle(_hIcon);
                            gfx.DrawIcon(iconApp, itemPositions[0].X, itemPositions[0].Y);
                            iconApp.Dispose();
                            MM.DestroyIcon(_hIcon);

                            Rectangle desCross = button.GetRectangle();
                            // calculate the area for the cross icon
                            if (button.IsPressed())
                            {
                                // A pressed close button is drawn inset by one padding on each
                                // side.
                                desCross = new Rectangle(desCross.X + pad, desCross.Y + pad, desCross.Width - pad * 2, desCross.Height - pad * 2);
                            }
                            ImageHelper.DrawTransparent(gfx, m_closeImg, desCross);
                        }
                    }
                }
            }
            else
            {
                if (returnImage != null)
                {
                    returnImage.Dispose();
                    returnImage = null;
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (dummyBitmap != null)
            {
                dummyBitmap.Dispose();
            }

            if (gfx != null)
            {
                gfx.Dispose();
            }

            if (font != null)
            {
                font.Dispose();
            }

            if (font2 != null)
            {
                font2.Dispose();
            }

            if (brush != null)
            {
                brush.Dispose();
            }

            if (brush2 != null)
            {
                brush2.Dispose();
            }
        }
    }

    /// <summary>
    /// Render callback for the header: the title and memory text are centred one above the other on
    /// the header background. It repaints only when a new bitmap is made, which happens on a layout
    /// change or when none exists; dataChanged alone does not trigger a repaint.
    /// </summary>
    private void DrawHeader(
              int width, bool draw, bool layoutChanged, bool pressed, List<ItemButton> itemButtons, List<Rectangle> itemPositions,
              ref Bitmap returnImage, object data, bool dataChanged, ref Rectangle activeRectangle, ref Control control)
    {
        Bitmap dummyBitmap = null;
        Graphics gfx = null;
        Font font = null;
        Font font2 = null;
        int pad = SquareGrid.DISPLAY_PADDING;
        MemoryInfo summary = null;
        SolidBrush brush = null;
        try
        {
            if (draw || layoutChanged)
            {
                //create a dummy bitmap object for the sake of accessing measurestring
                dummyBitmap = new Bitmap(1, 1);

                //get the graphics object from the image
                gfx = Graphics.FromImage(dummyBitmap);
                font = new Font("Tahoma", 10, FontStyle.Bold);
                font2 = new Font("Tahoma", 8, FontStyle.Regular);

                summary = (MemoryInfo)data;

                if (layoutChanged)
                {
                    //clear current layouts
                    itemPositions.Clear();

                    //define the size of the title text box
                    Size titleSize = gfx.MeasureString(summary.Title, font).ToSize();

                    //define the rectangle location of the title text
                    Rectangle titleRect = new Rectangle((width - titleSize.Width) / 2, pad, titleSize.Width, titleSize.Height);

                    itemPositions.Add(titleRect);

                    //define the size of the fixed text box
                    Size detailSizes = gfx.MeasureString(summary.MemoryText.ToString(), font2).ToSize();

                    //define the rectangle location of the fixed text
                    Rectangle detailRects = new Rectangle((width - detailSizes.Width) / 2, titleRect.Height + pad, detailSizes.Width, detailSizes.Height);

                    itemPositions.Add(detailRects);

                    // Header height is both text lines plus one padding above and one below.
                    activeRectangle = new Rectangle(activeRectangle.X, activeRectangle.Y, width, titleRect.Height + detailRects.Height + pad * 2);
                }

                if (draw)
                {
                    //set the colours for the boxes and the text
                    brush = new SolidBrush(Color.White);

                    // create the bitmap image (instead of a bitmap this time we assign the bitmap to the return image)
                    bool initImage = false;
                    if (layoutChanged || returnImage == null)
                    {
                        if (returnImage != null)
                        {
                            returnImage.Dispose();
                        }
                        returnImage = new Bitmap(activeRectangle.Width, activeRectangle.Height);
                        initImage = true;
                    }

                    if (initImage)
                    {
                        // we need to update the graphics object to point to the image
                        gfx.Dispose();
                        gfx = Graphics.FromImage(returnImage);

                        gfx.DrawImage(m_bgImg, new Rectangle(0, 0, activeRectangle.Width, activeRectangle.Height), new Rectangle(0, 0, m_bgImg.Width, m_bgImg.Height), GraphicsUnit.Pixel);

                        //draw the title text
                        gfx.DrawString(summary.Title, font, brush, itemPositions[0]);

                        //draw the fixed text box
                        gfx.DrawString(summary.MemoryText.ToString(), font2, brush, itemPositions[1]);
                    }
                }
            }
            else
            {
                if (returnImage != null)
                {
                    returnImage.Dispose();
                    returnImage = null;
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (dummyBitmap != null)
            {
                dummyBitmap.Dispose();
            }

            if (gfx != null)
            {
                gfx.Dispose();
            }

            if (font != null)
            {
                font.Dispose();
            }

            if (font2 != null)
            {
                font2.Dispose();
            }

            if (brush != null)
            {
                brush.Dispose();
            }
        }
    }

    /// <summary>
    /// Keeps the grid filling the form, acting only when the size differs from the last one seen.
    /// </summary>
    private void MainForm_Resize(object sender, EventArgs e)
    {
        // Update child window size
        Size ws = ((Form)sender).Size;
        if (!size.Equals(ws))
        {
            if (gridObj != null)
            {
                // Update container size
                gridObj.Size = this.Size;
                gridObj.Location = new Point(0, 0);
            }
            size = ws;
        }
    }

    /// <summary>
    /// Releases the designer components, the input panel, the grid and all four bitmaps before the
    /// base class disposes the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        if (disposing)
        {
            if (inputPanel1 != null)
            {
                inputPanel1.Dispose();
            }

            if (gridObj != null)
            {
                gridObj.Dispose();
            }

            if (processes != null)
            {
                processes.Clear();
            }

            if (this.m_closeImg != null)
            {
                m_closeImg.Dispose();
            }

            if (this.m_normalImg != null)
            {
                m_normalImg.Dispose();
            }

            if (this.m_pressedImg != null)
            {
                m_pressedImg.Dispose();
            }

            if (this.m_bgImg != null)
            {
                m_bgImg.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the menu bar: an Action menu holding show-all, close-all, reboot, settings and exit,
    /// and a separate Refresh item. All captions come from Language.Strings.
    /// </summary>
    private void InitializeComponent()
    {
        this.mainMenu1 = new System.Windows.Forms.MainMenu();
        this.mAction = new System.Windows.Forms.MenuItem();
        this.mShowAll = new System.Windows.Forms.MenuItem();
        this.mSeparator = new System.Windows.Forms.MenuItem();
        this.restartsDeviceMnu = new System.Windows.Forms.MenuItem();
        this.mSettings = new System.Windows.Forms.MenuItem();
        this.mExit = new System.Windows.Forms.MenuItem();
        this.mRefresh = new System.Windows.Forms.MenuItem();
        this.mCloseAll = new System.Windows.Forms.MenuItem();
        this.SuspendLayout();

        this.mainMenu1.MenuItems.Add(this.mAction);
        this.mainMenu1.MenuItems.Add(this.mRefresh);
        this.mAction.MenuItems.Add(this.mShowAll);
        this.mAction.MenuItems.Add(this.mCloseAll);
        this.mAction.MenuItems.Add(this.mSeparator);
        this.mAction.MenuItems.Add(this.restartsDeviceMnu);
        this.mAction.MenuItems.Add(this.mSettings);
        this.mAction.MenuItems.Add(new MenuItem() { Text = "-" });
        this.mAction.MenuItems.Add(this.mExit);

        this.mAction.Text = Language.Strings[6];
        this.mAction.Popup += new System.EventHandler(this.mAction_Popup);

        this.mShowAll.Text = Language.Strings[8];
        this.mShowAll.Click += new System.EventHandler(this.mShowAll_Click);

        this.mCloseAll.Text = Language.Strings[2];
        this.mCloseAll.Click += new System.EventHandler(this.mCloseAll_Click);

        this.mSeparator.Text = "-";
        this.restartsDeviceMnu.Text = Language.Strings[30];
        this.restartsDeviceMnu.Click += new System.EventHandler(this.restartsDeviceMnu_Click);

        this.mSettings.Text = Language.Strings[10];
        this.mSettings.Click += new System.EventHandler(this.mSettings_Click);
        this.mExit.Text = Language.Strings[7];
        this.mExit.Click += new System.EventHandler(this.mApp_Close);
        this.mRefresh.Text = Language.Strings[9];
        this.mRefresh.Click += new System.EventHandler(this.mRefresh_Click);

        this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        this.ClientSize = new System.Drawing.Size(240, 268);
        this.Menu = this.mainMenu1;
        this.Name = "MainForm";
        this.Text = "MMTaskManager";
        this.ResumeLayout(false);
    }

    /// <summary>
    /// Runs on the background thread started by MainForm_Load. Each row display is built off the UI
    /// thread, and the grid is changed only through Invoke, which waits until the UI thread has run
    /// the delegate.
    /// </summary>
    void AddRows(object rows)
    {
        // MinimizeOnStart clears firstOpen, so this minimize happens after the first load only.
        if (firstOpen && alwaysstart)
        {
            Invoke(new Action(MinimizeOnStart));
        }

        foreach (TaskItem client in (TaskItem[])rows)
        {
            ClientDisplay row = new ClientDisplay(client, client);
            row.SetDrawFunction(new ClientDisplay.RenderDisplay(DrawClient));
            // Checked on the UI thread: a row whose load was followed by another is not added.
            Invoke(new Action(delegate { if (processes.Contains(client)) gridObj.AddClient(row); }));
        }
    }

    /// <summary>
    /// Minimizes the form on the UI thread and marks the first open as done.
    /// </summary>
    private void MinimizeOnStart()
    {
        MM.ShowWindow(Handle, SW_MINIMIZE);
        firstOpen = false;
    }
}
