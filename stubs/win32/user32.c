/*
 * libuser32.so: a stand-in for the Windows desktop API over Xlib.
 *
 * WindowPin declares the real Win32 functions ([DllImport("user32.dll")], dwmapi, shcore,
 * wintrust, ole32). Mono loads "user32.dll" as libuser32.so; the other DLL names are links to
 * this file.
 * It works on the X display's real windows: a top-level window is a child of the root, its title
 * is _NET_WM_NAME/WM_NAME, its class WM_CLASS, its pid comes from the X-Resource extension.
 *
 * Hotkeys are key grabs on the root; a press posts WM_HOTKEY into the Mono form that registered
 * it (a "_SWF_PostMessageAtom" ClientMessage). A watcher thread notices window changes, the
 * foreground and right-button presses, and queues them; WinEvent and low-level mouse hook
 * callbacks run only on the thread that installed them, from inside its next call to
 * GetForegroundWindow, GetCursorPos or GetAsyncKeyState (points where Windows code would be
 * pumping messages anyway).
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/XI2.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t HWND;
typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef void (*WINEVENTPROC)(intptr_t, uint32_t, HWND, int32_t, int32_t, uint32_t, uint32_t);
typedef intptr_t (*HOOKPROC)(int, intptr_t, intptr_t);
typedef int (*WNDENUMPROC)(HWND, intptr_t);
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;

#define EXPORT __attribute__((visibility("default")))
#define S_OK 0
#define E_INVALIDARG ((int)0x80070057)
#define E_HANDLE ((int)0x80070006)

enum {
    EV_FOREGROUND = 0x3, EV_MOVESIZEEND = 0xB, EV_MINSTART = 0x16, EV_MINEND = 0x17,
    EV_DESTROY = 0x8001, EV_SHOW = 0x8002, EV_HIDE = 0x8003, EV_LOCATION = 0x800B, EV_NAME = 0x800C,
};
#define WINEVENT_SKIPOWNPROCESS 2
#define WS_EX_TOPMOST 0x8
#define WS_EX_TOOLWINDOW 0x80

static pthread_mutex_t L = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Window root;
static unsigned long err_from;
static int xerr, have_xres, own_pid, watching;
static XErrorHandler chained;
static Atom A_NAME, A_UTF8, A_ACTIVE, A_WMSTATE, A_TYPE, A_STATE, A_ABOVE, A_HIDDEN, A_POST,
    A_DESKTOP, A_CURDESK, A_WMCHECK, A_TYPE_DESKTOP;
static Atom tool_types[10];

/* ---------- connection ---------- */

static int on_xerror(Display *d, XErrorEvent *e)
{
    static __thread int inside;   /* copies of this file loaded under other names chain to each other */
    if (d == dpy) { if (e->serial >= err_from) xerr = e->error_code; return 0; }
    if (inside || !chained) return 0;
    inside = 1;
    chained(d, e);   /* Mono's own connection keeps its handler */
    inside = 0;
    return 0;
}

__attribute__((constructor)) static void init_threads(void) { XInitThreads(); }

static int init_locked(void)
{
    /* Mono sets its own handler when it starts; ours goes back on top and passes others on. */
    XErrorHandler prev = XSetErrorHandler(on_xerror);
    if (prev != on_xerror) chained = prev;
    if (dpy) return 1;
    if (!(dpy = XOpenDisplay(NULL))) return 0;
    root = DefaultRootWindow(dpy);
    own_pid = getpid();
    int eb, erb;
    have_xres = XResQueryExtension(dpy, &eb, &erb);
    A_NAME = XInternAtom(dpy, "_NET_WM_NAME", False);
    A_UTF8 = XInternAtom(dpy, "UTF8_STRING", False);
    A_ACTIVE = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
    A_WMSTATE = XInternAtom(dpy, "WM_STATE", False);
    A_TYPE = XInternAtom(dpy, "_NET_WM_WINDOW_TYPE", False);
    A_TYPE_DESKTOP = XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_DESKTOP", False);
    A_STATE = XInternAtom(dpy, "_NET_WM_STATE", False);
    A_ABOVE = XInternAtom(dpy, "_NET_WM_STATE_ABOVE", False);
    A_HIDDEN = XInternAtom(dpy, "_NET_WM_STATE_HIDDEN", False);
    A_DESKTOP = XInternAtom(dpy, "_NET_WM_DESKTOP", False);
    A_CURDESK = XInternAtom(dpy, "_NET_CURRENT_DESKTOP", False);
    A_WMCHECK = XInternAtom(dpy, "_NET_SUPPORTING_WM_CHECK", False);
    A_POST = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    const char *tools[10] = { "UTILITY", "TOOLBAR", "DOCK", "MENU", "DROPDOWN_MENU", "POPUP_MENU",
                              "TOOLTIP", "NOTIFICATION", "SPLASH", "DND" };
    for (int i = 0; i < 10; i++) {
        char n[64];
        strcpy(n, "_NET_WM_WINDOW_TYPE_");
        strcat(n, tools[i]);
        tool_types[i] = XInternAtom(dpy, n, False);
    }
    Bool ok;
    XkbSetDetectableAutoRepeat(dpy, True, &ok);
    return 1;
}

/* Errors of requests sent before this point (unchecked ones arrive late) are not ours. */
static void xreset(void) { xerr = 0; err_from = NextRequest(dpy); }

#define ENTER(fail) do { pthread_mutex_lock(&L); if (!init_locked()) { pthread_mutex_unlock(&L); return fail; } } while (0)
#define LEAVE() pthread_mutex_unlock(&L)

static uint32_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

/* ---------- window helpers (lock held) ---------- */

static int alive(Window w)
{
    XWindowAttributes a;
    if (!w) return 0;
    xreset();
    return XGetWindowAttributes(dpy, w, &a) && !xerr;
}

static Window parent_of(Window w)
{
    Window r, p = 0, *ch = NULL;
    unsigned n;
    xreset();
    if (!XQueryTree(dpy, w, &r, &p, &ch, &n) || xerr) return 0;
    if (ch) XFree(ch);
    return p;
}

