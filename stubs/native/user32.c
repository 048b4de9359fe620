/* Stand-in for user32.dll: the keyboard, the foreground window and the windows the mod calls for.
   Which keys are down and which process owns the foreground window are set by the stand-in game
   through the standin_user32_* control functions; at start the foreground is this process. */
#include <stdint.h>
#include <unistd.h>

static volatile uint8_t keys[256];
static volatile int foregroundPid;
static volatile uintptr_t nextWindow = 0x20000;

void standin_user32_set_key(int vk, int down) { keys[vk & 0xFF] = (uint8_t)(down != 0); }

void standin_user32_set_foreground(int pid) { foregroundPid = pid; }

short GetAsyncKeyState(int vk) { return keys[vk & 0xFF] ? (short)0x8000 : 0; }

/* A window handle carries its owner's process id, so any process can own the foreground. */
void *GetForegroundWindow(void)
{
    int pid = foregroundPid ? foregroundPid : getpid();
    return (void *)(0x10000000ul + (uintptr_t)pid);
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processId)
{
    uintptr_t h = (uintptr_t)hwnd;
    uint32_t pid = h >= 0x10000000ul ? (uint32_t)(h - 0x10000000ul) : (uint32_t)getpid();
    if (processId) *processId = pid;
    return pid;
}

void *CreateWindowExW(uint32_t exStyle, const void *className, const void *windowName, uint32_t style,
    int x, int y, int width, int height, void *parent, void *menu, void *instance, void *param)
{
    return (void *)__sync_fetch_and_add(&nextWindow, 1);
}

int DestroyWindow(void *hwnd) { return hwnd != 0; }
