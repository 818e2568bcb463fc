/*
 * Stand-in for the Windows system DLLs that the library calls by P/Invoke (user32, kernel32,
 * advapi32, wtsapi32, userenv), for the Linux build. One ELF shared object, copied beside the
 * assemblies under each DLL name. It maps the calls plainly onto this machine:
 * - a Windows session is a POSIX session (getsid); session 0 is the services' one, and the login
 *   session, the one this process runs in, is the one user session;
 * - uid 0 counts as SYSTEM: its processes have the System integrity level (0x4000), others Medium
 *   (0x2000), and only it may take a session's user token;
 * - a pipe handle is the Unix socket of .NET's named pipe; its peer comes from SO_PEERCRED;
 * - process images come from /proc/<pid>/exe; a process is started with fork and exec as the
 *   token's user, in the caller's session, its exit code read with waitpid;
 * - the login session has one desktop, "Default", always the input desktop, and no windows;
 *   a thread's desktop is the one it last set.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <pthread.h>
#include <pwd.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_TOKEN 1008
#define ERROR_PRIVILEGE_NOT_HELD 1314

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

/* No windows in the login session's desktop. */
HANDLE GetForegroundWindow(void) { return NULL; }
BOOL IsWindowVisible(HANDLE w) { (void)w; return 0; }
DWORD GetWindowThreadProcessId(HANDLE w, DWORD *pid) { (void)w; if (pid) *pid = 0; return 0; }

/* ---- handles: processes and tokens ----------------------------------------------------------- */

/* The same object is loaded once under each DLL name, each copy with its own data, so a handle
 * carries what it stands for: its kind, and the pid (a child of ours or not) or the token's uid.
 * Only kernel32 keeps state: the exit codes of the children it has reaped. */
enum { H_PROCESS = 1, H_CHILD, H_THREAD, H_TOKEN };
#define HANDLE_TAG 0x5749000000000000ull
static HANDLE make_handle(int kind, uint32_t value) { return (HANDLE)(uintptr_t)(HANDLE_TAG | (uint64_t)kind << 32 | value); }
static int handle_kind(HANDLE h) { uint64_t v = (uintptr_t)h; return (v & 0xFFFF000000000000ull) == HANDLE_TAG ? (int)(v >> 32 & 0xFF) : 0; }
static uint32_t handle_value(HANDLE h) { return (uint32_t)(uintptr_t)h; }

typedef struct { pid_t pid; DWORD code; } reaped;
#define MAX_REAPED 256
static reaped g_reaped[MAX_REAPED];
static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;

/* The effective uid of a process, from /proc/<pid>/status; -1 if it cannot be read. */
static long process_uid(pid_t pid) {
    char path[64], line[256]; long uid = -1;
    snprintf(path, sizeof path, "/proc/%d/status", (int)pid);
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    while (fgets(line, sizeof line, f)) {
        unsigned long r, e;
        if (sscanf(line, "Uid: %lu %lu", &r, &e) == 2) { uid = (long)e; break; }
    }
    fclose(f);
    return uid;
}

static DWORD session_of(pid_t pid) { pid_t s = getsid(pid); return s < 0 ? 0 : (DWORD)s; }

/* ---- kernel32 -------------------------------------------------------------------------------- */

DWORD GetCurrentThreadId(void) { return (DWORD)gettid(); }

BOOL CloseHandle(HANDLE h) {
    int kind = handle_kind(h);
    if (!kind) return fail(ERROR_INVALID_HANDLE);
    if (kind == H_CHILD) {
        pthread_mutex_lock(&g_mu);
        /* A child nobody waits for any more is still reaped if it has ended, so it does not stay a zombie. */
        for (int i = 0; i < MAX_REAPED; i++) if (g_reaped[i].pid == (pid_t)handle_value(h)) g_reaped[i].pid = 0;
        waitpid((pid_t)handle_value(h), NULL, WNOHANG);
        pthread_mutex_unlock(&g_mu);
    }
    return 1;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid) {
    (void)access; (void)inherit;
    if (pid == 0 || (kill((pid_t)pid, 0) != 0 && errno != EPERM)) { fail(ERROR_INVALID_PARAMETER); return NULL; }
    return make_handle(H_PROCESS, pid);
}