/* The root's child that holds w (a form's Handle lies below Mono's top-level window). */
static Window toplevel(Window w)
{
    for (int i = 0; w && w != root && i < 64; i++) {
        Window p = parent_of(w);
        if (!p) return 0;
        if (p == root) return w;
        w = p;
    }
    return 0;
}

static unsigned char *prop(Window w, Atom a, Atom type, unsigned long *n, Atom *got)
{
    Atom t; int f; unsigned long after; unsigned char *d = NULL;
    *n = 0;
    xreset();
    if (XGetWindowProperty(dpy, w, a, 0, 65536, False, type, &t, &f, n, &after, &d) != Success || xerr || !d) {
        if (d) XFree(d);
        *n = 0;
        return NULL;
    }
    if (got) *got = t;
    if (t == None) { XFree(d); *n = 0; return NULL; }
    return d;
}

static long prop_long(Window w, Atom a, Atom type, long dflt)
{
    unsigned long n;
    unsigned char *d = prop(w, a, type, &n, NULL);
    long v = d && n ? ((long *)d)[0] : dflt;
    if (d) XFree(d);
    return v;
}

static int has_wm_state(Window w)
{
    unsigned long n;
    unsigned char *d = prop(w, A_WMSTATE, A_WMSTATE, &n, NULL);
    if (d) XFree(d);
    return d != NULL;
}

/* Under a reparenting window manager the top-level is a frame; the application's window is the
   descendant with WM_STATE. Without one (Xvfb) it is the top-level itself. */
static Window client_of(Window top)
{
    if (!top || has_wm_state(top)) return top;
    Window r, p, *ch = NULL, found = 0;
    unsigned n;
    xreset();
    if (!XQueryTree(dpy, top, &r, &p, &ch, &n) || xerr) return top;
    for (unsigned i = 0; i < n && !found; i++)
        if (has_wm_state(ch[i])) found = ch[i];
    for (unsigned i = 0; i < n && !found; i++) {
        Window r2, p2, *ch2 = NULL;
        unsigned n2;
        if (XQueryTree(dpy, ch[i], &r2, &p2, &ch2, &n2) && !xerr)
            for (unsigned j = 0; j < n2 && !found; j++)
                if (has_wm_state(ch2[j])) found = ch2[j];
        if (ch2) XFree(ch2);
    }
    if (ch) XFree(ch);
    return found ? found : top;
}

static Window app_window(HWND h) { Window t = toplevel((Window)h); return t ? client_of(t) : (Window)h; }

static int rect_of(Window top, RECT *r)
{
    XWindowAttributes a;
    xreset();
    if (!top || !XGetWindowAttributes(dpy, top, &a) || xerr) return 0;
    int x = a.x, y = a.y;
    Window child;
    if (parent_of(top) != root) XTranslateCoordinates(dpy, top, root, -a.border_width, -a.border_width, &x, &y, &child);
    r->left = x; r->top = y;
    r->right = x + a.width + 2 * a.border_width;
    r->bottom = y + a.height + 2 * a.border_width;
    return 1;
}

static int pid_of(Window w)
{
    if (!have_xres || !w) return 0;
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    long n = 0;
    XResClientIdValue *v = NULL;
    int pid = 0;
    xreset();
    if (XResQueryClientIds(dpy, 1, &spec, &n, &v) == Success && !xerr) {
        for (long i = 0; i < n && pid <= 0; i++)
            if (v[i].spec.mask & XRES_CLIENT_ID_PID_MASK) pid = XResGetClientPid(&v[i]);
        XResClientIdsDestroy(n, v);
    }
    return pid > 0 ? pid : 0;
}

static char *title_of(Window w)
{
    unsigned long n;
    Atom t = None;
    unsigned char *d = prop(w, A_NAME, A_UTF8, &n, NULL);
    if (d) { char *s = strndup((char *)d, n); XFree(d); return s; }
    if (!(d = prop(w, XA_WM_NAME, AnyPropertyType, &n, &t))) return strdup("");
    /* STRING (Latin-1), COMPOUND_TEXT or UTF8_STRING: Xlib converts any text property to UTF-8 */
    XTextProperty tp = { d, t, 8, n };
    char **list = NULL, *s = NULL;
    int count = 0;
    if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &count) >= Success && count > 0) s = strdup(list[0]);
    if (list) XFreeStringList(list);
    XFree(d);
    return s ? s : strdup("");
}

static int utf16(const char *s, WCHAR *out, int cap)   /* out may be NULL: just count */
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out && n + 2 > cap) break;
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out && n + 1 > cap) break;
            if (out) out[n] = c;
            n++;
        }
    }
    return n;
}

static int copy_out(const char *s, WCHAR *buf, int max)
{
    if (!buf || max <= 0) return 0;
    int n = utf16(s, buf, max - 1);
    buf[n] = 0;
    return n;
}

static int atom_in(Window w, Atom a, Atom type, const Atom *set, int count)
{
    unsigned long n;
    unsigned char *d = prop(w, a, type, &n, NULL);
    int hit = 0;
    for (unsigned long i = 0; d && i < n && !hit; i++)
        for (int j = 0; j < count; j++)
            if (((Atom *)d)[i] == set[j]) hit = 1;
    if (d) XFree(d);
    return hit;
}

/* ---------- windows ---------- */

static Window topmost[64];
static int ntopmost;

EXPORT BOOL IsWindow(HWND h)
{
    ENTER(0);
    int ok = alive((Window)h);
    LEAVE();
    return ok;
}

EXPORT BOOL IsWindowVisible(HWND h)
{
    XWindowAttributes a;
    ENTER(0);
    xreset();
    int ok = h && XGetWindowAttributes(dpy, (Window)h, &a) && !xerr && a.map_state == IsViewable;
    LEAVE();
    return ok;
}

EXPORT BOOL IsIconic(HWND h)
{
    ENTER(0);
    Window c = app_window(h);
    int ic = prop_long(c, A_WMSTATE, A_WMSTATE, 0) == IconicState || atom_in(c, A_STATE, XA_ATOM, &A_HIDDEN, 1);
    LEAVE();
    return ic;
}

