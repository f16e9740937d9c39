/* Stand-in for Windows' user32.dll and kernel32.dll, built off Windows into libuser32.so and
   libkernel32.so beside BrileTra.exe so that Mono resolves the kiosk's DllImports. It holds only
   the functions Native and StickyKeys import, with plain answers: X11 keys never reach a Windows
   hook, there is no foreground window (the focus guard takes that as a secure screen) and there
   are no accessibility settings to read (StickyKeys then changes nothing). */
#include <stdint.h>

typedef void *HANDLE;
typedef int BOOL;

/* user32 */
HANDLE SetWindowsHookEx(int id, void *proc, HANDLE mod, uint32_t thread) { return (HANDLE)1; }
BOOL UnhookWindowsHookEx(HANDLE hook) { return 1; }
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t wparam, intptr_t lparam) { return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
uint32_t GetWindowThreadProcessId(HANDLE wnd, uint32_t *pid) { if (pid) *pid = 0; return 0; }
HANDLE GetAncestor(HANDLE wnd, uint32_t flags) { return 0; }
BOOL AttachThreadInput(uint32_t from, uint32_t to, BOOL attach) { return 1; }
BOOL SetForegroundWindow(HANDLE wnd) { return 1; }
BOOL BringWindowToTop(HANDLE wnd) { return 1; }
BOOL SetWindowPos(HANDLE wnd, HANDLE after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
BOOL SystemParametersInfo(uint32_t action, uint32_t size, void *param, uint32_t winini) { return 0; }

/* kernel32 */
HANDLE GetModuleHandle(const uint16_t *name) { return (HANDLE)1; }
uint32_t GetCurrentThreadId(void) { return 1; }
