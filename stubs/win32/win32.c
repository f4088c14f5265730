/* Stand-in for the Windows DLL functions that the programs declare (user32, kernel32, wtsapi32, advapi32, userenv),
   on machines without Windows. The build compiles this one file with gcc into user32.dll, kernel32.dll, ... beside
   each program that declares them.
   - Desktops: the input desktop is named in the file given by the INPUT_DESKTOP_FILE environment variable
     (file or variable missing: Default; empty file: no input desktop can be opened). Each open desktop handle holds
     a descriptor on /dev/null until CloseDesktop, as a Windows handle counts against its process.
   - Sessions and tokens: session 1 is the active console session, with the user running the program logged on.
   - Process creation runs the command line for real (an image X.exe that doesn't exist runs as X) in a new session,
     output to /dev/null and its console input kept open (the child holds the pipe's other end too, as fd 3),
     and returns the real pid. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { void *hProcess, *hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

extern char **environ;

#define ACTIVE_SESSION 1
#define UOI_NAME 2
#define TOKEN_SESSION_ID 12

struct handle { char name[256]; DWORD session; int fd; };

static void *new_handle(const char *name, DWORD session)
{
    struct handle *h = calloc(1, sizeof *h);
    snprintf(h->name, sizeof h->name, "%s", name);
    h->session = session;
    return h;
}

/* ---- user32: desktops ---- */

static void *new_desktop(const char *name)
{
    struct handle *h = new_handle(name, ACTIVE_SESSION);
    h->fd = open("/dev/null", O_RDONLY | O_CLOEXEC);
    return h;
}

void *OpenDesktop(const char *lpszDesktop, DWORD dwFlags, BOOL fInherit, DWORD dwDesiredAccess)
{
    if (strcasecmp(lpszDesktop, "Default") == 0)
        return new_desktop("Default");
    if (strcasecmp(lpszDesktop, "Winlogon") == 0)
        return new_desktop("Winlogon");
    errno = ENOENT;
    return NULL;
}

void *OpenInputDesktop(DWORD dwFlags, BOOL fInherit, DWORD dwDesiredAccess)
{
    char name[256] = "Default";
    const char *file = getenv("INPUT_DESKTOP_FILE");
    FILE *f = file ? fopen(file, "r") : NULL;
    if (f) {
        if (!fgets(name, sizeof name, f))
            name[0] = 0;
        fclose(f);
        name[strcspn(name, "\r\n")] = 0;
    }
    if (!name[0]) {
        errno = EACCES;
        return NULL;
    }
    return new_desktop(name);
}

BOOL CloseDesktop(struct handle *hDesktop)
{
    if (!hDesktop) {
        errno = EBADF;
        return 0;
    }
    close(hDesktop->fd);
    free(hDesktop);
    return 1;
}

BOOL GetUserObjectInformationW(struct handle *hObj, int nIndex, unsigned char *pvInfo, DWORD nLength, DWORD *lpnLengthNeeded)
{
    size_t n = strlen(hObj->name);
    if (nIndex != UOI_NAME) {
        errno = EINVAL;
        return 0;
    }
    *lpnLengthNeeded = (DWORD)(n + 1) * 2;
    if (nLength < *lpnLengthNeeded) {
        errno = ENOBUFS;
        return 0;
    }
    for (size_t i = 0; i <= n; i++) {   /* UTF-16LE, names are ASCII */
        pvInfo[2 * i] = (unsigned char)hObj->name[i];
        pvInfo[2 * i + 1] = 0;
    }
    return 1;
}

/* ---- kernel32, wtsapi32, advapi32, userenv: sessions, tokens, processes ---- */

DWORD WTSGetActiveConsoleSessionId(void)
{
    return ACTIVE_SESSION;
}

void *GetCurrentProcess(void)
{
    return (void *)-1;
}

BOOL CloseHandle(void *hObject)
{
    if (!hObject || hObject == (void *)-1) {
        errno = EBADF;
        return 0;
    }
    free(hObject);
    return 1;
}

BOOL WTSQueryUserToken(DWORD SessionId, void **phToken)
{
    const char *user = getenv("USER");
    if (SessionId != ACTIVE_SESSION) {
        errno = ENOENT;
        return 0;
    }
    *phToken = new_handle(user ? user : "root", SessionId);
    return 1;
}

BOOL OpenProcessToken(void *ProcessHandle, DWORD DesiredAccess, void **TokenHandle)
{
    *TokenHandle = new_handle("SYSTEM", 0);
    return 1;
}