EXPORT HWND GetAncestor(HWND h, unsigned flags)
{
    ENTER(0);
    Window r = 0;
    if (alive((Window)h)) r = flags == 1 ? parent_of((Window)h) : toplevel((Window)h);
    LEAVE();
    return (HWND)r;
}

/* GW_HWNDFIRST 0, LAST 1, NEXT 2 (below), PREV 3 (above) among the window's siblings. */
EXPORT HWND GetWindow(HWND h, unsigned cmd)
{
    ENTER(0);
    Window r, p, *ch = NULL, out = 0;
    unsigned n;
    Window par = cmd <= 3 ? parent_of((Window)h) : 0;
    xreset();
    if (par && XQueryTree(dpy, par, &r, &p, &ch, &n) && !xerr && n) {
        for (unsigned i = 0; i < n; i++) {
            if (ch[i] != (Window)h) continue;
            if (cmd == 2 && i > 0) out = ch[i - 1];
            if (cmd == 3 && i + 1 < n) out = ch[i + 1];
        }
        if (cmd == 0) out = ch[n - 1];
        if (cmd == 1) out = ch[0];
    }
    if (ch) XFree(ch);
    LEAVE();
    return (HWND)out;
}

EXPORT HWND GetShellWindow(void)
{
    ENTER(0);
    Window r, p, *ch = NULL, out = 0;
    unsigned n;
    if (XQueryTree(dpy, root, &r, &p, &ch, &n))
        for (unsigned i = 0; i < n && !out; i++)
            if (atom_in(client_of(ch[i]), A_TYPE, XA_ATOM, &A_TYPE_DESKTOP, 1)) out = ch[i];
    if (ch) XFree(ch);
    LEAVE();
    return (HWND)out;
}

/* Top to bottom, like Windows' z-order. */
EXPORT BOOL EnumWindows(WNDENUMPROC proc, intptr_t lp)
{
    ENTER(0);
    Window r, p, *ch = NULL;
    unsigned n = 0;
    if (!XQueryTree(dpy, root, &r, &p, &ch, &n)) n = 0;
    Window *list = malloc(sizeof(Window) * (n + 1));
    for (unsigned i = 0; i < n; i++) list[i] = ch[n - 1 - i];
    if (ch) XFree(ch);
    LEAVE();
    for (unsigned i = 0; i < n; i++)
        if (!proc((HWND)list[i], lp)) break;
    free(list);
    return 1;
}

EXPORT uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    ENTER(0);
    int p = 0;
    if (alive((Window)h)) {
        Window c = app_window(h);
        p = pid_of(c);
        if (!p && c != (Window)h) p = pid_of((Window)h);
    }
    LEAVE();
    if (pid) *pid = p;
    return p;   /* no thread ids here: the process id stands in */
}

EXPORT int GetWindowLongW(HWND h, int index)
{
    if (index != -20) return 0;   /* only GWL_EXSTYLE */
    ENTER(0);
    int ex = 0;
    Window t = toplevel((Window)h);
    XWindowAttributes a;
    xreset();
    if (t && XGetWindowAttributes(dpy, t, &a) && !xerr) {
        Window c = client_of(t);
        if (a.override_redirect || atom_in(c, A_TYPE, XA_ATOM, tool_types, 10)) ex |= WS_EX_TOOLWINDOW;
        if (atom_in(c, A_STATE, XA_ATOM, &A_ABOVE, 1)) ex |= WS_EX_TOPMOST;
        for (int i = 0; i < ntopmost; i++) if (topmost[i] == t) ex |= WS_EX_TOPMOST;
    }
    LEAVE();
    return ex;
}

EXPORT BOOL GetWindowRect(HWND h, RECT *r)
{
    ENTER(0);
    int ok = rect_of(toplevel((Window)h), r);
    LEAVE();
    return ok;
}

static void set_topmost(Window t, int on)
{
    for (int i = 0; i < ntopmost; i++)
        if (topmost[i] == t) topmost[i] = topmost[--ntopmost];
    if (on && ntopmost < 64) topmost[ntopmost++] = t;
}

EXPORT BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned flags)
{
    ENTER(0);
    Window t = toplevel((Window)h);
    XWindowAttributes a;
    xreset();
    if (!t || !XGetWindowAttributes(dpy, t, &a) || xerr) { LEAVE(); return 0; }
    Window c = client_of(t);
    XWindowChanges ch = { 0 };
    unsigned mask = 0;
    if (!(flags & 0x2)) { ch.x = x; ch.y = y; mask |= CWX | CWY; }                 /* SWP_NOMOVE */
    if (!(flags & 0x1)) {                                                           /* SWP_NOSIZE */
        ch.width = cx - 2 * a.border_width > 0 ? cx - 2 * a.border_width : 1;
        ch.height = cy - 2 * a.border_width > 0 ? cy - 2 * a.border_width : 1;
        mask |= CWWidth | CWHeight;
    }
    if (!(flags & 0x4)) {                                                           /* SWP_NOZORDER */
        if (after == 0 || after == -1) { ch.stack_mode = Above; mask |= CWStackMode; }   /* TOP, TOPMOST */
        else if (after == 1) { ch.stack_mode = Below; mask |= CWStackMode; }             /* BOTTOM */
        else if (after != -2) {
            Window s = toplevel((Window)after);
            if (s && s != t) { ch.sibling = c == t ? s : client_of(s); ch.stack_mode = Below; mask |= CWSibling | CWStackMode; }
        }
        if (after == -1 || after == -2) set_topmost(t, after == -1);
    }
    if (mask) {
        if (c == t) XConfigureWindow(dpy, t, mask, &ch);
        else XReconfigureWMWindow(dpy, c, DefaultScreen(dpy), mask, &ch);
    }
    XSync(dpy, False);
    int ok = !xerr;
    LEAVE();
    return ok;
}

static Window foreground_locked(void)
{
    Window w = (Window)prop_long(root, A_ACTIVE, XA_WINDOW, 0);
    if (!w) {
        int rev;
        XGetInputFocus(dpy, &w, &rev);
        if (w == PointerRoot) {   /* no window manager: keys go to the window under the pointer */
            Window r, child = 0; int rx, ry, wx, wy; unsigned m;
            XQueryPointer(dpy, root, &r, &child, &rx, &ry, &wx, &wy, &m);
            w = child;
        }
    }
    return w == None || w == root ? 0 : toplevel(w);
}

