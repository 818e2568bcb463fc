/*
 * Stand-in for the Windows system DLLs that the library calls by P/Invoke (user32.dll and
 * kernel32.dll so far), for the Linux build. One ELF shared object, copied beside the assemblies
 * under each DLL name. It maps the calls plainly onto this machine: the login session has one
 * desktop, "Default", which is always the input desktop; a thread's desktop is what it last set.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122

/* Last error for the P/Invoke marshaller (SetLastError = true reads errno on Unix). */
static BOOL fail(int code) { errno = code; return 0; }

/* ---- desktops (user32) ----------------------------------------------------------------------- */

static const char *const g_desktops[] = { "Default" };
#define NDESKTOPS (sizeof g_desktops / sizeof g_desktops[0])
static __thread uintptr_t t_desktop;

static int desktop_of(HANDLE h) { uintptr_t i = (uintptr_t)h; return i >= 1 && i <= NDESKTOPS ? (int)i : 0; }

HANDLE OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access) {
    (void)flags; (void)inherit; (void)access;
    return (HANDLE)(uintptr_t)1;
}

HANDLE GetThreadDesktop(DWORD thread) {
    if (thread != (DWORD)gettid()) { fail(ERROR_INVALID_HANDLE); return NULL; }
    return (HANDLE)(t_desktop ? t_desktop : 1);
}

BOOL SetThreadDesktop(HANDLE h) {
    if (!desktop_of(h)) return fail(ERROR_INVALID_HANDLE);
    t_desktop = (uintptr_t)h;
    return 1;
}

BOOL CloseDesktop(HANDLE h) { return desktop_of(h) ? 1 : fail(ERROR_INVALID_HANDLE); }

/* UOI_NAME (2): the desktop's name in UTF-16. */
BOOL GetUserObjectInformationW(HANDLE h, int index, void *info, DWORD length, DWORD *needed) {
    int d = desktop_of(h);
    if (!d || index != 2) return fail(ERROR_INVALID_HANDLE);
    const char *name = g_desktops[d - 1];
    DWORD size = (DWORD)(strlen(name) + 1) * 2;
    if (needed) *needed = size;
    if (!info || length < size) return fail(ERROR_INSUFFICIENT_BUFFER);
    uint16_t *out = info;
    for (size_t i = 0; i <= strlen(name); i++) out[i] = (uint16_t)(unsigned char)name[i];
    return 1;
}

/* ---- kernel32 -------------------------------------------------------------------------------- */

DWORD GetCurrentThreadId(void) { return (DWORD)gettid(); }
