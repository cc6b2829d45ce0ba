/* Stand-in for Windows' wtsapi32.dll, built as libwtsapi32.so for Mono's DllImport("wtsapi32.dll").
   It answers for the current session of this machine from real facts: the user is the process's user,
   the session id is the process's session (getsid), and the session counts as remote (Terminal Services,
   client protocol type 2) when the process runs in an SSH login (SSH_CONNECTION is set), else as the console (0). */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WTS_CURRENT_SESSION   0xFFFFFFFFu
#define WTSSessionId          4
#define WTSUserName           5
#define WTSClientProtocolType 16

int WTSQuerySessionInformation(void *serverHandle, uint32_t sessionId, int infoClass,
                               void **buffer, uint32_t *bytesReturned)
{
    (void)serverHandle;
    if (sessionId != WTS_CURRENT_SESSION)
    {
        errno = EINVAL;
        return 0;
    }
    if (infoClass == WTSUserName)
    {
        struct passwd *user = getpwuid(getuid());
        if (user == NULL)
        {
            return 0;
        }
        *buffer = strdup(user->pw_name);
        *bytesReturned = (uint32_t)strlen(user->pw_name) + 1;
    }
    else if (infoClass == WTSSessionId)
    {
        uint32_t *sessionIdBuffer = malloc(sizeof(uint32_t));
        *sessionIdBuffer = (uint32_t)getsid(0);
        *buffer = sessionIdBuffer;
        *bytesReturned = sizeof(uint32_t);
    }
    else if (infoClass == WTSClientProtocolType)
    {
        uint16_t *protocolTypeBuffer = malloc(sizeof(uint16_t));
        *protocolTypeBuffer = getenv("SSH_CONNECTION") != NULL ? 2 : 0;
        *buffer = protocolTypeBuffer;
        *bytesReturned = sizeof(uint16_t);
    }
    else
    {
        errno = EINVAL;
        return 0;
    }
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}
