/* device.c - a stand-in for the Windows CE device's native DLLs (coredll.dll,
 * toolhelp.dll) and for the program's taskbar-hook DLL (MMHook.dll), doing the
 * work on this Linux machine: processes, heaps and memory come from /proc (memory
 * that does not fit the device's 32-bit fields is divided by one factor, so that
 * its shares stay right), windows are the programs' top-level X windows (under a
 * window manager its client windows, minimized and activated through it; as on Windows, a
 * minimized window stays visible), icons
 * are libgdiplus bitmaps.
 * It never restarts the machine (ExitWindowsEx only says so), and there is no
 * Windows Mobile taskbar here: the MMHook calls are only kept and printed.
 * Mono maps coredll.dll, toolhelp.dll and MMHook.dll to this library (dllmap);
 * the contract is src/MM.cs. Strings are UTF-8, BOOL is int, handles that the
 * C# code turns into Int32 are small slot numbers (1..NSLOTS).
 * Build: gcc -shared -fPIC -O2 -Wall -o libdevice.so device.c -lX11 -lXRes -ldl */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <unistd.h>
#include <dlfcn.h>
#include <limits.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/extensions/XRes.h>

typedef uint32_t DWORD; typedef int BOOL;
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* The structures of MM.cs, sequential layout with natural alignment. */
typedef struct {
    DWORD dwSize, cntUsage, th32ProcessID, th32DefaultHeapID, th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase; DWORD dwFlags; char szExeFile[260]; DWORD th32MemoryBase, th32AccessKey;
} PROCESSENTRY32;
typedef struct { DWORD dwSize, th32ProcessID, th32HeapID, dwFlags; } HEAPLIST32;
typedef struct {                        /* hHandle is pointer-sized: 4 bytes of padding before it */
    DWORD dwSize; void *hHandle;
    DWORD dwAddress, dwBlockSize, dwFlags, dwLockCount, dwResvd, th32ProcessID, th32HeapID;
} HEAPENTRY32;
typedef struct {
    DWORD dwLength, dwMemoryLoad, dwTotalPhys, dwAvailPhys, dwTotalPageFile, dwAvailPageFile, dwTotalVirtual, dwAvailVirtual;
} SMEMORYSTATUS;
typedef struct { void *hIcon; int32_t iIcon; DWORD dwAttributes; char szDisplayName[260], szTypeName[80]; } SHFILEINFO;

/* ---- handle slots: snapshots and process handles ---- */
enum { FREE, SNAP, PROC };
typedef struct { unsigned long start, size; } Heap;
typedef struct {                        /* pid: of a process handle, or the heap list's owner */
    int kind, pid; PROCESSENTRY32 *procs; int nproc, iproc; Heap *heaps; int nheap, iheap;
} Slot;
#define NSLOTS 256
static Slot slots[NSLOTS + 1];
static pthread_mutex_t lk = PTHREAD_MUTEX_INITIALIZER;