BOOL QueryFullProcessImageNameW(HANDLE h, DWORD flags, uint16_t *name, DWORD *size) {
    (void)flags;
    int kind = handle_kind(h);
    if ((kind != H_PROCESS && kind != H_CHILD) || !size) return fail(ERROR_INVALID_HANDLE);
    char path[64], target[4096];
    snprintf(path, sizeof path, "/proc/%u/exe", handle_value(h));
    ssize_t n = readlink(path, target, sizeof target - 1);
    if (n < 0) return fail(ERROR_ACCESS_DENIED);
    if ((DWORD)n + 1 > *size || !name) return fail(ERROR_INSUFFICIENT_BUFFER);
    for (ssize_t i = 0; i < n; i++) name[i] = (unsigned char)target[i]; /* paths here are ASCII */
    name[n] = 0; *size = (DWORD)n;
    return 1;
}

static BOOL peer(HANDLE pipe, struct ucred *cr) {
    socklen_t len = sizeof *cr;
    return getsockopt((int)(intptr_t)pipe, SOL_SOCKET, SO_PEERCRED, cr, &len) == 0 ? 1 : fail(ERROR_INVALID_HANDLE);
}

/* Both ends of .NET's pipe are one Unix socket pair: the client's and the server's calls both read the peer. */
BOOL GetNamedPipeClientProcessId(HANDLE pipe, DWORD *pid) { struct ucred c; if (!peer(pipe, &c)) return 0; *pid = (DWORD)c.pid; return 1; }
BOOL GetNamedPipeServerProcessId(HANDLE pipe, DWORD *pid) { return GetNamedPipeClientProcessId(pipe, pid); }
BOOL GetNamedPipeClientSessionId(HANDLE pipe, DWORD *s) { struct ucred c; if (!peer(pipe, &c)) return 0; *s = session_of(c.pid); return 1; }
BOOL GetNamedPipeServerSessionId(HANDLE pipe, DWORD *s) { return GetNamedPipeClientSessionId(pipe, s); }

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define STILL_ACTIVE 259

/* Whether the process has ended; a child is reaped once and its exit code kept. */
static int check_exit(HANDLE h, DWORD *code) {
    pid_t pid = (pid_t)handle_value(h);
    if (handle_kind(h) == H_PROCESS) return !(kill(pid, 0) == 0 || errno == EPERM) && (*code = 0, 1);
    pthread_mutex_lock(&g_mu);
    int done = 0, st;
    for (int i = 0; i < MAX_REAPED && !done; i++) if (g_reaped[i].pid == pid) { *code = g_reaped[i].code; done = 1; }
    if (!done && waitpid(pid, &st, WNOHANG) == pid) {
        *code = WIFEXITED(st) ? (DWORD)WEXITSTATUS(st) : 128u + (DWORD)WTERMSIG(st);
        for (int i = 0; i < MAX_REAPED; i++) if (!g_reaped[i].pid) { g_reaped[i] = (reaped){ pid, *code }; break; }
        done = 1;
    }
    pthread_mutex_unlock(&g_mu);
    return done;
}

DWORD WaitForSingleObject(HANDLE h, DWORD ms) {
    int kind = handle_kind(h);
    if (kind != H_PROCESS && kind != H_CHILD) { fail(ERROR_INVALID_HANDLE); return 0xFFFFFFFFu; }
    DWORD code;
    for (DWORD waited = 0;; waited += 10) {
        if (check_exit(h, &code)) return WAIT_OBJECT_0;
        if (ms != 0xFFFFFFFFu && waited >= ms) return WAIT_TIMEOUT;
        struct timespec t = { 0, 10000000 };
        nanosleep(&t, NULL);
    }
}

BOOL GetExitCodeProcess(HANDLE h, DWORD *code) {
    int kind = handle_kind(h);
    if ((kind != H_PROCESS && kind != H_CHILD) || !code) return fail(ERROR_INVALID_HANDLE);
    if (!check_exit(h, code)) *code = STILL_ACTIVE;
    return 1;
}

/* ---- advapi32: tokens ------------------------------------------------------------------------ */

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token) {
    (void)access;
    int kind = handle_kind(process);
    long uid = kind == H_PROCESS || kind == H_CHILD ? process_uid((pid_t)handle_value(process)) : -1;
    if (uid < 0) return fail(ERROR_ACCESS_DENIED);
    *token = make_handle(H_TOKEN, (uint32_t)uid);
    return 1;
}

