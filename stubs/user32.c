/* Stand-in for the Windows user32 calls that Native declares, over X11 (the display in DISPLAY).
 * A window handle is an X window id; top-level windows are the root's children. With no display,
 * every call answers as when there is no window. Built as bin/libuser32.dll.so. Windows itself is
 * not rebuilt: only what PtyHost calls, with its signatures. */
#include <pthread.h>
#include <stdio.h>
#include <stdint.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>

typedef struct { int X, Y; } POINT;
typedef struct { int Left, Top, Right, Bottom; } RECT;
typedef struct { int cbSize; RECT rcMonitor, rcWork; unsigned dwFlags; } MONITORINFO;
typedef struct { unsigned cbSize; void *hwnd; unsigned dwFlags, uCount, dwTimeout; } FLASHWINFO;
typedef int (*EnumWindowsProc)(void *h, void *l);

static Display *dpy;
static pthread_once_t opened = PTHREAD_ONCE_INIT;

static int ignore_errors(Display *d, XErrorEvent *e) { return 0; }   /* e.g. a window that is gone */
static void open_display(void) {
  XInitThreads();
  XSetErrorHandler(ignore_errors);
  dpy = XOpenDisplay(NULL);
}
static Display *display(void) { pthread_once(&opened, open_display); return dpy; }
#define W(h) ((Window)(uintptr_t)(h))

int SetProcessDpiAwarenessContext(void *ctx) { return 1; }
int SetProcessDPIAware(void) { return 1; }

int EnumWindows(EnumWindowsProc cb, void *l) {
  Window root, parent, *kids = NULL;
  unsigned n = 0;
  if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n)) return 1;
  for (unsigned i = 0; i < n && cb((void *)(uintptr_t)kids[i], l); i++) {}
  if (kids) XFree(kids);
  return 1;
}

/* The pid of the client that made the window, from the X-Resource extension. */
int GetWindowThreadProcessId(void *h, int *pid) {
  XResClientIdSpec spec = { W(h), XRES_CLIENT_ID_PID_MASK };
  XResClientIdValue *ids = NULL;
  long n = 0;
  *pid = 0;
  if (!display() || XResQueryClientIds(dpy, 1, &spec, &n, &ids) != Success) return 0;
  for (long i = 0; i < n && !*pid; i++)
    if (XResGetClientPid(&ids[i]) > 0) *pid = XResGetClientPid(&ids[i]);
  XResClientIdsDestroy(n, ids);
  return *pid;
}

int IsWindowVisible(void *h) {
  XWindowAttributes a;
  return display() && XGetWindowAttributes(dpy, W(h), &a) && a.map_state == IsViewable;
}

int IsIconic(void *h) {
  Atom state, type;
  int format, iconic = 0;
  unsigned long n, after;
  unsigned char *data = NULL;
  if (!display()) return 0;
  state = XInternAtom(dpy, "WM_STATE", False);
  if (XGetWindowProperty(dpy, W(h), state, 0, 1, False, state, &type, &format, &n, &after, &data) == Success && data) {
    iconic = n && *(long *)data == IconicState;
    XFree(data);
  }
  return iconic;
}

/* Only GW_OWNER (4) is asked for: the window it is transient for. */
void *GetWindow(void *h, unsigned cmd) {
  Window owner = 0;
  if (cmd != 4 || !display() || !XGetTransientForHint(dpy, W(h), &owner)) return 0;
  return (void *)(uintptr_t)owner;
}

/* The outer corner in root coordinates and the window's size. */
int GetWindowRect(void *h, RECT *r) {
  XWindowAttributes a;
  Window child;
  int x, y;
  if (!display() || !XGetWindowAttributes(dpy, W(h), &a)) return 0;
  XTranslateCoordinates(dpy, W(h), a.root, -a.border_width, -a.border_width, &x, &y, &child);
  r->Left = x; r->Top = y; r->Right = x + a.width; r->Bottom = y + a.height;
  return 1;
}

int SetWindowPos(void *h, void *after, int x, int y, int w, int hh, unsigned flags) {
  if (!display()) return 0;
  XMoveResizeWindow(dpy, W(h), x, y, w, hh);
  XSync(dpy, False);
  return 1;
}

