/*
 * Stand-in for user32.dll under Mono on Linux: the few functions Desktop imports, answered over
 * X11 and XTest. Without a window manager X focus follows the pointer, so the foreground window is
 * the top-level window under the pointer, given as its first child, which is the handle Windows
 * Forms uses for a form. Hotkeys are accepted and never fire. Build:
 * gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXtst
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t Left, Top, Right, Bottom; } RECT;
typedef struct { int32_t dx, dy; uint32_t mouseData, flags, time; uintptr_t extra; } MOUSE;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEY;
typedef struct { uint32_t type; union { MOUSE mouse; KEY key; } data; } INPUT;

static Display *dpy;
static int failed;
/* A bad handle must fail the call, not end the process as the default handler would. */
static int on_error(Display *d, XErrorEvent *e) { failed = 1; return 0; }
static Display *display(void) { if (!dpy) { XInitThreads(); dpy = XOpenDisplay(NULL); XSetErrorHandler(on_error); } return dpy; }

/* The direct child of the root window that holds w, or 0 when w does not exist. */
static Window toplevel(Window w)
{
    Window root, parent, *kids; unsigned int n;
    for (;;) {
        failed = 0;
        if (!XQueryTree(display(), w, &root, &parent, &kids, &n) || failed) return 0;
        if (kids) XFree(kids);
        if (parent == root || parent == 0) return w;
        w = parent;
    }
}

uintptr_t GetForegroundWindow(void)
{
    Window root, child, top, parent, *kids; int rx, ry, x, y; unsigned int mask, n;
    if (!display() || !XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &x, &y, &mask) || !child) return 0;
    top = child;
    if (XQueryTree(dpy, top, &root, &parent, &kids, &n) && kids) { if (n) top = kids[0]; XFree(kids); }
    return top;
}

/* Reads the window's attributes; fails for a handle that is not a live window. */
static int attributes(uintptr_t h, XWindowAttributes *a) { failed = 0; return h && display() && XGetWindowAttributes(dpy, h, a) && !failed; }
int IsWindow(uintptr_t h) { XWindowAttributes a; return attributes(h, &a); }

int GetWindowRect(uintptr_t h, RECT *r)
{
    XWindowAttributes a; Window child; int x, y;
    if (!attributes(h, &a) || !XTranslateCoordinates(dpy, h, DefaultRootWindow(dpy), 0, 0, &x, &y, &child)) return 0;
    r->Left = x; r->Top = y; r->Right = x + a.width; r->Bottom = y + a.height; return 1;
}

/* The title of the top-level window as UTF-8, which Mono marshals the StringBuilder from. */
int GetWindowText(uintptr_t h, char *text, int count)
{
    Window top = IsWindow(h) ? toplevel(h) : 0; Atom type; int format; unsigned long n, rest; unsigned char *name = NULL; char *plain = NULL;
    if (count <= 0) return 0;
    text[0] = 0;
    if (!top) return 0;
    if (XGetWindowProperty(dpy, top, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False, XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &n, &rest, &name) == Success && name && n) strncpy(text, (char *)name, count - 1);
    else if (XFetchName(dpy, top, &plain) && plain) strncpy(text, plain, count - 1);
    text[count - 1] = 0;
    if (name) XFree(name);
    if (plain) XFree(plain);
    return strlen(text);
}

/* Raises the window and puts the pointer inside it, which gives it the focus. */
int SetForegroundWindow(uintptr_t h)
{
    XWindowAttributes a; Window top = attributes(h, &a) ? toplevel(h) : 0;
    if (!top) return 0;
    XRaiseWindow(dpy, top);
    XWarpPointer(dpy, None, h, 0, 0, 0, 0, a.width / 2, a.height / 2);
    XSync(dpy, False); return 1;
}

int SetCursorPos(int x, int y) { if (!display()) return 0; XWarpPointer(dpy, None, DefaultRootWindow(dpy), 0, 0, 0, 0, x, y); XSync(dpy, False); return 1; }

/* Wheel deltas come in steps of 120; each step is one press of buttons 4 and 5 or 6 and 7. */
static void wheel(int delta, int forward, int back)
{
    int steps = abs(delta) / 120; if (!steps) steps = 1;
    while (steps--) { XTestFakeButtonEvent(dpy, delta > 0 ? forward : back, True, 0); XTestFakeButtonEvent(dpy, delta > 0 ? forward : back, False, 0); }
}

/* The keysym of a virtual key: the Rules.Keys codes, Control, letters and digits. */
static KeySym vk_keysym(uint16_t vk)
{
    switch (vk) { case 0x0D: return XK_Return; case 0x09: return XK_Tab; case 0x1B: return XK_Escape; case 0x11: return XK_Control_L; }
    if (vk >= 'A' && vk <= 'Z') return vk + 32;
    return vk;
}

/*
 * Presses or releases a keysym; one the keymap lacks is put on a spare keycode first, which clients
 * that reread the keymap on MappingNotify type; Mono keeps the keymap it read at start.
 */
static void key(KeySym sym, int down)
{
    static KeyCode spare; KeyCode code = XKeysymToKeycode(dpy, sym); int shift = 0;
    if (code && XkbKeycodeToKeysym(dpy, code, 0, 1) == sym && XkbKeycodeToKeysym(dpy, code, 0, 0) != sym) shift = 1;
    else if (!code) {
        int min, max, per; KeySym *map;
        XDisplayKeycodes(dpy, &min, &max);
        if (!spare) { map = XGetKeyboardMapping(dpy, min, max - min + 1, &per); for (int k = max; k >= min && !spare; k--) if (!map[(k - min) * per]) spare = k; XFree(map); }
        KeySym pair[2] = { sym, sym }; XChangeKeyboardMapping(dpy, spare, 2, pair, 1); XSync(dpy, False); code = spare;
    }
    if (shift && down) XTestFakeKeyEvent(dpy, XKeysymToKeycode(dpy, XK_Shift_L), True, 0);
    XTestFakeKeyEvent(dpy, code, down, 0);
    if (shift && !down) XTestFakeKeyEvent(dpy, XKeysymToKeycode(dpy, XK_Shift_L), False, 0);
}

unsigned int SendInput(unsigned int count, INPUT *inputs, int size)
{
    if (!display() || size != sizeof(INPUT)) return 0;
    for (unsigned int i = 0; i < count; i++) {
        INPUT *in = &inputs[i];
        if (in->type == 0) {
            uint32_t f = in->data.mouse.flags;
            if (f & 0x0002) XTestFakeButtonEvent(dpy, 1, True, 0);
            if (f & 0x0004) XTestFakeButtonEvent(dpy, 1, False, 0);
            if (f & 0x0800) wheel((int32_t)in->data.mouse.mouseData, 4, 5);
            if (f & 0x1000) wheel((int32_t)in->data.mouse.mouseData, 7, 6);
        } else {
            /* KEYEVENTF_UNICODE carries a UTF-16 unit in scan; Latin-1 keysyms equal their code points. */
            KEY *k = &in->data.key; KeySym sym = (k->flags & 4) ? (k->scan < 0x100 ? k->scan : 0x1000000 + k->scan) : vk_keysym(k->vk);
            key(sym, !(k->flags & 2));
        }
    }
    XSync(dpy, False); return count;
}

int RegisterHotKey(uintptr_t h, int id, unsigned int modifiers, unsigned int vk) { return 1; }
int UnregisterHotKey(uintptr_t h, int id) { return 1; }
