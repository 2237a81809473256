/*
 * Stand-in for Windows' ntdll.dll on Linux, so that the agent's code runs here (in the tests):
 * only RtlGetVersion, which Systems.GetOSVersion calls. It fills the OSVERSIONINFOEX that
 * Systems.cs declares with the kernel's major, minor and build numbers from uname, and returns 0
 * (STATUS_SUCCESS). Built as libntdll.dll.so, the name under which .NET on Linux finds "ntdll.dll".
 */
#include <stdio.h>
#include <string.h>
#include <sys/utsname.h>

typedef struct {
    int dwOSVersionInfoSize;
    int dwMajorVersion;
    int dwMinorVersion;
    int dwBuildNumber;
    int dwPlatformId;
    unsigned short szCSDVersion[128]; /* WCHAR */
} OSVERSIONINFOEX;

int RtlGetVersion(OSVERSIONINFOEX *versionInfo)
{
    struct utsname name;
    if (uname(&name) != 0) {
        return -1;
    }
    versionInfo->dwMajorVersion = 0;
    versionInfo->dwMinorVersion = 0;
    versionInfo->dwBuildNumber = 0;
    sscanf(name.release, "%d.%d.%d", &versionInfo->dwMajorVersion, &versionInfo->dwMinorVersion, &versionInfo->dwBuildNumber);
    versionInfo->dwPlatformId = 0;
    memset(versionInfo->szCSDVersion, 0, sizeof versionInfo->szCSDVersion);
    return 0;
}