static void drain(void);

EXPORT HWND GetForegroundWindow(void)
{
    drain();
    ENTER(0);
    Window w = foreground_locked();
    LEAVE();
    return (HWND)w;
}

EXPORT BOOL SetForegroundWindow(HWND h)
{
    ENTER(0);
    Window t = toplevel((Window)h);
    int ok = 0;
    if (t) {
        Window c = client_of(t);
        xreset();
        if (prop_long(root, A_WMCHECK, XA_WINDOW, 0)) {
            XEvent e = { 0 };
            e.xclient.type = ClientMessage;
            e.xclient.window = c;
            e.xclient.message_type = A_ACTIVE;
            e.xclient.format = 32;
            e.xclient.data.l[0] = 1;
            e.xclient.data.l[1] = CurrentTime;
            XSendEvent(dpy, root, False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
        } else {
            XRaiseWindow(dpy, t);
            XSetInputFocus(dpy, c, RevertToPointerRoot, CurrentTime);
        }
        XSync(dpy, False);
        ok = !xerr;
    }
    LEAVE();
    return ok;
}

EXPORT HWND WindowFromPoint(POINT pt)
{
    ENTER(0);
    Window w = root, child = 0;
    int x, y;
    for (int i = 0; i < 64; i++) {
        xreset();
        if (!XTranslateCoordinates(dpy, root, w, pt.x, pt.y, &x, &y, &child) || xerr || !child) break;
        w = child;
    }
    LEAVE();
    return w == root ? 0 : (HWND)w;
}

EXPORT HWND MonitorFromPoint(POINT pt, unsigned flags)
{
    ENTER(0);
    int scr = DefaultScreen(dpy);
    int in = pt.x >= 0 && pt.y >= 0 && pt.x < DisplayWidth(dpy, scr) && pt.y < DisplayHeight(dpy, scr);
    LEAVE();
    return in || flags ? 1 + scr : 0;   /* one monitor per X screen */
}

EXPORT int GetWindowTextLengthW(HWND h)
{
    ENTER(0);
    char *s = alive((Window)h) ? title_of(app_window(h)) : strdup("");
    LEAVE();
    int n = utf16(s, NULL, 0);
    free(s);
    return n;
}

EXPORT int GetWindowTextW(HWND h, WCHAR *buf, int max)
{
    ENTER(0);
    char *s = alive((Window)h) ? title_of(app_window(h)) : strdup("");
    LEAVE();
    int n = copy_out(s, buf, max);
    free(s);
    return n;
}

EXPORT int GetClassNameW(HWND h, WCHAR *buf, int max)
{
    ENTER(0);
    XClassHint ch = { 0 };
    char *s = NULL;
    xreset();
    if (alive((Window)h) && XGetClassHint(dpy, app_window(h), &ch) && !xerr && ch.res_class) s = strdup(ch.res_class);
    if (ch.res_name) XFree(ch.res_name);
    if (ch.res_class) XFree(ch.res_class);
    LEAVE();
    int n = s ? copy_out(s, buf, max) : 0;
    free(s);
    return n;
}

/* ---------- dwmapi, shcore, wintrust ---------- */

/* DWMWA_EXTENDED_FRAME_BOUNDS (9): the top-level rect. DWMWA_CLOAKED (14): on another virtual
   desktop than the current one (_NET_WM_DESKTOP), as Windows cloaks such windows. */
EXPORT int DwmGetWindowAttribute(HWND h, unsigned attr, void *pv, unsigned cb)
{
    if (!pv || (attr == 9 && cb < sizeof(RECT)) || (attr == 14 && cb < 4) || (attr != 9 && attr != 14)) return E_INVALIDARG;
    ENTER(E_HANDLE);
    int hr = E_HANDLE;
    if (alive((Window)h)) {
        if (attr == 9) hr = rect_of(toplevel((Window)h), pv) ? S_OK : E_HANDLE;
        else {
            long d = prop_long(app_window(h), A_DESKTOP, XA_CARDINAL, -1), cur = prop_long(root, A_CURDESK, XA_CARDINAL, -1);
            *(int *)pv = d >= 0 && cur >= 0 && d != 0xFFFFFFFFL && d != cur ? 2 /* DWM_CLOAKED_SHELL */ : 0;
            hr = S_OK;
        }
    }
    LEAVE();
    return hr;
}

EXPORT int GetDpiForMonitor(HWND mon, int type, uint32_t *x, uint32_t *y)
{
    if (!x || !y) return E_INVALIDARG;
    *x = *y = 96;
    return S_OK;
}

/* No code signing here: every file is unsigned, so a signature check stays in force. */
EXPORT int WinVerifyTrust(HWND h, void *action, void *data) { return (int)0x800B0100; /* TRUST_E_NOSIGNATURE */ }

/* No COM classes are registered here, so UI Automation and the virtual desktop manager are
   absent and the program's own fallbacks run. */
EXPORT int CoCreateInstance(void *clsid, void *outer, unsigned ctx, void *iid, void **ppv)
{
    if (ppv) *ppv = NULL;
    return (int)0x80040154;   /* REGDB_E_CLASSNOTREG */
}

/* ---------- keys ---------- */

static const struct { unsigned vk; KeySym ks; } vkmap[] = {
    { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x13, XK_Pause }, { 0x14, XK_Caps_Lock },
    { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x23, XK_End },
    { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down },
    { 0x2C, XK_Print }, { 0x2D, XK_Insert }, { 0x2E, XK_Delete }, { 0x5B, XK_Super_L }, { 0x5C, XK_Super_R },
    { 0x5D, XK_Menu }, { 0x6A, XK_KP_Multiply }, { 0x6B, XK_KP_Add }, { 0x6D, XK_KP_Subtract },
    { 0x6E, XK_KP_Decimal }, { 0x6F, XK_KP_Divide }, { 0x90, XK_Num_Lock }, { 0x91, XK_Scroll_Lock },
    { 0x10, XK_Shift_L }, { 0x11, XK_Control_L }, { 0x12, XK_Alt_L },
    { 0xA0, XK_Shift_L }, { 0xA1, XK_Shift_R }, { 0xA2, XK_Control_L }, { 0xA3, XK_Control_R },
    { 0xA4, XK_Alt_L }, { 0xA5, XK_Alt_R }, { 0xBA, XK_semicolon }, { 0xBB, XK_equal }, { 0xBC, XK_comma },
    { 0xBD, XK_minus }, { 0xBE, XK_period }, { 0xBF, XK_slash }, { 0xC0, XK_grave },
    { 0xDB, XK_bracketleft }, { 0xDC, XK_backslash }, { 0xDD, XK_bracketright }, { 0xDE, XK_apostrophe },
};

static KeySym vk2ks(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (unsigned i = 0; i < sizeof vkmap / sizeof *vkmap; i++) if (vkmap[i].vk == vk) return vkmap[i].ks;
    return NoSymbol;
}

static unsigned ks2vk(KeySym ks)
{
    if (ks >= XK_a && ks <= XK_z) return 'A' + (ks - XK_a);
    if (ks >= XK_A && ks <= XK_Z) return 'A' + (ks - XK_A);
    if (ks >= XK_0 && ks <= XK_9) return '0' + (ks - XK_0);
    if (ks >= XK_KP_0 && ks <= XK_KP_9) return 0x60 + (ks - XK_KP_0);
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + (ks - XK_F1);
    for (unsigned i = 0; i < sizeof vkmap / sizeof *vkmap; i++) if (vkmap[i].ks == ks) return vkmap[i].vk;
    return 0;
}

static unsigned ks2ucs(KeySym ks)
{
    if ((ks >= 0x20 && ks <= 0x7E) || (ks >= 0xA0 && ks <= 0xFF)) return (unsigned)ks;
    if ((ks & 0xFF000000) == 0x01000000) return ks & 0xFFFFFF;
    return 0;
}

static int keydown(const char keys[32], KeySym ks)
{
    KeyCode kc = XKeysymToKeycode(dpy, ks);
    return kc && (keys[kc / 8] & (1 << (kc % 8)));
}

static __thread const char *cb_keys;   /* key state at the click, while a mouse hook runs */
static __thread unsigned cb_buttons;

EXPORT short GetAsyncKeyState(int vk)
{
    drain();
    ENTER(0);
    char keys[32];
    unsigned buttons;
    if (cb_keys) { memcpy(keys, cb_keys, 32); buttons = cb_buttons; }
    else {
        Window r, c; int rx, ry, wx, wy;
        XQueryKeymap(dpy, keys);
        XQueryPointer(dpy, root, &r, &c, &rx, &ry, &wx, &wy, &buttons);
    }
    int down;
    switch (vk) {
    case 1: down = buttons & Button1Mask; break;
    case 2: down = buttons & Button3Mask; break;
    case 4: down = buttons & Button2Mask; break;
    case 0x10: down = keydown(keys, XK_Shift_L) || keydown(keys, XK_Shift_R); break;
    case 0x11: down = keydown(keys, XK_Control_L) || keydown(keys, XK_Control_R); break;
    case 0x12: down = keydown(keys, XK_Alt_L) || keydown(keys, XK_Alt_R) || keydown(keys, XK_Meta_L); break;
    default: { KeySym ks = vk2ks(vk); down = ks && keydown(keys, ks); }
    }
    LEAVE();
    return down ? (short)0x8000 : 0;
}

EXPORT BOOL GetCursorPos(POINT *pt)
{
    drain();
    ENTER(0);
    Window r, c; int wx, wy; unsigned m;
    int ok = pt && XQueryPointer(dpy, root, &r, &c, &pt->x, &pt->y, &wx, &wy, &m);
    LEAVE();
    return ok;
}

/* As a US layout on Windows: Ctrl+Alt is AltGr, Alt alone does not change the character, Ctrl
   gives control characters for letters and a few keys only. */
EXPORT int ToUnicode(unsigned vk, unsigned scan, const uint8_t *state, WCHAR *buf, int cap, unsigned flags)
{
    if (!state || !buf || cap < 1) return 0;
    ENTER(0);
    KeySym ks = vk2ks(vk);
    KeyCode kc = ks ? XKeysymToKeycode(dpy, ks) : 0;
    int shift = (state[0x10] | state[0xA0] | state[0xA1]) & 0x80;
    int ctrl = (state[0x11] | state[0xA2] | state[0xA3]) & 0x80;
    int alt = (state[0x12] | state[0xA4] | state[0xA5]) & 0x80;
    unsigned cp = 0;
    if (kc && ctrl && alt) cp = ks2ucs(XkbKeycodeToKeysym(dpy, kc, 0, shift ? 3 : 2));
    else if (kc) {
        XKeyEvent e = { 0 };
        e.type = KeyPress; e.display = dpy; e.root = e.window = root; e.keycode = kc;
        e.state = (shift ? ShiftMask : 0) | (state[0x14] & 1 ? LockMask : 0);
        char b[8];
        KeySym out;
        int n = XLookupString(&e, b, sizeof b, &out, NULL);
        cp = n == 1 ? (unsigned char)b[0] : ks2ucs(out);
        if (ctrl) {
            unsigned u = cp >= 'a' && cp <= 'z' ? cp - 32 : cp;
            cp = (u >= 'A' && u <= ']') || u == '^' || u == '_' ? u & 0x1F
               : u == ' ' || u == 0x1B ? u : u == '\r' ? '\n' : u == 0x08 ? 0x7F : 0;
        }
    }
    LEAVE();
    if (!cp || cp > 0xFFFF) return 0;
    buf[0] = cp;
    if (cap > 1) buf[1] = 0;
    return 1;
}

/* MAPVK_VK_TO_VSC 0, VSC_TO_VK 1, VK_TO_CHAR 2, VSC_TO_VK_EX 3. Evdev keycodes are the PC scan
   codes plus 8. */
EXPORT unsigned MapVirtualKeyW(unsigned code, unsigned type)
{
    ENTER(0);
    unsigned r = 0;
    if (type == 0) { KeyCode kc = XKeysymToKeycode(dpy, vk2ks(code)); r = kc > 8 ? kc - 8u : 0; }
    else if (type == 1 || type == 3) r = code < 248 ? ks2vk(XkbKeycodeToKeysym(dpy, code + 8, 0, 0)) : 0;
    else if (type == 2) {
        KeySym ks = vk2ks(code);
        r = ks >= XK_a && ks <= XK_z ? 'A' + (ks - XK_a) : ks2ucs(ks);
    }
    LEAVE();
    return r;
}

/* ---------- hooks and hotkeys (lists guarded by L) ---------- */

typedef struct { intptr_t id; int mouse; unsigned min, max, pid, flags; void *proc; pthread_t owner; } Hook;
typedef struct { intptr_t hook; void *proc; pthread_t owner; int mouse; unsigned type; HWND hwnd; uint32_t time; int x, y; char keys[32]; unsigned buttons; } Pending;
typedef struct { HWND hwnd; int id; KeyCode kc; unsigned mods, vk, winmods, norepeat, down; } Hotkey;

static Hook hooks[64];
static int nhooks;
static intptr_t next_hook = 0x1000;
static Pending *queue;
static int nqueue;
#define QUEUE_MAX 4096
static Hotkey hotkeys[64];
static int nhotkeys;

static void enqueue(Hook *h, unsigned type, HWND hwnd, int x, int y, const char *keys, unsigned buttons)
{
    if (!queue) queue = malloc(sizeof(Pending) * QUEUE_MAX);
    int mine = 0;
    for (int i = 0; i < nqueue; i++) {
        if (queue[i].hook != h->id) continue;
        /* a move sends many; one pending is enough */
        if (type == EV_LOCATION && queue[i].type == type && queue[i].hwnd == hwnd) return;
        mine++;
    }
    /* a hook whose thread stops calling in must not crowd out the others */
    if (nqueue >= QUEUE_MAX || mine >= QUEUE_MAX / 8) return;
    Pending *p = &queue[nqueue++];
    memset(p, 0, sizeof *p);
    p->hook = h->id; p->proc = h->proc; p->owner = h->owner; p->mouse = h->mouse;
    p->type = type; p->hwnd = hwnd; p->time = now_ms(); p->x = x; p->y = y; p->buttons = buttons;
    if (keys) memcpy(p->keys, keys, 32);
}

static int hook_alive(intptr_t id)
{
    for (int i = 0; i < nhooks; i++) if (hooks[i].id == id) return 1;
    return 0;
}

static __thread int draining;

/* Runs this thread's queued hook callbacks (never another thread's). */
static void drain(void)
{
    if (draining || !nqueue) return;   /* a racy peek is fine: the next call looks again */
    pthread_t me = pthread_self();
    pthread_mutex_lock(&L);
    Pending *mine = malloc(sizeof(Pending) * (nqueue + 1));
    int n = 0, k = 0;
    for (int i = 0; i < nqueue; i++) {
        if (pthread_equal(queue[i].owner, me)) mine[n++] = queue[i];
        else queue[k++] = queue[i];
    }
    nqueue = k;
    pthread_mutex_unlock(&L);
    draining = 1;
    for (int i = 0; i < n; i++) {
        Pending *p = &mine[i];
        pthread_mutex_lock(&L);
        int live = hook_alive(p->hook);
        pthread_mutex_unlock(&L);
        if (!live) continue;
        if (p->mouse) {
            MSLLHOOKSTRUCT s = { { p->x, p->y }, 0, 0, p->time, 0 };
            cb_keys = p->keys; cb_buttons = p->buttons;
            ((HOOKPROC)p->proc)(0 /* HC_ACTION */, p->type, (intptr_t)&s);
            cb_keys = NULL;
        } else
            ((WINEVENTPROC)p->proc)(p->hook, p->type, p->hwnd, 0 /* OBJID_WINDOW */, 0 /* CHILDID_SELF */, 0, p->time);
    }
    draining = 0;
    free(mine);
}

/* ---------- the watcher thread ---------- */

typedef struct { Window w; int pid, mapped, iconic, moving; RECT r; uint32_t moved; } Known;
static Known *known;
static int nknown, capknown;
static Window last_fg;
static int xi_opcode;

static Known *find_known(Window w)
{
    for (int i = 0; i < nknown; i++) if (known[i].w == w) return &known[i];
    return NULL;
}

static Known *add_known(Window w)
{
    Known *k = find_known(w);
    if (k) return k;
    if (nknown == capknown) known = realloc(known, sizeof(Known) * (capknown = capknown ? capknown * 2 : 64));
    k = &known[nknown++];
    memset(k, 0, sizeof *k);
    k->w = w;
    XWindowAttributes a;
    xreset();
    XSelectInput(dpy, w, PropertyChangeMask);
    Window c = client_of(w);
    if (c != w) XSelectInput(dpy, c, PropertyChangeMask);
    k->pid = pid_of(c);
    if (XGetWindowAttributes(dpy, w, &a) && !xerr) k->mapped = a.map_state != IsUnmapped;
    rect_of(w, &k->r);
    k->iconic = prop_long(c, A_WMSTATE, A_WMSTATE, 0) == IconicState;
    return k;
}

static void emit(unsigned type, Window w)
{
    Known *k = find_known(w);
    int pid = k ? k->pid : 0;
    for (int i = 0; i < nhooks; i++) {
        Hook *h = &hooks[i];
        if (h->mouse || type < h->min || type > h->max) continue;
        if ((h->flags & WINEVENT_SKIPOWNPROCESS) && pid == own_pid) continue;
        if (h->pid && (int)h->pid != pid) continue;
        enqueue(h, type, (HWND)w, 0, 0, NULL, 0);
    }
}

static void mouse_event(unsigned msg)
{
    Window r, c; int x, y, wx, wy; unsigned m;
    char keys[32];
    XQueryPointer(dpy, root, &r, &c, &x, &y, &wx, &wy, &m);
    XQueryKeymap(dpy, keys);
    for (int i = 0; i < nhooks; i++)
        if (hooks[i].mouse) enqueue(&hooks[i], msg, 0, x, y, keys, m);
}

static void post_hotkey(Hotkey *k)
{
    Window t = toplevel((Window)k->hwnd);
    if (!t) return;
    XEvent e = { 0 };
    e.xclient.type = ClientMessage;
    e.xclient.window = t;
    e.xclient.message_type = A_POST;
    e.xclient.format = 32;
    e.xclient.data.l[0] = k->hwnd;
    e.xclient.data.l[1] = 0x0312;   /* WM_HOTKEY */
    e.xclient.data.l[2] = k->id;
    e.xclient.data.l[3] = (long)((k->vk << 16) | (k->winmods & 0xF));
    XSendEvent(dpy, t, False, NoEventMask, &e);
    XFlush(dpy);
}

static void handle(XEvent *ev)
{
    Known *k;
    switch (ev->type) {
    case CreateNotify:
        if (ev->xcreatewindow.parent == root) add_known(ev->xcreatewindow.window);
        break;
    case DestroyNotify:
        if (ev->xdestroywindow.event != root) break;
        emit(EV_DESTROY, ev->xdestroywindow.window);
        if ((k = find_known(ev->xdestroywindow.window))) *k = known[--nknown];
        break;
    case MapNotify:
        if (ev->xmap.event != root) break;
        k = add_known(ev->xmap.window);
        k->mapped = 1;
        rect_of(k->w, &k->r);
        emit(EV_SHOW, k->w);
        break;
    case UnmapNotify:
        if (ev->xunmap.event != root) break;
        if ((k = find_known(ev->xunmap.window))) k->mapped = 0;
        emit(EV_HIDE, ev->xunmap.window);
        break;
    case ReparentNotify:
        if (ev->xreparent.parent == root) add_known(ev->xreparent.window);
        else if ((k = find_known(ev->xreparent.window))) *k = known[--nknown];
        break;
    case ConfigureNotify: {
        XConfigureEvent *c = &ev->xconfigure;
        if (c->event != root || !(k = find_known(c->window))) break;
        RECT r = { c->x, c->y, c->x + c->width + 2 * c->border_width, c->y + c->height + 2 * c->border_width };
        if (!memcmp(&r, &k->r, sizeof r)) break;   /* restacked only */
        k->r = r; k->moving = 1; k->moved = now_ms();
        emit(EV_LOCATION, k->w);
        break;
    }
    case PropertyNotify: {
        Atom a = ev->xproperty.atom;
        if (ev->xproperty.window == root) break;
        Window t = toplevel(ev->xproperty.window);
        if (!t || !(k = find_known(t))) break;
        if (a == XA_WM_NAME || a == A_NAME) emit(EV_NAME, t);
        else if (a == A_WMSTATE) {
            int ic = prop_long(ev->xproperty.window, A_WMSTATE, A_WMSTATE, 0) == IconicState;
            if (ic != k->iconic) emit(ic ? EV_MINSTART : EV_MINEND, t);
            k->iconic = ic;
        }
        break;
    }
    case KeyPress:
    case KeyRelease:
        for (int i = 0; i < nhotkeys; i++) {
            Hotkey *h = &hotkeys[i];
            if (h->kc != ev->xkey.keycode) continue;
            if (ev->type == KeyRelease) { h->down = 0; continue; }
            if ((ev->xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)) != h->mods) continue;
            if (h->down && h->norepeat) continue;
            h->down = 1;
            post_hotkey(h);
        }
        break;
    case GenericEvent:
        if (ev->xcookie.extension == xi_opcode && XGetEventData(dpy, &ev->xcookie)) {
            /* XIRawEvent: type, serial, send_event, display, extension, evtype, time, deviceid, sourceid, detail */
            struct { int type; unsigned long serial; Bool send; Display *d; int ext, evtype; Time time; int dev, src, detail; } *r = ev->xcookie.data;
            if (r->detail == 3) mouse_event(r->evtype == XI_RawButtonPress ? 0x0204 : 0x0205);
            XFreeEventData(dpy, &ev->xcookie);
        }
        break;
    }
}