static intptr_t slot_new(Slot *s) {
    intptr_t i, r = 0;
    pthread_mutex_lock(&lk);
    for (i = 1; i <= NSLOTS && !r; i++)
        if (slots[i].kind == FREE) { slots[i] = *s; r = i; }
    pthread_mutex_unlock(&lk);
    return r;
}
static Slot *slot(void *h, int kind) {
    intptr_t i = (intptr_t)h;
    return (i >= 1 && i <= NSLOTS && slots[i].kind == kind) ? &slots[i] : NULL;
}
static int read_file(const char *path, char *buf, size_t n) {
    FILE *f = fopen(path, "r"); size_t k;
    if (!f) return -1;
    k = fread(buf, 1, n - 1, f); fclose(f);
    buf[k] = 0;
    return (int)k;
}
static const char *base_name(const char *p) {
    const char *b = p;
    for (; *p; p++) if (*p == '/' || *p == '\\') b = p + 1;
    return b;
}
static void fill_proc(PROCESSENTRY32 *pe, int pid) {
    char path[64], buf[4096], link[PATH_MAX], comm[260] = "", *l, *r, *t;
    ssize_t n;
    memset(pe, 0, sizeof *pe);
    pe->dwSize = sizeof *pe; pe->th32ProcessID = pid;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (read_file(path, buf, sizeof buf) > 0 && (l = strchr(buf, '(')) && (r = strrchr(buf, ')')) && r > l) {
        char st; int ppid;
        snprintf(comm, sizeof comm, "%.*s", (int)(r - l - 1), l + 1);
        if (sscanf(r + 1, " %c %d", &st, &ppid) == 2) pe->th32ParentProcessID = ppid;
    }
    snprintf(path, sizeof path, "/proc/%d/status", pid);
    if (read_file(path, buf, sizeof buf) > 0 && (t = strstr(buf, "\nThreads:")))
        pe->cntThreads = strtoul(t + 9, NULL, 10);
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    n = readlink(path, link, sizeof link - 1);
    if (n > 0) { link[n] = 0; snprintf(pe->szExeFile, sizeof pe->szExeFile, "%.259s", base_name(link)); }
    else snprintf(pe->szExeFile, sizeof pe->szExeFile, "%s", comm);
}

/* ---- toolhelp.dll ---- */
void *CreateToolhelp32Snapshot(DWORD flags, DWORD pid) {
    Slot s = { .kind = SNAP };
    intptr_t h;
    if (flags & 1) {                        /* TH32CS_SNAPHEAPLIST */
        char path[64], line[512], perm[8]; unsigned long a, b; FILE *f;
        s.pid = pid ? (int)pid : getpid();
        snprintf(path, sizeof path, "/proc/%d/maps", s.pid);
        if (!(f = fopen(path, "r"))) return INVALID_HANDLE_VALUE;
        while (fgets(line, sizeof line, f))
            if (sscanf(line, "%lx-%lx %7s", &a, &b, perm) == 3 && !strcmp(perm, "rw-p")) {
                Heap *nh = realloc(s.heaps, (s.nheap + 1) * sizeof *nh);
                if (!nh) break;
                s.heaps = nh; s.heaps[s.nheap].start = a; s.heaps[s.nheap++].size = b - a;
            }
        fclose(f);
    }
    if (flags & 2) {                        /* TH32CS_SNAPPROCESS */
        DIR *d = opendir("/proc"); struct dirent *e;
        while (d && (e = readdir(d))) {
            char *end; long p = strtol(e->d_name, &end, 10); PROCESSENTRY32 *np;
            if (!isdigit((unsigned char)e->d_name[0]) || *end) continue;
            if (!(np = realloc(s.procs, (s.nproc + 1) * sizeof *np))) break;
            s.procs = np;
            fill_proc(&s.procs[s.nproc++], (int)p);
        }
        if (d) closedir(d);
    }
    if (!(h = slot_new(&s))) { free(s.procs); free(s.heaps); return INVALID_HANDLE_VALUE; }
    return (void *)h;
}
BOOL CloseToolhelp32Snapshot(void *h) {
    Slot *s = slot(h, SNAP);
    if (!s) return 0;
    pthread_mutex_lock(&lk);
    free(s->procs); free(s->heaps); memset(s, 0, sizeof *s);
    pthread_mutex_unlock(&lk);
    return 1;
}
static int proc_at(void *h, PROCESSENTRY32 *pe, int first) {
    Slot *s = slot(h, SNAP);
    if (!s || !pe || pe->dwSize < sizeof *pe) return 0;
    if (first) s->iproc = 0; else s->iproc++;
    if (s->iproc >= s->nproc) { s->iproc = s->nproc; return 0; }
    *pe = s->procs[s->iproc];
    return 1;
}
int Process32First(void *h, PROCESSENTRY32 *pe) { return proc_at(h, pe, 1); }
int Process32Next(void *h, PROCESSENTRY32 *pe) { return proc_at(h, pe, 0); }

