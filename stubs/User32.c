/* Stand-in for Windows' User32.dll: a window procedure recorded for each window, and SendMessage calling it. */
typedef int (*WindowProcedure)(void *window, unsigned int message, unsigned int wParam, unsigned int lParam);

static void *windows[256];
static WindowProcedure procedures[256];

static int Find(void *window)
{
    int i, free = -1;
    for (i = 0; i < 256; i++)
    {
        if (procedures[i] && windows[i] == window)
            return i;
        if (free < 0 && !procedures[i])
            free = i;
    }
    return free;
}

/* Only GWLP_WNDPROC (-4) is kept; a null procedure frees the window's place. */
void *SetWindowLongPtr(void *window, int index, WindowProcedure procedure)
{
    int i = Find(window);
    if (i < 0)
        return 0;
    WindowProcedure previous = procedures[i];
    windows[i] = window;
    procedures[i] = procedure;
    return previous;
}

int SendMessage(void *window, unsigned int message, unsigned int wParam, unsigned int lParam)
{
    int i = Find(window);
    return i < 0 || !procedures[i] ? 0 : procedures[i](window, message, wParam, lParam);
}