/* XInput2 raw button events see every click without taking it from anyone. libXi is opened at
   run time so no -dev package is needed; without it the pointer buttons are polled. */
static void xi2_init(void)
{
    void *xi = dlopen("libXi.so.6", RTLD_NOW);
    int ev, err, major = 2, minor = 2;   /* 2.1+: raw events also while a client holds a grab */
    if (!xi || !XQueryExtension(dpy, "XInputExtension", &xi_opcode, &ev, &err)) { xi_opcode = 0; return; }
    Status (*query)(Display *, int *, int *) = (Status (*)(Display *, int *, int *))dlsym(xi, "XIQueryVersion");
    struct { int deviceid, mask_len; unsigned char *mask; } m;
    int (*select_)(Display *, Window, void *, int) = (int (*)(Display *, Window, void *, int))dlsym(xi, "XISelectEvents");
    unsigned char bits[XIMaskLen(XI_RawButtonRelease)] = { 0 };
    if (!query || !select_ || query(dpy, &major, &minor) != Success) { xi_opcode = 0; return; }
    XISetMask(bits, XI_RawButtonPress);
    XISetMask(bits, XI_RawButtonRelease);
    m.deviceid = XIAllMasterDevices; m.mask_len = sizeof bits; m.mask = bits;
    select_(dpy, root, &m, 1);
}

