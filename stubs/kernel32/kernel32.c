/*
 * Stand-in for the few kernel32.dll calls of TalnotixLibrary (Resto.Front.Api.DravoRia): LoadLibrary,
 * GetProcAddress, FreeLibrary, SetDllDirectory and FormatMessage, over dlopen/dlsym/dlclose.
 * Built as libkernel32.so (stubs/Makefile); Mono reaches it through the plug-in's
 * Resto.Front.Api.DravoRia.dll.config (dllmap kernel32.dll -> libkernel32.so). Ansi strings
 * arrive as char* (UTF-8), FormatMessage's buffer (CharSet.Unicode) as UTF-16. Mono keeps errno
 * as the "last Win32 error" of calls declared SetLastError.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static char dll_dir[4096];

/* Windows path to a Linux one: backslashes become slashes; a bare name is looked for in the
   folder given to SetDllDirectory first */
void *LoadLibrary(const char *name)
{
    char path[4096];
    void *h;
    char *p;
    if (!name || !*name) { errno = EINVAL; return NULL; }
    snprintf(path, sizeof path, "%s", name);
    for (p = path; *p; p++) if (*p == '\\') *p = '/';
    if (!strchr(path, '/') && dll_dir[0]) {
        char full[8192];
        snprintf(full, sizeof full, "%s/%s", dll_dir, path);
        if (access(full, F_OK) == 0) return dlopen(full, RTLD_NOW | RTLD_LOCAL);
    }
    h = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (!h) errno = strchr(path, '/') && access(path, F_OK) != 0 ? ENOENT : ENOEXEC;
    return h;
}

void *LoadLibraryA(const char *name) { return LoadLibrary(name); }

void *GetProcAddress(void *module, const char *name)
{
    return module && name ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module) { return module && dlclose(module) == 0; }

/* a null or empty path restores the default search; a folder that does not exist is refused */
int SetDllDirectory(const char *path)
{
    struct stat st;
    char *p;
    if (!path || !*path) { dll_dir[0] = 0; return 1; }
    if (strlen(path) >= sizeof dll_dir) { errno = ENAMETOOLONG; return 0; }
    strcpy(dll_dir, path);
    for (p = dll_dir; *p; p++) if (*p == '\\') *p = '/';
    if (stat(dll_dir, &st) != 0 || !S_ISDIR(st.st_mode)) { dll_dir[0] = 0; errno = ENOENT; return 0; }
    return 1;
}

int SetDllDirectoryA(const char *path) { return SetDllDirectory(path); }

/* FORMAT_MESSAGE_FROM_SYSTEM (0x1000) only: the system text of the code, as UTF-16, in at most
   size characters with its terminator; returns the characters written, 0 when there is none */
int FormatMessage(int flags, void *source, int code, int lang, uint16_t *buf, int size, void *args)
{
    const unsigned char *s;
    int n = 0;
    (void)source; (void)lang; (void)args;
    if (!(flags & 0x1000) || !buf || size <= 0) { errno = EINVAL; return 0; }
    for (s = (const unsigned char *)strerror(code); *s && n < size - 1; n++) {
        unsigned c = *s++;
        if (c >= 0xC0 && (*s & 0xC0) == 0x80) { /* two- and three-byte UTF-8 sequences */
            if (c < 0xE0) c = ((c & 0x1F) << 6) | (*s++ & 0x3F);
            else if ((s[1] & 0xC0) == 0x80) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        }
        buf[n] = (uint16_t)c;
    }
    buf[n] = 0;
    return n;
}

int FormatMessageW(int flags, void *source, int code, int lang, uint16_t *buf, int size, void *args)
{
    return FormatMessage(flags, source, code, lang, buf, size, args);
}