/* TokenIntegrityLevel (25): TOKEN_MANDATORY_LABEL { PSID Sid; DWORD Attributes } and the label SID S-1-16-<rid> after it. */
BOOL GetTokenInformation(HANDLE token, int cls, void *info, DWORD length, DWORD *returned) {
    if (handle_kind(token) != H_TOKEN || cls != 25) return fail(ERROR_INVALID_PARAMETER);
    DWORD need = 16 + 12;
    if (returned) *returned = need;
    if (!info || length < need) return fail(ERROR_INSUFFICIENT_BUFFER);
    uint8_t *b = info, *sid = b + 16;
    memset(b, 0, need);
    *(uint8_t **)b = sid; *(DWORD *)(b + 8) = 0x20; /* SE_GROUP_INTEGRITY */
    sid[0] = 1; sid[1] = 1; sid[7] = 16;             /* revision, one sub-authority, mandatory label authority */
    *(DWORD *)(sid + 8) = handle_value(token) == 0 ? 0x4000 : 0x2000;
    return 1;
}

/* ---- wtsapi32: sessions ---------------------------------------------------------------------- */

typedef struct { int SessionId; char *WinStationName; int State; } WTS_SESSION_INFO;

BOOL WTSEnumerateSessions(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFO **info, DWORD *count) {
    (void)server; (void)reserved; (void)version;
    static char services[] = "Services", console[] = "Console";
    WTS_SESSION_INFO *s = malloc(2 * sizeof *s);
    if (!s) return fail(ERROR_NOT_ENOUGH_MEMORY);
    s[0] = (WTS_SESSION_INFO){ 0, services, 4 /* WTSDisconnected */ };
    s[1] = (WTS_SESSION_INFO){ (int)session_of(0), console, 0 /* WTSActive */ };
    *info = s; *count = 2;
    return 1;
}
BOOL WTSEnumerateSessionsA(HANDLE a, DWORD b, DWORD c, WTS_SESSION_INFO **d, DWORD *e) { return WTSEnumerateSessions(a, b, c, d, e); }

void WTSFreeMemory(void *p) { free(p); }

/* The user of the login session is the owner of its leader; only SYSTEM may ask. */
BOOL WTSQueryUserToken(DWORD session, HANDLE *token) {
    if (geteuid() != 0) return fail(ERROR_PRIVILEGE_NOT_HELD);
    if (session == 0 || session != session_of(0)) return fail(ERROR_NO_TOKEN);
    long uid = process_uid((pid_t)session);
    if (uid < 0) uid = (long)getuid();
    *token = make_handle(H_TOKEN, (uint32_t)uid);
    return 1;
}

/* ---- userenv: the user's environment block (UTF-16 "K=V\0...\0\0") ------------------------- */

extern char **environ;

BOOL CreateEnvironmentBlock(uint16_t **env, HANDLE token, BOOL inherit) {
    struct passwd *pw = handle_kind(token) == H_TOKEN ? getpwuid(handle_value(token)) : NULL;
    if (!pw) return fail(ERROR_INVALID_HANDLE);
    char user[4][512];
    snprintf(user[0], sizeof user[0], "HOME=%s", pw->pw_dir);
    snprintf(user[1], sizeof user[1], "USER=%s", pw->pw_name);
    snprintf(user[2], sizeof user[2], "LOGNAME=%s", pw->pw_name);
    snprintf(user[3], sizeof user[3], "SHELL=%s", pw->pw_shell);
    const char *path = "PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin";
    size_t n = 2 + strlen(path);
    for (int i = 0; i < 4; i++) n += strlen(user[i]) + 1;
    for (char **e = environ; inherit && *e; e++) n += strlen(*e) + 1;
    uint16_t *b = malloc(n * 2), *o = b;
    if (!b) return fail(ERROR_NOT_ENOUGH_MEMORY);
    const char *fixed[5] = { user[0], user[1], user[2], user[3], path };
    for (char **e = environ; inherit && *e; e++) {
        int overridden = 0;
        for (int i = 0; i < 5; i++) { size_t k = strchr(fixed[i], '=') - fixed[i] + 1; overridden |= !strncmp(*e, fixed[i], k); }
        for (const char *c = *e; !overridden && *c; c++) *o++ = (unsigned char)*c;
        if (!overridden) *o++ = 0;
    }
    for (int i = 0; i < 5; i++) { for (const char *c = fixed[i]; *c; c++) *o++ = (unsigned char)*c; *o++ = 0; }
    *o = 0;
    *env = b;
    return 1;
}

BOOL DestroyEnvironmentBlock(void *env) { free(env); return 1; }

/* ---- advapi32: CreateProcessAsUser ----------------------------------------------------------- */

