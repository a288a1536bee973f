/*
 * Stand-in for the few Windows API calls Squeeze makes (user32, shell32, kernel32, ntdll), for
 * the tests on Linux only; never part of Squeeze itself. The test project's build compiles it
 * with gcc and places the library beside the test assembly under each DLL name the code
 * imports. Each call does the nearest real thing Linux offers.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* user32: not a Remote Desktop session, nor anything else GetSystemMetrics is asked. */
int GetSystemMetrics(int index) { (void)index; return 0; }

/* kernel32: the execution state is only remembered; Linux has no such request. */
static uint32_t execution_state = 0x80000000u;
uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t before = execution_state;
    execution_state = flags;
    return before;
}

/* kernel32 and ntdll: a "handle" is the process id itself, so suspend and resume are signals. */
intptr_t OpenProcess(uint32_t access, int inherit, int pid)
{
    (void)access; (void)inherit;
    return pid > 0 && kill(pid, 0) == 0 ? pid : 0;
}
int CloseHandle(intptr_t handle) { (void)handle; return 1; }
int NtSuspendProcess(intptr_t process) { return kill((pid_t)process, SIGSTOP) == 0 ? 0 : (int)0xC0000001; }
int NtResumeProcess(intptr_t process) { return kill((pid_t)process, SIGCONT) == 0 ? 0 : (int)0xC0000001; }

/* shell32: the Recycle Bin is the freedesktop.org trash under $XDG_DATA_HOME (or ~/.local/share). */
static void utf16_to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static int trash_dirs(char *files, char *info, size_t size)
{
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    char base[4096];
    if (data && *data) snprintf(base, sizeof base, "%s/Trash", data);
    else if (home && *home) snprintf(base, sizeof base, "%s/.local/share/Trash", home);
    else return -1;
    char parent[4096];
    snprintf(parent, sizeof parent, "%s", base);
    *strrchr(parent, '/') = 0;
    mkdir(parent, 0700);
    mkdir(base, 0700);
    snprintf(files, size, "%s/files", base);
    snprintf(info, size, "%s/info", base);
    mkdir(files, 0700);
    mkdir(info, 0700);
    struct stat st;
    return stat(files, &st) == 0 && stat(info, &st) == 0 ? 0 : -1;
}

typedef struct { uint32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;

int SHQueryRecycleBinW(const uint16_t *root, SHQUERYRBINFO *info)
{
    (void)root;
    char files[4096], meta[4096];
    if (trash_dirs(files, meta, sizeof files) != 0) return (int)0x80004005;
    info->i64Size = 0;
    info->i64NumItems = 0;
    return 0;
}

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != 3) return 0x78;   /* only FO_DELETE is stood in for */
    char files[4096], meta[4096];
    if (trash_dirs(files, meta, sizeof files) != 0) return 0x7C;
    for (const uint16_t *p = op->pFrom; *p; ) {
        char path[4096], name[4096], target[8192], note[8192];
        utf16_to_utf8(p, path, sizeof path);
        while (*p) p++;
        p++;
        const char *slash = strrchr(path, '/');
        snprintf(name, sizeof name, "%s", slash ? slash + 1 : path);
        snprintf(target, sizeof target, "%s/%s", files, name);
        for (int n = 2; access(target, F_OK) == 0; n++) snprintf(target, sizeof target, "%s/%s.%d", files, name, n);
        if (rename(path, target) != 0) { op->fAnyOperationsAborted = 1; return errno == ENOENT ? 2 : 0x7C; }
        const char *stem = strrchr(target, '/') + 1;
        snprintf(note, sizeof note, "%s/%s.trashinfo", meta, stem);
        FILE *f = fopen(note, "w");
        if (f) {
            char when[32];
            time_t now = time(NULL);
            strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
            fprintf(f, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", path, when);
            fclose(f);
        }
    }
    return 0;
}