static void *watch(void *arg)
{
    pthread_mutex_lock(&L);
    int fd = ConnectionNumber(dpy);
    XSelectInput(dpy, root, SubstructureNotifyMask | PropertyChangeMask);
    Window r, p, *ch = NULL;
    unsigned n;
    if (XQueryTree(dpy, root, &r, &p, &ch, &n))
        for (unsigned i = 0; i < n; i++) add_known(ch[i]);
    if (ch) XFree(ch);
    xi2_init();
    last_fg = foreground_locked();
    unsigned prev_buttons = 0;
    uint32_t last_fg_poll = 0;
    XSync(dpy, False);
    pthread_mutex_unlock(&L);
    for (;;) {
        pthread_mutex_lock(&L);
        init_locked();
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            handle(&ev);
        }
        uint32_t t = now_ms();
        int want_fg = 0, want_mouse = 0;
        for (int i = 0; i < nhooks; i++) {
            if (hooks[i].mouse) want_mouse = 1;
            else if (hooks[i].min <= EV_FOREGROUND && hooks[i].max >= EV_FOREGROUND) want_fg = 1;
        }
        if (want_fg && t - last_fg_poll >= 50) {
            last_fg_poll = t;
            Window fg = foreground_locked();
            if (fg != last_fg && (last_fg = fg)) { add_known(fg); emit(EV_FOREGROUND, fg); }
        }
        if (want_mouse && !xi_opcode) {
            Window rr, c; int x, y, wx, wy; unsigned m = 0;
            XQueryPointer(dpy, root, &rr, &c, &x, &y, &wx, &wy, &m);
            if ((m ^ prev_buttons) & Button3Mask) mouse_event(m & Button3Mask ? 0x0204 : 0x0205);
            prev_buttons = m;
        }
        for (int i = 0; i < nknown; i++)   /* a move has ended when nothing moved for 250 ms */
            if (known[i].moving && t - known[i].moved >= 250) { known[i].moving = 0; emit(EV_MOVESIZEEND, known[i].w); }
        pthread_mutex_unlock(&L);
        struct pollfd pf = { fd, POLLIN, 0 };
        poll(&pf, 1, 20);
    }
    return NULL;
}