static BOOL heaplist_at(void *h, HEAPLIST32 *hl, int first) {
    Slot *s = slot(h, SNAP);
    if (!s || !hl) return 0;
    if (first) s->iheap = 0; else s->iheap++;
    if (s->iheap >= s->nheap) { s->iheap = s->nheap; return 0; }
    hl->th32ProcessID = s->pid; hl->th32HeapID = s->iheap + 1; hl->dwFlags = 0;
    return 1;
}
BOOL Heap32ListFirst(void *h, HEAPLIST32 *hl) { return heaplist_at(h, hl, 1); }
BOOL Heap32ListNext(void *h, HEAPLIST32 *hl) { return heaplist_at(h, hl, 0); }

/* One block per heap: the whole mapping. */
BOOL Heap32First(void *h, HEAPENTRY32 *he, DWORD pid, DWORD heapId) {
    Slot *s = slot(h, SNAP); Heap *hp;
    (void)pid;
    if (!s || !he || heapId < 1 || heapId > (DWORD)s->nheap) return 0;
    hp = &s->heaps[heapId - 1];
    he->hHandle = (void *)hp->start; he->dwAddress = (DWORD)hp->start;
    he->dwBlockSize = hp->size > 0xFFFFFFFFUL ? 0xFFFFFFFFu : (DWORD)hp->size;
    he->dwFlags = 1;                        /* LF32_FIXED */
    he->dwLockCount = he->dwResvd = 0; he->th32ProcessID = s->pid; he->th32HeapID = heapId;
    return 1;
}
BOOL Heap32Next(void *h, HEAPENTRY32 *he) { (void)h; (void)he; return 0; }

/* ---- coredll.dll: processes, memory ---- */
int GetModuleFileName(void *hModule, char *buf, int n) {
    char path[64], link[PATH_MAX]; int pid = (int)(intptr_t)hModule; ssize_t k;
    if (!buf || n <= 0) return 0;
    buf[0] = 0;
    if (pid) snprintf(path, sizeof path, "/proc/%d/exe", pid);
    else snprintf(path, sizeof path, "/proc/self/exe");
    if ((k = readlink(path, link, sizeof link)) <= 0) return 0;
    if (k > n - 1) k = n - 1;
    memcpy(buf, link, k); buf[k] = 0;
    return (int)k;
}
static unsigned long long meminfo(const char *buf, const char *key) {
    const char *p = strstr(buf, key);
    return p ? strtoull(p + strlen(key), NULL, 10) * 1024ULL : 0;
}
void GlobalMemoryStatus(SMEMORYSTATUS *ms) {
    char buf[8192]; unsigned long long tot, av, st, sf, f; DWORD len;
    if (!ms) return;
    len = ms->dwLength; memset(ms, 0, sizeof *ms); ms->dwLength = len;
    if (read_file("/proc/meminfo", buf, sizeof buf) <= 0) return;
    tot = meminfo(buf, "MemTotal:"); av = meminfo(buf, "MemAvailable:");
    st = meminfo(buf, "SwapTotal:"); sf = meminfo(buf, "SwapFree:");
    ms->dwMemoryLoad = tot ? (DWORD)((tot - (av < tot ? av : tot)) * 100 / tot) : 0;
    /* The fields are 32-bit: past that, all are divided by one factor, so the shares stay right. */
    f = (tot > st ? tot : st) / 0x100000000ULL + 1;
    ms->dwTotalPhys = ms->dwTotalVirtual = (DWORD)(tot / f);
    ms->dwAvailPhys = ms->dwAvailVirtual = (DWORD)(av / f);
    ms->dwTotalPageFile = (DWORD)(st / f); ms->dwAvailPageFile = (DWORD)(sf / f);
}
void *OpenProcess(int access, BOOL inherit, int pid) {
    Slot s = { .kind = PROC, .pid = pid };
    (void)access; (void)inherit;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) return NULL;
    return (void *)slot_new(&s);
}
BOOL TerminateProcess(void *h, DWORD code) {
    Slot *s = slot(h, PROC); (void)code;
    return s && kill(s->pid, SIGKILL) == 0;
}
BOOL CloseHandle(void *h) {
    Slot *s = slot(h, PROC);
    if (!s) return 0;
    pthread_mutex_lock(&lk); memset(s, 0, sizeof *s); pthread_mutex_unlock(&lk);
    return 1;
}
BOOL ExitWindowsEx(DWORD flags, DWORD reserved) {
    (void)reserved;
    fprintf(stderr, "ExitWindowsEx(%u): a reboot was requested; this machine is not restarted\n", flags);
    return 1;
}

