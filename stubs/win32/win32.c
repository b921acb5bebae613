/* Stand-in for the Windows API entry points (kernel32, advapi32) that the Configurator's Util declares,
   mapped for Mono by the dllmap entries of Configurator.exe.config. It answers as a Windows Server 2008 R2
   host would where it can. Not rebuilt: sign-in (LogonUser takes any password and hands back this
   process's own user as the token, which Mono's WindowsIdentity reads as a uid), LSA rights (granted
   without effect) and the service manager (it opens, but holds no service). */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    int32_t dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    char szCSDVersion[128];
    int16_t wServicePackMajor, wServicePackMinor, wSuiteMask;
    uint8_t wProductType, wReserved;
} OSVERSIONINFOEX;

int16_t GetVersionEx(OSVERSIONINFOEX *o)
{
    o->dwMajorVersion = 6;
    o->dwMinorVersion = 1;
    o->dwBuildNumber = 7601;
    o->dwPlatformId = 2;                  /* VER_PLATFORM_WIN32_NT */
    strcpy(o->szCSDVersion, "Service Pack 1");
    o->wServicePackMajor = 1;
    o->wServicePackMinor = 0;
    o->wSuiteMask = 0x0112;               /* enterprise, terminal services, single user TS */
    o->wProductType = 3;                  /* VER_NT_SERVER */
    return 1;
}

int32_t LogonUser(const char *user, const char *domain, const char *password, int32_t type, int32_t provider, intptr_t *token)
{
    *token = (intptr_t)getuid();
    return 1;
}

int32_t CloseHandle(intptr_t handle) { return 1; }
int32_t GetLastError(void) { return 0; }

int32_t LookupAccountName(const char *system, const char *account, uint8_t *sid, int32_t *cbSid,
    char *domain, int32_t *cchDomain, int32_t *use)
{
    static const uint8_t user_sid[12] = { 1, 1, 0, 0, 0, 0, 0, 5, 18, 0, 0, 0 };
    if (sid == NULL || *cbSid < (int32_t)sizeof user_sid)
    {
        *cbSid = sizeof user_sid;
        return 0;
    }
    memcpy(sid, user_sid, sizeof user_sid);
    *use = 1;                             /* SidTypeUser */
    return 1;
}

uint32_t LsaOpenPolicy(void *systemName, void *attributes, int32_t access, intptr_t *policy)
{
    *policy = 1;
    return 0;
}

int64_t LsaAddAccountRights(intptr_t policy, void *sid, void *rights, int64_t count) { return 0; }
int64_t LsaNtStatusToWinError(int64_t status) { return status; }
int64_t LsaClose(intptr_t policy) { return 0; }

intptr_t OpenSCManager(const void *machine, const void *database, uint32_t access) { return 1; }
intptr_t OpenService(intptr_t manager, const void *name, uint32_t access) { return 0; }
int32_t QueryServiceConfig(intptr_t service, void *config, uint32_t size, uint32_t *needed) { return 0; }
int32_t CloseServiceHandle(intptr_t handle) { return 1; }