static void start_watcher_locked(void)
{
    if (watching) return;
    pthread_t t;
    if (pthread_create(&t, NULL, watch, NULL) == 0) { pthread_detach(t); watching = 1; }
}

static intptr_t add_hook(int mouse, unsigned min, unsigned max, void *proc, unsigned pid, unsigned flags)
{
    if (!proc) return 0;
    ENTER(0);
    intptr_t id = 0;
    if (nhooks < 64) {
        id = next_hook++;
        hooks[nhooks++] = (Hook){ id, mouse, min, max, pid, flags, proc, pthread_self() };
        start_watcher_locked();
    }
    LEAVE();
    return id;
}

static BOOL remove_hook(intptr_t id, int mouse)
{
    ENTER(0);
    int found = 0;
    for (int i = 0; i < nhooks; i++)
        if (hooks[i].id == id && hooks[i].mouse == mouse) { hooks[i] = hooks[--nhooks]; found = 1; break; }
    int k = 0;
    for (int i = 0; found && i < nqueue; i++)
        if (queue[i].hook != id) queue[k++] = queue[i];
    if (found) nqueue = k;
    LEAVE();
    return found;
}

EXPORT intptr_t SetWinEventHook(unsigned min, unsigned max, intptr_t hmod, WINEVENTPROC proc, unsigned pid, unsigned thread, unsigned flags)
{
    return add_hook(0, min, max, (void *)proc, pid, flags);
}