/* ---- coredll.dll: windows (the X server's top-level windows) ---- */
static Display *dpy;
static int dpy_tried, xerr; static XErrorHandler prev_handler;

static int on_xerr(Display *d, XErrorEvent *e) { (void)d; (void)e; xerr = 1; return 0; }

/* Lock, open the display once, and record-and-ignore X errors until xend(). */
static int xbegin(void) {
    pthread_mutex_lock(&lk);
    if (!dpy && !dpy_tried) { dpy_tried = 1; dpy = XOpenDisplay(NULL); }
    if (!dpy) { pthread_mutex_unlock(&lk); return 0; }
    xerr = 0; prev_handler = XSetErrorHandler(on_xerr);
    return 1;
}

/* Sync, put the previous handler back, unlock; returns 1 if no X error happened. */
static int xend(void) {
    int ok;
    XSync(dpy, False); XSetErrorHandler(prev_handler); ok = !xerr;
    pthread_mutex_unlock(&lk); return ok;
}

/* Under a window manager (one owns the WM_S<screen> selection), the programs' top-level windows
 * are its client windows, which carry WM_STATE under its frames; without one, the root's children. */
static int wm_running(void) {
    char name[16];
    snprintf(name, sizeof name, "WM_S%d", DefaultScreen(dpy));
    return XGetSelectionOwner(dpy, XInternAtom(dpy, name, False)) != None;
}
/* The WM_STATE of w (NormalState, IconicState, WithdrawnState), or -1 if it carries none. */
static long wm_state(Window w) {
    Atom type = None; int fmt; unsigned long nit, after; unsigned char *data = NULL; long st = -1;
    XGetWindowProperty(dpy, w, XInternAtom(dpy, "WM_STATE", False), 0, 2, False, AnyPropertyType,
                       &type, &fmt, &nit, &after, &data);
    if (type != None) st = data && fmt == 32 && nit > 0 ? (long)*(unsigned long *)data : WithdrawnState;
    if (data) XFree(data);
    return st;
}
static int has_wm_state(Window w) { return wm_state(w) >= 0; }

/* w if it carries WM_STATE, else the first window below it that does, or 0. */
static Window client_of(Window w) {
    Window r, p, *k = NULL, c = 0; unsigned n = 0, i;
    if (has_wm_state(w)) return w;
    if (XQueryTree(dpy, w, &r, &p, &k, &n))
        for (i = 0; i < n && !c; i++) c = client_of(k[i]);
    if (k) XFree(k);
    return c;
}

/* The programs' top-level windows, bottom to top (free with XFree), as the root's children hold them. */
static Window *toplevels(unsigned *count) {
    Window r, p, *k = NULL, c; unsigned n = 0, i, m = 0; int wm = wm_running();
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &r, &p, &k, &n)) n = 0;
    for (i = 0; i < n; i++)
        if ((c = wm ? client_of(k[i]) : k[i])) k[m++] = c;
    *count = m;
    return k;
}

/* The top-level window that holds w (under a window manager the nearest that carries WM_STATE,
 * else the child of the root), or 0 if w is gone or is the root. */
static Window toplevel(Window w) {
    Window root = DefaultRootWindow(dpy), r, p, *kids; unsigned n; int wm = wm_running();
    while (w && w != root) {
        if (wm && has_wm_state(w)) return w;
        if (!XQueryTree(dpy, w, &r, &p, &kids, &n)) return 0;
        if (kids) XFree(kids);
        if (p == root) return w; else w = p;
    }
    return 0;
}
static long wm_pid(Window w) {
    Atom type; int fmt; unsigned long nit, after; unsigned char *data = NULL; long pid = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                           &type, &fmt, &nit, &after, &data) == Success && data && fmt == 32 && nit == 1)
        pid = (long)*(unsigned long *)data;
    if (data) XFree(data);
    return pid;
}

