/*
 * Declares the native entry points and structure layouts that the program uses for several jobs.
 * These are listing processes and heaps, reading memory status, inspecting and controlling windows
 * and processes, reading file icons, handling shortcuts, rebooting, and driving the taskbar hook.
 * The caller owns every handle these calls return. A Toolhelp snapshot goes back through
 * CloseToolhelp32Snapshot, a process handle through CloseHandle, and an icon returned by
 * SHGetFileInfo through DestroyIcon. The Toolhelp walks follow the First-then-Next pattern on one
 * snapshot. Next is repeated until it reports failure.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

/// <summary>
/// Native calls of the device: the OS from coredll.dll, the Toolhelp snapshots from toolhelp.dll,
/// and the taskbar hook from the program's own MMHook.dll. Structures keep their Windows CE layout.
/// CharSet.Auto passes UTF-16 strings on the device and UTF-8 under Mono.
/// </summary>
class MM
{
    /// <summary>
    /// Before Process32First, dwSize must be set to the marshalled size of this struct, or the call
    /// fails. The field order must match the native layout exactly, including the two trailing
    /// fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct PROCESSENTRY32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public uint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// Marshalled as an inline buffer of 260 characters. Its byte size therefore follows the
        /// struct's CharSet.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
        public uint th32MemoryBase;
        public uint th32AccessKey;
    }

    /// <summary>
    /// Filled by Heap32ListFirst and Heap32ListNext. Its th32ProcessID and th32HeapID are the pair
    /// that Heap32First needs to walk one heap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HEAPLIST32
    {
        public uint dwSize;
        public uint th32ProcessID;
        public uint th32HeapID;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HEAPENTRY32
    {
        public uint dwSize;
        /// <summary>
        /// This is the only pointer-sized field, so it is IntPtr to keep the later offsets right.
        /// </summary>
        public IntPtr hHandle;
        public uint dwAddress;
        public uint dwBlockSize;
        public uint dwFlags;
        public uint dwLockCount;
        public uint dwResvd;
        public uint th32ProcessID;
        public uint th32HeapID;
    }

    /// <summary>
    /// MEMORYSTATUS of Windows CE: eight 32-bit fields, 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SMEMORYSTATUS
    {
        /// <summary>
        /// dwLength is set to the struct size before GlobalMemoryStatus fills in the rest.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public uint dwTotalPhys;
        public uint dwAvailPhys;
        public uint dwTotalPageFile;
        public uint dwAvailPageFile;
        public uint dwTotalVirtual;
        public uint dwAvailVirtual;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHFILEINFO
    {
        /// <summary>
        /// Holds a real icon handle only when SHGetFileInfo was asked for one. That handle must
        /// then be freed with DestroyIcon.
        /// </summary>
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// Returns the number of characters copied, or 0 on failure. nSize must not exceed the
    /// StringBuilder's capacity. A null module gives the calling process's own executable.
    /// </summary>
    [DllImport("coredll.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern int GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);

    /// <summary>
    /// Returns an invalid handle value, not zero, on failure. SetLastError lets
    /// Marshal.GetLastWin32Error read the cause.
    /// </summary>
    [DllImport("toolhelp.dll", SetLastError = true)]
    public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("toolhelp.dll")]
    public static extern bool CloseToolhelp32Snapshot(IntPtr hSnapshot);

    /// <summary>
    /// Nonzero means an entry was copied into lppe. Zero means the snapshot has no more entries or
    /// the call failed.
    /// </summary>
    [DllImport("toolhelp.dll", CharSet = CharSet.Auto)]
    public static extern int Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("toolhelp.dll", CharSet = CharSet.Auto)]
    public static extern int Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("toolhelp.dll")]
    public static extern bool Heap32ListFirst(IntPtr hSnapshot, ref HEAPLIST32 lphl);

    [DllImport("toolhelp.dll")]
    public static extern bool Heap32ListNext(IntPtr hSnapshot, ref HEAPLIST32 lphl);

    /// <summary>
    /// Starts the walk over the blocks of one heap. Both ids come from a HEAPLIST32 filled by the
    /// heap list walk.
    /// </summary>
    [DllImport("toolhelp.dll")]
    public static extern bool Heap32First(IntPtr hSnapshot, ref HEAPENTRY32 lphe, uint th32ProcessID, uint th32HeapID);

    [DllImport("toolhelp.dll")]
    public static extern bool Heap32Next(IntPtr hSnapshot, ref HEAPENTRY32 lphe);

    [DllImport("coredll.dll")]
    public static extern void GlobalMemoryStatus(ref SMEMORYSTATUS lpBuffer);

    [DllImport("coredll.dll")]
    public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

    [DllImport("coredll.dll")]
    public static extern bool IsWindow(IntPtr hWnd);

    [DllImport("coredll.dll")]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("coredll.dll")]
    public static extern IntPtr GetParent(IntPtr hWnd);

    /// <summary>
    /// lParam receives text into the StringBuilder, which must have enough capacity beforehand. If
    /// a window stops responding, the call returns after uTimeout milliseconds instead of blocking
    /// the caller.
    /// </summary>
    [DllImport("coredll.dll", CharSet = CharSet.Auto)]
    public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, uint wParam, StringBuilder lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

    /// <summary>
    /// Returns the window's thread id and passes its process id out through lpdwProcessId.
    /// </summary>
    [DllImport("coredll.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

    [DllImport("coredll.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("coredll.dll")]
    public static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("coredll.dll")]
    public static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Returns zero on failure. A handle it returns stays open until CloseHandle, including after
    /// TerminateProcess.
    /// </summary>
    [DllImport("coredll.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("coredll.dll", SetLastError = true)]
    public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

    [DllImport("coredll.dll", CharSet = CharSet.Auto)]
    public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("coredll.dll")]
    public static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("coredll.dll")]
    public static extern bool ExitWindowsEx(uint uFlags, uint dwReserved);

    [DllImport("coredll.dll", CharSet = CharSet.Auto)]
    public static extern bool SHCreateShortcut(StringBuilder szShortcut, StringBuilder szTarget);

    /// <summary>
    /// cbMax bounds how much is written into szTarget. It should match the StringBuilder's
    /// capacity.
    /// </summary>
    [DllImport("coredll.dll", CharSet = CharSet.Auto)]
    public static extern bool SHGetShortcutTarget(StringBuilder szShortcut, StringBuilder szTarget, int cbMax);

    [DllImport("MMHook.dll")]
    public static extern void MMInitialize(IntPtr hWnd);

    [DllImport("MMHook.dll")]
    public static extern void MMStartTaskbarHook(bool start);

    [DllImport("MMHook.dll")]
    public static extern void MMSetCloseOnX(bool closeOnX);

    /// <summary>
    /// Receives the same semicolon-terminated list that is stored in the registry value
    /// ExcludeList, as the tests check.
    /// </summary>
    [DllImport("MMHook.dll", CharSet = CharSet.Auto)]
    public static extern void MMSetExcludeList(string list);

    [DllImport("MMHook.dll", CharSet = CharSet.Auto)]
    public static extern void MMSetPositionFixList(string list);

    /// <summary>
    /// The exit paths call this, and the tests look for it after the program ends.
    /// </summary>
    [DllImport("MMHook.dll")]
    public static extern void MMCleanupThreads();
}