static char *narrow(const uint16_t *w, size_t n) {
    char *s = malloc(n * 3 + 1), *o = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        unsigned c = w[i];
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 63)); }
        else { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
    }
    *o = 0;
    return s;
}

static size_t wlen(const uint16_t *w) { size_t n = 0; while (w[n]) n++; return n; }

/* Splits a command line by the rules of CommandLineToArgvW: quotes group, 2n backslashes before a
 * quote give n and toggle it, 2n+1 give n and a literal quote. */
static char **split_args(const char *cmd) {
    size_t cap = strlen(cmd) + 2;
    char **argv = calloc(cap, sizeof *argv), *buf = malloc(strlen(cmd) + 1);
    if (!argv || !buf) { free(argv); free(buf); return NULL; }
    int argc = 0;
    for (const char *p = cmd; *p;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        char *o = buf; int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            if (*p == '\\') {
                size_t bs = 0;
                while (*p == '\\') { bs++; p++; }
                if (*p != '"') { while (bs--) *o++ = '\\'; continue; }
                for (size_t i = 0; i < bs / 2; i++) *o++ = '\\';
                if (bs % 2) { *o++ = '"'; p++; }
                continue;
            }
            if (*p == '"') { quoted = !quoted; p++; continue; }
            *o++ = *p++;
        }
        *o = 0;
        argv[argc++] = strdup(buf);
    }
    free(buf);
    return argv;
}

typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

BOOL CreateProcessAsUserW(HANDLE token, const uint16_t *app, const uint16_t *cmd, void *pa, void *ta, BOOL inherit,
    DWORD flags, const uint16_t *env, const uint16_t *dir, void *si, PROCESS_INFORMATION *pi) {
    (void)pa; (void)ta; (void)inherit; (void)flags; (void)si;
    if (handle_kind(token) != H_TOKEN || !cmd || !pi) return fail(ERROR_INVALID_PARAMETER);
    uid_t uid = handle_value(token);
    struct passwd *pw = getpwuid(uid);
    gid_t gid = pw ? pw->pw_gid : (gid_t)uid;
    char *line = narrow(cmd, wlen(cmd)), **argv = line ? split_args(line) : NULL;
    char *exe = app ? narrow(app, wlen(app)) : (argv && argv[0] ? strdup(argv[0]) : NULL);
    char *cwd = dir ? narrow(dir, wlen(dir)) : NULL;
    char **envp = environ;
    if (env) {
        size_t n = 0, count = 0;
        for (const uint16_t *e = env; *e; e += wlen(e) + 1) count++;
        envp = calloc(count + 1, sizeof *envp);
        for (const uint16_t *e = env; envp && *e; e += wlen(e) + 1) envp[n++] = narrow(e, wlen(e));
    }
    BOOL ok = 0;
    int status[2];
    if (exe && argv && envp && pipe2(status, O_CLOEXEC) == 0) {
        pid_t pid = fork();
        if (pid == 0) {
            int err = 0;
            if (uid != geteuid() && (setgroups(1, &gid) || setgid(gid) || setuid(uid))) err = errno;
            if (!err && cwd && chdir(cwd)) err = errno;
            if (!err) { execve(exe, argv, envp); err = errno; }
            ssize_t w = write(status[1], &err, sizeof err); (void)w;
            _exit(127);
        }
        close(status[1]);
        int err = 0;
        ssize_t r = pid > 0 ? read(status[0], &err, sizeof err) : -1;
        close(status[0]);
        if (pid > 0 && r == 0) {
            pi->hProcess = make_handle(H_CHILD, (uint32_t)pid);
            pi->hThread = make_handle(H_THREAD, (uint32_t)pid);
            pi->dwProcessId = pi->dwThreadId = (DWORD)pid;
            ok = 1;
        } else {
            if (pid > 0) waitpid(pid, NULL, 0);
            fail(err == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED);
        }
    } else fail(ERROR_NOT_ENOUGH_MEMORY);
    if (envp != environ) { for (char **e = envp; e && *e; e++) free(*e); free(envp); }
    for (char **a = argv; a && *a; a++) free(*a);
    free(argv); free(line); free(exe); free(cwd);
    return ok;
}
BOOL CreateProcessAsUser(HANDLE a, const uint16_t *b, const uint16_t *c, void *d, void *e, BOOL f, DWORD g,
    const uint16_t *h, const uint16_t *i, void *j, PROCESS_INFORMATION *k) { return CreateProcessAsUserW(a, b, c, d, e, f, g, h, i, j, k); }