/* The process of the X client that made w (X-Resource extension), or 0. */
static long client_pid(Window w) {
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK }; XResClientIdValue *ids = NULL;
    long n = 0, i, p = 0;
    if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success)
        for (i = 0; i < n && p <= 0; i++) p = XResGetClientPid(&ids[i]);
    if (ids) XResClientIdsDestroy(n, ids);
    return p > 0 ? p : 0;
}

/* _NET_WM_PID of w, else of the top-level that holds it, else the process of its X client:
 * neither Mono's WinForms nor Xt programs set _NET_WM_PID. */
static long window_pid(Window w) {
    Window t; long p = wm_pid(w);
    if (!p && (t = toplevel(w)) && t != w) p = wm_pid(t);
    if (!p) p = client_pid(w);
    return p;
}

/* The UTF-8 title of w (malloc'd; "" if none), or NULL if w is gone. _NET_WM_NAME comes
 * first: Mono's WinForms stores UTF-8 bytes in WM_NAME but labels them Latin-1 STRING. */
static char *title(Window w) {
    XTextProperty tp; XWindowAttributes a; char **list = NULL, *s = NULL; int cnt = 0;
    Atom type; int fmt; unsigned long nit, after; unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 65536, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &type, &fmt, &nit, &after,
                           &data) == Success && data && fmt == 8)
        s = strndup((char *)data, nit);
    if (data) XFree(data);
    if (!s && XGetWMName(dpy, w, &tp)) {
        if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &cnt) >= Success && list && cnt > 0)
            s = strdup(list[0]);
        if (list) XFreeStringList(list);
        if (tp.value) XFree(tp.value);
    }
    if (!s && XGetWindowAttributes(dpy, w, &a)) s = strdup("");
    return s;
}
void *GetWindow(void *hwnd, unsigned cmd) {
    Window t, res = 0, *k = NULL; unsigned n = 0, i;
    if (!xbegin()) return NULL;
    if ((t = toplevel((Window)(uintptr_t)hwnd)) && (k = toplevels(&n)) && n) {
        if (cmd == 0) res = k[n - 1];                       /* GW_HWNDFIRST: topmost */
        else if (cmd == 1) res = k[0];                      /* GW_HWNDLAST: bottom */
        else for (i = 0; i < n; i++)
            if (k[i] == t) {
                if (cmd == 2 && i > 0) res = k[i - 1];      /* GW_HWNDNEXT: below */
                if (cmd == 3 && i + 1 < n) res = k[i + 1];  /* GW_HWNDPREV: above */
                break;
            }
    }
    if (k) XFree(k);
    xend(); return (void *)(uintptr_t)res;
}
BOOL IsWindow(void *hwnd) {
    XWindowAttributes a; int ok;
    if (!hwnd || !xbegin()) return 0;
    ok = XGetWindowAttributes(dpy, (Window)(uintptr_t)hwnd, &a) != 0;
    return xend() && ok;
}
/* As on Windows, a minimized window stays visible: w is visible when it is viewable or, under a
 * window manager, when it and the windows up to its top-level are mapped and that is iconic. */