/* The window's style long lives in a property of its own, so what is set reads back. */
static Atom style_atom(int i) {
  char name[32];
  snprintf(name, sizeof name, "_WIN32_WINDOW_LONG_%d", i < 0 ? -i : i);
  return XInternAtom(dpy, name, False);
}
int GetWindowLong(void *h, int i) {
  Atom type;
  int format, v = 0;
  unsigned long n, after;
  unsigned char *data = NULL;
  if (!display()) return 0;
  if (XGetWindowProperty(dpy, W(h), style_atom(i), 0, 1, False, XA_CARDINAL, &type, &format, &n, &after, &data) == Success && data) {
    if (n) v = (int)*(long *)data;
    XFree(data);
  }
  return v;
}
int SetWindowLong(void *h, int i, int v) {
  long value = v;
  int old = GetWindowLong(h, i);
  if (!display()) return 0;
  XChangeProperty(dpy, W(h), style_atom(i), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&value, 1);
  XSync(dpy, False);
  return old;
}

int ShowWindow(void *h, int cmd) {
  if (!display()) return 0;
  XMapRaised(dpy, W(h));
  XSync(dpy, False);
  return 1;
}

int SetForegroundWindow(void *h) {
  if (!display()) return 0;
  XRaiseWindow(dpy, W(h));
  XSetInputFocus(dpy, W(h), RevertToParent, CurrentTime);
  XSync(dpy, False);
  return 1;
}

/* The top-level window that holds the focus, or 0. */
void *GetForegroundWindow(void) {
  Window focus, root, parent, *kids;
  unsigned n;
  int revert;
  if (!display()) return 0;
  XGetInputFocus(dpy, &focus, &revert);
  while (focus > PointerRoot && XQueryTree(dpy, focus, &root, &parent, &kids, &n)) {
    if (kids) XFree(kids);
    if (parent == root) return (void *)(uintptr_t)focus;
    focus = parent;
  }
  return 0;
}

static unsigned pointer(POINT *p) {
  Window root, child;
  int wx, wy;
  unsigned mask = 0;
  p->X = p->Y = 0;
  if (display()) XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &p->X, &p->Y, &wx, &wy, &mask);
  return mask;
}
int GetCursorPos(POINT *p) { pointer(p); return display() != NULL; }

/* The screen is the one monitor. */
void *MonitorFromPoint(POINT p, unsigned flags) { return display() ? (void *)1 : 0; }
int GetMonitorInfo(void *m, MONITORINFO *mi) {
  if (!m || !display()) return 0;
  RECT r = { 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)) };
  mi->rcMonitor = mi->rcWork = r;
  mi->dwFlags = 1;   /* MONITORINFOF_PRIMARY */
  return 1;
}

/* The X button that a physical button (1 left, 3 right) is mapped to. */
static int mapped(int physical) {
  unsigned char map[8];
  return display() && XGetPointerMapping(dpy, map, 8) >= physical ? map[physical - 1] : physical;
}

/* Only the mouse buttons are asked for: VK_LBUTTON (1) and VK_RBUTTON (2). */
short GetAsyncKeyState(int vk) {
  POINT p;
  int button = vk == 1 ? mapped(1) : vk == 2 ? mapped(3) : 0;
  return button >= 1 && button <= 5 && (pointer(&p) & (Button1Mask << (button - 1))) ? (short)0x8000 : 0;
}

/* Only SM_SWAPBUTTON (23) is asked for. */
int GetSystemMetrics(int i) { return i == 23 && mapped(1) == 3; }

/* Flashing is the urgency hint; FLASHW_STOP (0) clears it. */
int FlashWindowEx(FLASHWINFO *fi) {
  if (!display()) return 0;
  XWMHints *hints = XGetWMHints(dpy, W(fi->hwnd)), none = { 0 };
  XWMHints *h = hints ? hints : &none;
  if (fi->dwFlags) h->flags |= XUrgencyHint; else h->flags &= ~XUrgencyHint;
  XSetWMHints(dpy, W(fi->hwnd), h);
  XSync(dpy, False);
  if (hints) XFree(hints);
  return 0;
}
