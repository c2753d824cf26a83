/* Stand-in for the one kernel32.dll call that VectorDriver makes, WaitForSingleObject, for Linux:
   the handle is the eventfd that the vxlapi_NET20 stand-in gives as the XL event handle. Built as
   libkernel32.so beside the tests; on Windows the real kernel32.dll is used. */
#include <poll.h>
#include <stdint.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102

int WaitForSingleObject(int handle, int timeout)
{
    struct pollfd pfd = { handle, POLLIN, 0 };
    uint64_t count;

    if ((poll(&pfd, 1, timeout) > 0) && (pfd.revents & POLLIN) &&
        (read(handle, &count, sizeof(count)) == sizeof(count)))
    {
        return WAIT_OBJECT_0;
    }
    return WAIT_TIMEOUT;
}
