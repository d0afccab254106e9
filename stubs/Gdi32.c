/* Stand-in for Windows' Gdi32.dll: the bitmap selected into each DC. A DC is matched by the low 32 bits
   of its handle, as GDI handles are 32-bit values; bitmaps are libgdiplus images. As on Windows,
   a bitmap still selected into a DC is not deleted. */
extern int GdipDisposeImage(void *image);

static unsigned int contexts[256];
static void *bitmaps[256];

static int Find(void *context)
{
    int i, free = -1;
    for (i = 0; i < 256; i++)
    {
        if (bitmaps[i] && contexts[i] == (unsigned int)(unsigned long)context)
            return i;
        if (free < 0 && !bitmaps[i])
            free = i;
    }
    return free;
}

void *SelectObject(void *context, void *object)
{
    int i = Find(context);
    if (i < 0)
        return 0;
    void *previous = bitmaps[i];
    contexts[i] = (unsigned int)(unsigned long)context;
    bitmaps[i] = object;
    return previous;
}

/* Only OBJ_BITMAP (7) is kept. */
void *GetCurrentObject(void *context, unsigned int type)
{
    int i = Find(context);
    return i < 0 ? 0 : bitmaps[i];
}

int DeleteObject(void *object)
{
    for (int i = 0; i < 256; i++)
    {
        if (bitmaps[i] == object)
            return 0;
    }
    return GdipDisposeImage(object) == 0;
}
