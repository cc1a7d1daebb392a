/* Stand-in for kernel32.dll's DeleteFileW (Windows' kernel32 is not on this machine; Mono's own has
   no DeleteFileW): takes the UTF-16 path, deletes that file, answers nonzero when it did.
   Loaded with LD_PRELOAD so Mono finds the symbol in the process. */
#include <stdint.h>
#include <unistd.h>

int DeleteFileW(const uint16_t *name)
{
    char path[4096];
    size_t n = 0;
    /* UTF-16 to UTF-8, surrogate pairs included. */
    for (; *name && n < sizeof path - 4; name++) {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (c < 0x80) path[n++] = c;
        else if (c < 0x800) { path[n++] = 0xC0 | c >> 6; path[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { path[n++] = 0xE0 | c >> 12; path[n++] = 0x80 | (c >> 6 & 63); path[n++] = 0x80 | (c & 63); }
        else { path[n++] = 0xF0 | c >> 18; path[n++] = 0x80 | (c >> 12 & 63); path[n++] = 0x80 | (c >> 6 & 63); path[n++] = 0x80 | (c & 63); }
    }
    path[n] = 0;
    return unlink(path) == 0;
}
