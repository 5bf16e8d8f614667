/* Stand-in for Windows' User32.dll and kernel32.dll, which Mono does not have: a device
 * stand-in, built as libUser32.so and libkernel32.so next to SAC.exe. It keeps one in-process
 * keyboard and mouse state; keybd_event, mouse_event and SetCursorPos change it, GetKeyState and
 * GetCursorPos read it. No input goes to the OS. */
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;

/* One byte per virtual-key code: 0x80 down, 0x01 toggled. Mouse buttons are their virtual keys
 * (1 left, 2 right, 4 middle, 5 and 6 the X buttons). */
static volatile unsigned char keys[256];
static volatile int32_t cursor_x, cursor_y;

static void set_key(unsigned char vk, int down)
{
	/* As in Windows, the toggle flips each time the key goes down from up. */
	if (!down) keys[vk] &= 0x01;
	else if (!(keys[vk] & 0x80)) keys[vk] = (keys[vk] ^ 0x01) | 0x80;
}

#define KEYEVENTF_KEYUP 0x0002

void keybd_event(unsigned char bVk, unsigned char bScan, uint32_t dwFlags, uintptr_t dwExtraInfo)
{
	set_key(bVk, !(dwFlags & KEYEVENTF_KEYUP));
}

void mouse_event(uint32_t dwFlags, uint32_t dx, uint32_t dy, uint32_t dwData, uintptr_t dwExtraInfo)
{
	/* MOUSEEVENTF_LEFTDOWN 0x02 ... XUP 0x100, down and up flags in pairs; dwData picks the X
	 * button (1 or 2). */
	if (dwFlags & 0x0002) set_key(1, 1);
	if (dwFlags & 0x0004) set_key(1, 0);
	if (dwFlags & 0x0008) set_key(2, 1);
	if (dwFlags & 0x0010) set_key(2, 0);
	if (dwFlags & 0x0020) set_key(4, 1);
	if (dwFlags & 0x0040) set_key(4, 0);
	if (dwFlags & 0x0080) set_key(4 + dwData, 1);
	if (dwFlags & 0x0100) set_key(4 + dwData, 0);
}

/* SHORT: the high-order bit is set while the key is down, the low-order bit when toggled. */
int16_t GetKeyState(int nVirtKey)
{
	unsigned char s = keys[nVirtKey & 0xFF];
	return (int16_t)((s & 0x80 ? 0xFF00 : 0) | s);
}

int SetCursorPos(int X, int Y)
{
	cursor_x = X;
	cursor_y = Y;
	return 1;
}

int GetCursorPos(POINT *lpPoint)
{
	lpPoint->x = cursor_x;
	lpPoint->y = cursor_y;
	return 1;
}

/* kernel32: there is no console to detach from here. */
int FreeConsole(void)
{
	return 1;
}
