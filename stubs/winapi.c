/* Stand-in for the Windows calls that the plug-ins' help windows make (kernel32.dll's
   GetModuleHandleW, user32.dll's LoadStringW and DestroyIcon), mapped here by each plug-in's Mono
   dllmap. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>

/* A handle only for a module already loaded in this process, as Windows does; none is loaded
   by this call. The name comes as UTF-16. */
void *GetModuleHandle(const uint16_t *name)
{
    char path[1024];
    int i = 0;
    if (name == 0)
        return dlopen(0, RTLD_LAZY);
    for (; name[i] != 0 && i < (int)sizeof(path) - 1; i++)
        path[i] = name[i] < 128 ? (char)name[i] : '?';
    path[i] = 0;
    return dlopen(path, RTLD_LAZY | RTLD_NOLOAD);
}

/* Copies string resource uID of the module into buffer; a shared object here holds no string
   table, so no string is found: 0 characters, an empty buffer. */
int LoadString(void *module, unsigned int uID, uint16_t *buffer, int bufferMax)
{
    (void)module;
    (void)uID;
    if (buffer != 0 && bufferMax > 0)
        buffer[0] = 0;
    return 0;
}

/* Under Mono an icon handle from Bitmap.GetHicon is libgdiplus's own copy of the bitmap (an Icon
   made from it copies it again), so destroying the handle disposes that copy. */
int DestroyIcon(void *icon)
{
    int destroyed = 0;
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    if (gdiplus != 0)
    {
        int (*dispose)(void *) = (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage");
        destroyed = icon != 0 && dispose != 0 && dispose(icon) == 0;
        dlclose(gdiplus);
    }
    return destroyed;
}
