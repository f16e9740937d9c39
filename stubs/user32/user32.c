/* Stand-in for Windows' user32.dll and kernel32.dll, built off Windows into libuser32.so and
   libkernel32.so beside BrileTra.exe so that Mono resolves the kiosk's DllImports. It holds only
   the functions Native and StickyKeys import. While a keyboard hook is installed, each key press
   and release on the X display (read with the RECORD extension) is handed to it as Windows hands
   it to a low-level hook; an X key event can't be swallowed, so a key the hook blocks still
   reaches the window. With no display or no RECORD the hook is never called. The kiosk's own
   window is always in front, and there are no accessibility settings to read (StickyKeys then
   changes nothing). */
#include <stdint.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>

typedef void *HANDLE;
typedef int BOOL;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wparam, intptr_t lparam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { intptr_t wparam; KBDLLHOOKSTRUCT kb; } KEYCALL;

static HOOKPROC volatile hook;
static Display *keymap;
static int alts; /* bit 0 left Alt, bit 1 right Alt held */

/* Windows virtual-key code of an X keysym (0 for keys the kiosk never reads) */
static uint32_t VirtualKey(KeySym k)
{
    if (k >= XK_a && k <= XK_z) return 'A' + (k - XK_a);
    if (k >= XK_0 && k <= XK_9) return '0' + (k - XK_0);
    if (k >= XK_F1 && k <= XK_F12) return 0x70 + (k - XK_F1);
    if (k >= XK_Left && k <= XK_Down) return 0x25 + (k - XK_Left);
    switch (k)
    {
    case XK_Tab: return 0x09;
    case XK_Escape: return 0x1B;
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: return 0xA3;
    case XK_Alt_L: return 0xA4;
    case XK_Alt_R: return 0xA5;
    case XK_Super_L: return 0x5B;
    case XK_Super_R: return 0x5C;
    default: return 0;
    }
}

/* On a short-lived thread of its own: Mono waits at exit for a native thread it has adopted */
static void *CallHook(void *arg)
{
    KEYCALL *c = arg;
    HOOKPROC p = hook;
    if (p) p(0, c->wparam, (intptr_t)&c->kb);
    return 0;
}

static void OnRecord(XPointer unused, XRecordInterceptData *d)
{
    unsigned char *ev = d->data;
    int type = d->category == XRecordFromServer && d->data_len ? ev[0] & 0x7f : 0;
    if (type == KeyPress || type == KeyRelease)
    {
        int down = type == KeyPress, alt;
        uint32_t vk = VirtualKey(XkbKeycodeToKeysym(keymap, ev[1], 0, 0)), time;
        if (vk == 0xA4 || vk == 0xA5) alts = down ? alts | (vk - 0xA3) : alts & ~(vk - 0xA3);
        alt = alts != 0;
        memcpy(&time, ev + 4, 4);
        KEYCALL c = { (alt ? 0x104 : 0x100) + !down, { vk, ev[1] - 8, (alt ? 0x20 : 0) | (down ? 0 : 0x80), time, 0 } };
        pthread_t t;
        if (hook && pthread_create(&t, 0, CallHook, &c) == 0) pthread_join(t, 0);
    }
    XRecordFreeData(d);
}

/* Records every key event of the display until the process ends */
static void *Record(void *unused)
{
    Display *control = XOpenDisplay(0), *data = XOpenDisplay(0);
    XRecordClientSpec all = XRecordAllClients;
    XRecordRange *range;
    XRecordContext context;
    int major, minor;
    if (!control || !data || !XRecordQueryVersion(control, &major, &minor) || !(range = XRecordAllocRange()))
    {
        if (control) XCloseDisplay(control);
        if (data) XCloseDisplay(data);
        return 0;
    }
    range->device_events.first = KeyPress;
    range->device_events.last = KeyRelease;
    context = XRecordCreateContext(control, 0, &all, 1, &range, 1);
    XSync(control, False);
    keymap = control;
    if (context) XRecordEnableContext(data, context, OnRecord, 0);
    return 0;
}

static void StartRecording(void)
{
    pthread_t t;
    if (pthread_create(&t, 0, Record, 0) == 0) pthread_detach(t);
}

/* user32 */
HANDLE SetWindowsHookEx(int id, void *proc, HANDLE mod, uint32_t thread)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    hook = (HOOKPROC)proc;
    pthread_once(&once, StartRecording);
    return (HANDLE)1;
}
BOOL UnhookWindowsHookEx(HANDLE h) { hook = 0; return 1; }
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t wparam, intptr_t lparam) { return 0; }
HANDLE GetForegroundWindow(void) { return (HANDLE)1; }
uint32_t GetWindowThreadProcessId(HANDLE wnd, uint32_t *pid) { if (pid) *pid = getpid(); return 1; }
HANDLE GetAncestor(HANDLE wnd, uint32_t flags) { return 0; }
BOOL AttachThreadInput(uint32_t from, uint32_t to, BOOL attach) { return 1; }
BOOL SetForegroundWindow(HANDLE wnd) { return 1; }
BOOL BringWindowToTop(HANDLE wnd) { return 1; }
BOOL SetWindowPos(HANDLE wnd, HANDLE after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
BOOL SystemParametersInfo(uint32_t action, uint32_t size, void *param, uint32_t winini) { return 0; }

/* kernel32 */
HANDLE GetModuleHandle(const uint16_t *name) { return (HANDLE)1; }
uint32_t GetCurrentThreadId(void) { return 1; }
