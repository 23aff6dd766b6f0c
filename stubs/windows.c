/* Stand-in for the Windows host that Guard drives (fwpuclnt.dll, userenv.dll, advapi32.dll and
 * kernel32.dll), for Mono on Linux. It answers as a Windows machine with nothing applied would:
 * the filter engine holds no filters, running processes have no AppContainer SID, and an
 * AppContainer name always derives the same SID. build.sh builds this file into one library for
 * each DLL, under the name that Mono probes for it. Only the calls that remove and status reach
 * here are present. */
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>

#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define TOKEN_APP_CONTAINER_SID 31

static int engine_handle, token_handle;

uint32_t FwpmEngineOpen0(const uint16_t *server, uint32_t auth, void *identity, void *session, void **engine) {
    *engine = &engine_handle;
    return 0;
}
uint32_t FwpmEngineClose0(void *engine) { return 0; }
uint32_t FwpmTransactionBegin0(void *engine, uint32_t flags) { return 0; }
uint32_t FwpmTransactionCommit0(void *engine) { return 0; }
uint32_t FwpmFilterGetByKey0(void *engine, const void *key, void **filter) {
    *filter = NULL;
    return FWP_E_FILTER_NOT_FOUND;
}

/* S-1-15-2 followed by seven sub-authorities, each an FNV-1a hash of the name with its own seed. */
int32_t DeriveAppContainerSidFromAppContainerName(const uint16_t *name, void **sid) {
    uint8_t *s = calloc(1, 8 + 8 * 4);
    uint32_t *sub = (uint32_t *)(s + 8);
    s[0] = 1; s[1] = 8; s[7] = 15;
    sub[0] = 2;
    for (int i = 1; i < 8; i++) {
        uint32_t h = 2166136261u ^ (uint32_t)i;
        for (const uint16_t *c = name; *c; c++) { h = (h ^ (*c & 0xff)) * 16777619u; h = (h ^ (*c >> 8)) * 16777619u; }
        sub[i] = h;
    }
    *sid = s;
    return 0;
}
void *FreeSid(void *sid) { free(sid); return NULL; }

void *OpenProcess(uint32_t access, int32_t inherit, uint32_t pid) {
    if (pid == 0 || (kill((pid_t)pid, 0) != 0 && errno != EPERM)) return NULL;
    return (void *)(uintptr_t)pid;
}
int32_t CloseHandle(void *handle) { return handle != NULL; }
int32_t OpenProcessToken(void *process, uint32_t access, void **token) {
    *token = &token_handle;
    return 1;
}
/* TOKEN_APPCONTAINER_INFORMATION holds one SID pointer; here it is always null. */
int32_t GetTokenInformation(void *token, int32_t type, void *info, uint32_t length, uint32_t *needed) {
    if (type != TOKEN_APP_CONTAINER_SID) return 0;
    *needed = sizeof(void *);
    if (info == NULL || length < sizeof(void *)) return 0;
    memset(info, 0, sizeof(void *));
    return 1;
}
