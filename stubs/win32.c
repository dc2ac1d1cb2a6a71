/* Stand-in for the Windows functions that the launcher P/Invokes (kernel32 LoadLibraryW, user32
   SetProcessDPIAware and DestroyIcon, uxtheme SetWindowTheme). Mono has none of them; the
   launcher's .config maps the three DLLs to this library. */
#include <dlfcn.h>
#include <stdint.h>

/* Mono passes the path as UTF-16; this converts it to UTF-8 and loads it with dlopen. */
void *LoadLibraryW(const uint16_t *path) {
    char utf8[4096];
    size_t n = 0;
    for (; *path && n < sizeof utf8 - 4; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xC0 | c >> 6); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { utf8[n++] = (char)(0xE0 | c >> 12); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else { utf8[n++] = (char)(0xF0 | c >> 18); utf8[n++] = (char)(0x80 | (c >> 12 & 0x3F)); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    utf8[n] = 0;
    return dlopen(utf8, RTLD_NOW);
}

/* There is no DPI scaling to switch on, no icon handle to free and no visual style to set. */
int SetProcessDPIAware(void) { return 1; }
int DestroyIcon(void *icon) { (void)icon; return 1; }
int SetWindowTheme(void *window, const uint16_t *app, const uint16_t *ids) { (void)window; (void)app; (void)ids; return 0; }
