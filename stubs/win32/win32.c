/*
 * Stand-in for the user32 and kernel32 calls that the capture code makes on Windows, for Mono on
 * Linux (reached through the dllmap in DNETCapture2.dll.config and FirefoxCapture.exe.config).
 * The windows are lines of the file named by WIN32_WINDOWS:
 *   handle processId class x y width height focused parent
 * (focused is 1 for the foreground window; parent 0 for a top-level window).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

typedef struct {
    intptr_t handle, parent;
    unsigned processId;
    char className[256];
    int x, y, width, height, focused;
} Window;

static FILE *OpenTable(void)
{
    const char *path = getenv("WIN32_WINDOWS");
    return path ? fopen(path, "r") : NULL;
}

static int NextWindow(FILE *table, Window *w)
{
    return fscanf(table, "%ld %u %255s %d %d %d %d %d %ld", &w->handle, &w->processId, w->className,
                  &w->x, &w->y, &w->width, &w->height, &w->focused, &w->parent) == 9;
}

static int FindWindow(intptr_t handle, Window *w)
{
    FILE *table = OpenTable();
    int found = 0;
    if (table) {
        while (!found && NextWindow(table, w))
            found = (w->handle == handle);
        fclose(table);
    }
    return found;
}

int GetClassNameW(intptr_t hWnd, uint16_t *className, int maxCount)
{
    Window w;
    int i = 0;
    if (!FindWindow(hWnd, &w) || maxCount <= 0)
        return 0;
    for (; w.className[i] && i < maxCount - 1; i++)
        className[i] = (unsigned char)w.className[i];
    className[i] = 0;
    return i;
}

unsigned GetWindowThreadProcessId(intptr_t hWnd, unsigned *processId)
{
    Window w;
    int found = FindWindow(hWnd, &w);
    if (processId)
        *processId = found ? w.processId : 0;
    return found ? 1 : 0;
}

int GetWindowRect(intptr_t hWnd, int *rect)
{
    Window w;
    if (!FindWindow(hWnd, &w))
        return 0;
    rect[0] = w.x;
    rect[1] = w.y;
    rect[2] = w.x + w.width;
    rect[3] = w.y + w.height;
    return 1;
}

intptr_t GetForegroundWindow(void)
{
    FILE *table = OpenTable();
    Window w;
    intptr_t foreground = 0;
    if (table) {
        while (!foreground && NextWindow(table, &w))
            if (w.focused)
                foreground = w.handle;
        fclose(table);
    }
    return foreground;
}

static int SameClass(const uint16_t *wide, const char *narrow)
{
    while (*wide && *wide == (unsigned char)*narrow) {
        wide++;
        narrow++;
    }
    return *wide == 0 && *narrow == 0;
}

/* The first window after childAfter whose parent is parent and whose class is className. */
intptr_t FindWindowExW(intptr_t parent, intptr_t childAfter, const uint16_t *className, const uint16_t *windowName)
{
    FILE *table = OpenTable();
    Window w;
    intptr_t found = 0;
    int passed = (childAfter == 0);
    if (table) {
        while (!found && NextWindow(table, &w)) {
            if (passed && w.parent == parent && (!className || SameClass(className, w.className)))
                found = w.handle;
            passed = passed || (w.handle == childAfter);
        }
        fclose(table);
    }
    return found;
}

unsigned GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (unsigned)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}