static int visible(Window w) {
    XWindowAttributes a; Window t, r, p, *k; unsigned n; int vis;
    if (!XGetWindowAttributes(dpy, w, &a)) return 0;
    if (a.map_state == IsViewable) return 1;
    if (!wm_running() || !(t = toplevel(w)) || wm_state(t) != IconicState) return 0;
    for (vis = 1; vis && w != t; w = p) {
        k = NULL;
        vis = XGetWindowAttributes(dpy, w, &a) && a.map_state != IsUnmapped && XQueryTree(dpy, w, &r, &p, &k, &n);
        if (k) XFree(k);
    }
    return vis;
}
BOOL IsWindowVisible(void *hwnd) {
    int vis;
    if (!hwnd || !xbegin()) return 0;
    vis = visible((Window)(uintptr_t)hwnd);
    return xend() && vis;
}
void *GetParent(void *hwnd) {
    Window w = (Window)(uintptr_t)hwnd, r, p = 0, *k = NULL; unsigned n;
    if (!hwnd || !xbegin()) return NULL;
    if (toplevel(w) == w || !XQueryTree(dpy, w, &r, &p, &k, &n)) p = 0;
    if (k) XFree(k);
    xend(); return (void *)(uintptr_t)p;
}
intptr_t SendMessageTimeout(void *hwnd, unsigned msg, unsigned wParam, char *lParam,
                            unsigned flags, unsigned timeout, intptr_t *result) {
    char *t; size_t len;
    (void)flags; (void)timeout;
    if (result) *result = 0;
    if ((msg != 13 && msg != 14) || !hwnd || !xbegin()) return 0;
    t = title((Window)(uintptr_t)hwnd);
    xend();
    if (!t) return 0;
    len = strlen(t);
    if (msg == 13) {                        /* WM_GETTEXT */
        if (!lParam || wParam == 0) len = 0;
        else {
            if (len > wParam - 1) {         /* cut at a character boundary */
                len = wParam - 1;
                while (len > 0 && ((unsigned char)t[len] & 0xC0) == 0x80) len--;
            }
            memcpy(lParam, t, len); lParam[len] = 0;
        }
    }
    free(t);
    if (result) *result = (intptr_t)len;    /* WM_GETTEXTLENGTH: the byte length */
    return 1;
}
DWORD GetWindowThreadProcessId(void *hwnd, int *pid) {
    long p = 0;
    if (hwnd && xbegin()) { p = window_pid((Window)(uintptr_t)hwnd); xend(); }
    if (pid) *pid = (int)p;
    return (DWORD)p;
}
/* Under a window manager, minimizing iconifies through it (WM_CHANGE_STATE) and showing asks it
 * to activate the window (_NET_ACTIVE_WINDOW, as a pager would); without one, unmap and map. */
BOOL ShowWindow(void *hwnd, int cmd) {
    XWindowAttributes a; Window t; int was = 0, wm;
    if (!hwnd || !xbegin()) return 0;
    if ((t = toplevel((Window)(uintptr_t)hwnd)) && XGetWindowAttributes(dpy, t, &a)) {
        was = visible(t); wm = wm_running();
        if (cmd == 1 || cmd == 5 || cmd == 9) {                      /* SHOWNORMAL, SHOW, RESTORE */
            XMapRaised(dpy, t);
            if (wm) {
                XEvent e = { .xclient = { .type = ClientMessage, .window = t, .format = 32,
                    .message_type = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False), .data.l = { 2, CurrentTime } } };
                XSendEvent(dpy, DefaultRootWindow(dpy), False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
            }
        }
        else if (cmd == 6 && wm) XIconifyWindow(dpy, t, DefaultScreen(dpy));  /* MINIMIZE */
        else if (cmd == 6 || cmd == 0) XUnmapWindow(dpy, t);         /* MINIMIZE, HIDE */
        XFlush(dpy);
    }
    xend(); return was;
}

/* As on Windows, only a window of the calling process may be destroyed. */
BOOL DestroyWindow(void *hwnd) {
    Window w = (Window)(uintptr_t)hwnd; int mine;
    if (!hwnd || !xbegin()) return 0;
    if ((mine = window_pid(w) == (long)getpid())) XDestroyWindow(dpy, w);
    return xend() && mine;
}

/* ---- coredll.dll: shell ---- */
static void *gdip(const char *name) {
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
    if (!lib) lib = dlopen("libgdiplus.so", RTLD_LAZY);
    return lib ? dlsym(lib, name) : NULL;
}

