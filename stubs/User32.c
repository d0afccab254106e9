/* Stand-in for Windows' User32.dll: a window procedure recorded for each window, and SendMessage calling it. */
typedef int (*WindowProcedure)(void *window, unsigned int message, unsigned int wParam, unsigned int lParam);

static void *windows[256];
static WindowProcedure procedures[256];

/* Only GWLP_WNDPROC (-4) is kept; a null procedure frees the window's place. */
void *SetWindowLongPtr(void *window, int index, WindowProcedure procedure)
{
    int i, free = -1;
    for (i = 0; i < 256; i++)
    {
        if (windows[i] == window && procedures[i])
            break;
        if (free < 0 && !procedures[i])
            free = i;
    }
    if (i == 256)
    {
        if (free < 0)
            return 0;
        i = free;
    }
    WindowProcedure previous = procedures[i];
    windows[i] = window;
    procedures[i] = procedure;
    return previous;
}

int SendMessage(void *window, unsigned int message, unsigned int wParam, unsigned int lParam)
{
    for (int i = 0; i < 256; i++)
    {
        if (windows[i] == window && procedures[i])
            return procedures[i](window, message, wParam, lParam);
    }
    return 0;
}
