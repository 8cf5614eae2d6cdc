/*
 * Stand-in for user32.dll on Linux, built by build.sh into lib/libuser32.so; Mono loads it for
 * the project's [DllImport("user32.dll")] declarations. It exports only the functions the
 * project declares. Window calls succeed and do nothing (there is no Windows window manager);
 * SendInput prints each keyboard event on standard error, one line each, and returns the count.
 */
#include <stdint.h>
#include <stdio.h>

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002
#define KEYEVENTF_UNICODE 0x0004

/* The Windows INPUT layout: a type, then a union whose largest member is MOUSEINPUT. */
typedef struct {
    uint32_t type;
    union {
        struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } mi;
        struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } ki;
    } u;
} INPUT;

void *FindWindowW(const uint16_t *className, const uint16_t *windowName) { return 0; }
int ShowWindow(void *window, int command) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
int SetWindowPos(void *window, void *insertAfter, int x, int y, int width, int height, uint32_t flags) { return 1; }
void *GetForegroundWindow(void) { return 0; }

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size) {
    if (size != (int)sizeof(INPUT)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *input = &inputs[i];
        if (input->type != INPUT_KEYBOARD) continue;
        uint32_t flags = input->u.ki.dwFlags;
        fprintf(stderr, "SendInput vk=%u scan=%u %s unicode=%s\n", input->u.ki.wVk, input->u.ki.wScan,
            (flags & KEYEVENTF_KEYUP) ? "up" : "down", (flags & KEYEVENTF_UNICODE) ? "yes" : "no");
    }
    return count;
}
