/* Stand-in for the one kernel32.dll call that src/Program.cs makes, for machines without Windows.
 * Built by the Makefile beside this file into kernel32.dll.so. The handle it waits on is the
 * heRapiInit event of the rapi.dll stand-in in rapi.c, a pipe that becomes readable once set. */
#include <poll.h>
#include <stdint.h>

#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu

uint32_t WaitForSingleObject(void *hHandle, uint32_t dwMilliseconds) {
    struct pollfd p = { (int)(intptr_t)hHandle, POLLIN, 0 };
    int n = poll(&p, 1, (int)dwMilliseconds);
    return n > 0 ? 0 : n == 0 ? WAIT_TIMEOUT : WAIT_FAILED;
}