EXPORT BOOL UnhookWinEvent(intptr_t hook) { return remove_hook(hook, 0); }

EXPORT intptr_t SetWindowsHookExW(int id, HOOKPROC proc, intptr_t hmod, unsigned thread)
{
    return id == 14 /* WH_MOUSE_LL */ ? add_hook(1, 0, 0, (void *)proc, 0, 0) : 0;
}

EXPORT BOOL UnhookWindowsHookEx(intptr_t hook) { return remove_hook(hook, 1); }

/* The click has already reached its window; there is no next hook to run. */
EXPORT intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t wp, intptr_t lp) { return 0; }

static unsigned numlock_mask(void)
{
    XModifierKeymap *m = XGetModifierMapping(dpy);
    KeyCode nl = XKeysymToKeycode(dpy, XK_Num_Lock);
    unsigned mask = 0;
    for (int i = 0; m && nl && i < 8 * m->max_keypermod; i++)
        if (m->modifiermap[i] == nl) mask = 1u << (i / m->max_keypermod);
    if (m) XFreeModifiermap(m);
    return mask;
}

static void grab(KeyCode kc, unsigned mods, int on)
{
    unsigned nl = numlock_mask(), extra[4] = { 0, LockMask, nl, nl | LockMask };
    for (int i = 0; i < 4; i++) {
        if (i >= 2 && !nl) break;
        if (on) XGrabKey(dpy, kc, mods | extra[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, kc, mods | extra[i], root);
    }
}

/* As on Windows, a destroyed window's hotkeys go with it. */
static void drop_dead_hotkeys(void)
{
    for (int i = 0; i < nhotkeys; i++)
        if (!alive((Window)hotkeys[i].hwnd)) { grab(hotkeys[i].kc, hotkeys[i].mods, 0); hotkeys[i--] = hotkeys[--nhotkeys]; }
}

/* Fails when this process has the combination already or another client holds the key. */
EXPORT BOOL RegisterHotKey(HWND h, int id, unsigned mods, unsigned vk)
{
    ENTER(0);
    drop_dead_hotkeys();
    KeySym ks = vk2ks(vk);
    KeyCode kc = ks ? XKeysymToKeycode(dpy, ks) : 0;
    unsigned xm = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
    int ok = kc && nhotkeys < 64;
    for (int i = 0; ok && i < nhotkeys; i++)
        if (hotkeys[i].kc == kc && hotkeys[i].mods == xm) ok = 0;
    if (ok) {
        xreset();
        grab(kc, xm, 1);
        XSync(dpy, False);
        if (xerr) { xreset(); grab(kc, xm, 0); XSync(dpy, False); ok = 0; }   /* BadAccess */
    }
    if (ok) {
        hotkeys[nhotkeys++] = (Hotkey){ h, id, kc, xm, vk, mods, (mods & 0x4000) != 0, 0 };
        start_watcher_locked();
    }
    LEAVE();
    return ok;
}

EXPORT BOOL UnregisterHotKey(HWND h, int id)
{
    ENTER(0);
    int found = 0;
    for (int i = 0; i < nhotkeys; i++) {
        if (hotkeys[i].hwnd != h || hotkeys[i].id != id) continue;
        grab(hotkeys[i].kc, hotkeys[i].mods, 0);
        hotkeys[i--] = hotkeys[--nhotkeys];
        found = 1;
    }
    XSync(dpy, False);
    LEAVE();
    return found;
}
