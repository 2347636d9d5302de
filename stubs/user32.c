/* Stand-in for user32.dll off Windows, where Mono has none: the three calls that Form1 imports.
   It keeps the cursor position that SetCursorPos sets and GetCursorPos reads, and writes each call to standard output. */
#include <stdio.h>

typedef struct { int x, y; } point;

static point cursor;

int SetCursorPos(int x, int y)
{
    cursor.x = x;
    cursor.y = y;
    printf("user32: SetCursorPos %d, %d\n", x, y);
    fflush(stdout);
    return 1;
}

int GetCursorPos(point *pt)
{
    *pt = cursor;
    printf("user32: GetCursorPos %d, %d\n", cursor.x, cursor.y);
    fflush(stdout);
    return 1;
}

void mouse_event(unsigned int flags, unsigned int dx, unsigned int dy, unsigned int data, void *extra)
{
    printf("user32: mouse_event 0x%04x %u %u %u\n", flags, dx, dy, data);
    fflush(stdout);
}