BOOL DuplicateTokenEx(struct handle *hExistingToken, DWORD dwDesiredAccess, void *lpTokenAttributes, int ImpersonationLevel, int TokenType, void **phNewToken)
{
    *phNewToken = new_handle(hExistingToken->name, hExistingToken->session);
    return 1;
}

BOOL SetTokenInformation(struct handle *TokenHandle, int TokenInformationClass, DWORD *TokenInformation, DWORD TokenInformationLength)
{
    if (TokenInformationClass != TOKEN_SESSION_ID) {
        errno = EINVAL;
        return 0;
    }
    TokenHandle->session = *TokenInformation;
    return 1;
}

BOOL CreateEnvironmentBlock(char ***lpEnvironment, void *hToken, BOOL bInherit)
{
    size_t n = 0;
    while (environ[n])
        n++;
    *lpEnvironment = calloc(n + 1, sizeof(char *));
    for (size_t i = 0; i < n; i++)
        (*lpEnvironment)[i] = strdup(environ[i]);
    return 1;
}

BOOL DestroyEnvironmentBlock(char **lpEnvironment)
{
    for (size_t i = 0; lpEnvironment[i]; i++)
        free(lpEnvironment[i]);
    free(lpEnvironment);
    return 1;
}

/* Splits a command line as Windows does: blanks separate, double quotes group. */
static char **split_command_line(const char *line)
{
    char **argv = calloc(strlen(line) / 2 + 2, sizeof(char *));
    char *word = malloc(strlen(line) + 1);
    int argc = 0, quoted = 0, started = 0;
    size_t len = 0;
    for (const char *p = line;; p++) {
        if (*p == '"') {
            quoted = !quoted;
            started = 1;
        } else if (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            word[len++] = *p;
            started = 1;
        } else {
            if (started) {
                word[len] = 0;
                argv[argc++] = strdup(word);
                len = 0;
                started = 0;
            }
            if (!*p)
                break;
        }
    }
    free(word);
    return argv;
}

static void *wait_child(void *pid)
{
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

BOOL CreateProcessAsUser(void *hToken, const char *lpApplicationName, const char *lpCommandLine, void *lpProcessAttributes,
                         void *lpThreadAttributes, BOOL bInheritHandles, DWORD dwCreationFlags, char **lpEnvironment,
                         const char *lpCurrentDirectory, void *lpStartupInfo, PROCESS_INFORMATION *lpProcessInformation)
{
    char **argv;
    char image[4096];
    int console[2], rc;
    pid_t pid;
    posix_spawn_file_actions_t actions;
    posix_spawnattr_t attr;

    if (lpCommandLine) {
        argv = split_command_line(lpCommandLine);
    } else {
        argv = calloc(2, sizeof(char *));
        argv[0] = strdup(lpApplicationName);
    }
    if (!argv[0]) {
        free(argv);
        errno = EINVAL;
        return 0;
    }
    snprintf(image, sizeof image, "%s", lpApplicationName ? lpApplicationName : argv[0]);
    size_t n = strlen(image);
    if (access(image, F_OK) != 0 && n > 4 && strcasecmp(image + n - 4, ".exe") == 0) {
        image[n - 4] = 0;
        if (!lpApplicationName || strcmp(argv[0], lpApplicationName) == 0) {   /* the process is named after what runs */
            free(argv[0]);
            argv[0] = strdup(image);
        }
    }

    pipe2(console, O_CLOEXEC);
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, console[0], 0);
    posix_spawn_file_actions_adddup2(&actions, console[1], 3);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&actions, 1, 2);
    if (lpCurrentDirectory)
        posix_spawn_file_actions_addchdir_np(&actions, lpCurrentDirectory);
    posix_spawnattr_init(&attr);
    posix_spawnattr_setflags(&attr, POSIX_SPAWN_SETSID);
    rc = posix_spawnp(&pid, image, &actions, &attr, argv, lpEnvironment ? lpEnvironment : environ);
    posix_spawn_file_actions_destroy(&actions);
    posix_spawnattr_destroy(&attr);
    close(console[0]);
    close(console[1]);
    for (int i = 0; argv[i]; i++)
        free(argv[i]);
    free(argv);
    if (rc) {
        errno = rc;
        return 0;
    }

    pthread_t t;
    pthread_create(&t, NULL, wait_child, (void *)(intptr_t)pid);
    pthread_detach(t);
    lpProcessInformation->hProcess = new_handle("process", ACTIVE_SESSION);
    lpProcessInformation->hThread = new_handle("thread", ACTIVE_SESSION);
    lpProcessInformation->dwProcessId = (DWORD)pid;
    lpProcessInformation->dwThreadId = (DWORD)pid;
    return 1;
}
