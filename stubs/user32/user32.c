/* Stand-in for the four user32.dll functions that the program calls, for Linux where user32 does
 * not exist. Window dragging is left to the window manager, so ReleaseCapture and SendMessage only
 * answer; window styles are kept per window handle and index so GetWindowLong returns what
 * SetWindowLong stored. Built as libuser32.so into the program's output folder. */
#include <stdint.h>

#define SLOTS 256

static struct { intptr_t hwnd; int index; int value; int used; } styles[SLOTS];

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }

static int find(intptr_t hwnd, int index, int create)
{
    for (int i = 0; i < SLOTS; i++)
        if (styles[i].used && styles[i].hwnd == hwnd && styles[i].index == index) return i;
    if (!create) return -1;
    for (int i = 0; i < SLOTS; i++)
        if (!styles[i].used) { styles[i].used = 1; styles[i].hwnd = hwnd; styles[i].index = index; styles[i].value = 0; return i; }
    return -1;
}

int GetWindowLong(intptr_t hwnd, int index)
{
    int slot = find(hwnd, index, 0);
    return slot < 0 ? 0 : styles[slot].value;
}

int SetWindowLong(intptr_t hwnd, int index, int value)
{
    int slot = find(hwnd, index, 1);
    if (slot < 0) return 0;
    int previous = styles[slot].value;
    styles[slot].value = value;
    return previous;
}