/* The icon is a blank GpBitmap*, which is what Mono's System.Drawing takes as an HICON. */
intptr_t SHGetFileInfo(const char *path, DWORD attrs, SHFILEINFO *fi, unsigned cb, unsigned flags) {
    (void)attrs; (void)cb;
    if (!path || !fi) return 0;
    memset(fi, 0, sizeof *fi);
    if (flags & 0x100) {                    /* SHGFI_ICON */
        int (*create)(int, int, int, int, unsigned char *, void **) =
            (int (*)(int, int, int, int, unsigned char *, void **))gdip("GdipCreateBitmapFromScan0");
        int sz = (flags & 1) ? 16 : 32; void *bmp = NULL;   /* SHGFI_SMALLICON: 16x16 */
        if (!create || create(sz, sz, sz * 4, 0x26200A, NULL, &bmp) != 0 || !bmp) return 0;
        fi->hIcon = bmp;
    }
    snprintf(fi->szDisplayName, sizeof fi->szDisplayName, "%s", base_name(path));
    return 1;
}
BOOL DestroyIcon(void *h) {
    int (*dispose)(void *) = (int (*)(void *))gdip("GdipDisposeImage");
    return h && dispose && dispose(h) == 0;
}

/* Windows CE shortcuts hold "<length>#<target>"; the device's \Windows is /Windows here. */
static void unix_path(const char *in, char *out, size_t n) {
    char *p; snprintf(out, n, "%s", in);
    for (p = out; *p; p++) if (*p == '\\') *p = '/';
}
BOOL SHCreateShortcut(const char *shortcut, const char *target) {
    char path[PATH_MAX]; FILE *f; int ok;
    if (!shortcut || !target) return 0;
    unix_path(shortcut, path, sizeof path);
    if (!(f = fopen(path, "w"))) return 0;
    ok = fprintf(f, "%zu#%s", strlen(target), target) >= 0;
    return (fclose(f) == 0) && ok;
}
BOOL SHGetShortcutTarget(const char *shortcut, char *buf, int cbMax) {
    char path[PATH_MAX], data[PATH_MAX + 32], *q; size_t len;
    if (!shortcut || !buf || cbMax <= 0) return 0;
    unix_path(shortcut, path, sizeof path);
    if (read_file(path, data, sizeof data) <= 0) return 0;
    for (q = data; isdigit((unsigned char)*q); q++) ;
    if (q == data || *q != '#') return 0;
    len = strcspn(++q, "\r\n");
    if (len > (size_t)cbMax - 1) len = cbMax - 1;
    memcpy(buf, q, len); buf[len] = 0;
    return 1;
}

/* ---- MMHook.dll: no taskbar here; keep what is given and say so ---- */
static void *mm_hwnd; static int mm_hook, mm_close_on_x; static char *mm_exclude, *mm_position_fix;

static void keep(char **dst, const char *s, const char *name) {
    free(*dst); *dst = s ? strdup(s) : NULL;
    fprintf(stderr, s ? "MMHook: %s(\"%s\")\n" : "MMHook: %s(%s)\n", name, s ? s : "NULL");
}
void MMInitialize(void *hwnd) { mm_hwnd = hwnd; fprintf(stderr, "MMHook: MMInitialize(0x%lx)\n", (unsigned long)(uintptr_t)hwnd); }
void MMStartTaskbarHook(int start) { mm_hook = start; fprintf(stderr, "MMHook: MMStartTaskbarHook(%d)\n", start); }
void MMSetCloseOnX(int on) { mm_close_on_x = on; fprintf(stderr, "MMHook: MMSetCloseOnX(%d)\n", on); }
void MMSetExcludeList(const char *list) { keep(&mm_exclude, list, "MMSetExcludeList"); }
void MMSetPositionFixList(const char *list) { keep(&mm_position_fix, list, "MMSetPositionFixList"); }

void MMCleanupThreads(void) {
    fprintf(stderr, "MMHook: MMCleanupThreads()\n");
    free(mm_exclude); free(mm_position_fix); mm_exclude = mm_position_fix = NULL;
}
