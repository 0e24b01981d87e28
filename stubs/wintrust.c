/*
 * Stand-in for Windows' wintrust.dll, built to libwintrust.dll.so: just WinVerifyTrust, as
 * Authenticode.cs calls it. The file's Authenticode signature is checked by
 * `osslsigncode verify`, trusting the CA file that WINTRUST_CAFILE names, else the system's.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>
#include "utf16.h"

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define TRUST_E_BAD_DIGEST ((int32_t)0x80096010)
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)
#define TRUST_E_NOFILE ((int32_t)0x800B0005)

/* The layouts of Authenticode.cs's WINTRUST_FILE_INFO and WINTRUST_DATA. */
typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile, *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction; void *hWVTStateData, *pwszURLReference;
    uint32_t dwProvFlags, dwUIContext; void *pSignatureSettings;
} WINTRUST_DATA;

int32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data) {
    (void)hwnd; (void)action;
    if (!data || data->dwUnionChoice != 1 || !data->pFile || !data->pFile->pcwszFilePath) return TRUST_E_NOFILE;
    char *path = utf8(data->pFile->pcwszFilePath);
    const char *ca = getenv("WINTRUST_CAFILE");
    const char *argv[] = { "osslsigncode", "verify", "-in", path, ca && *ca ? "-CAfile" : NULL, ca, NULL };
    int fds[2];
    if (pipe(fds) != 0) { free(path); return TRUST_E_SUBJECT_NOT_TRUSTED; }
    pid_t pid = fork();
    if (pid == 0) {
        dup2(fds[1], 1); dup2(fds[1], 2); close(fds[0]); close(fds[1]);
        execvp(argv[0], (char *const *)argv);
        _exit(127);
    }
    close(fds[1]);
    /* osslsigncode's report, stdout and stderr together. */
    size_t len = 0, cap = 4096;
    char *report = malloc(cap);
    ssize_t n;
    while (pid > 0 && (n = read(fds[0], report + len, cap - len - 1)) > 0)
        if ((len += n) + 1 == cap) report = realloc(report, cap *= 2);
    report[len] = 0;
    close(fds[0]);
    int status = -1;
    if (pid > 0) waitpid(pid, &status, 0);
    int32_t hr = pid > 0 && WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0
        : strstr(report, "No signature found") ? TRUST_E_NOSIGNATURE
        : strstr(report, "MISMATCH") ? TRUST_E_BAD_DIGEST
        : TRUST_E_SUBJECT_NOT_TRUSTED;
    free(report);
    free(path);
    return hr;
}
