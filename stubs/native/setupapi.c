/*
 * STAND-IN for Windows' setupapi.dll, which Mono lacks. It is built as libsetupapi.so, which Mono
 * finds for the name "setupapi.dll" on LD_LIBRARY_PATH. SetupDiGetClassDevsW returns
 * INVALID_HANDLE_VALUE: there is no device list here, so ComPortInfo.Devices() takes its own
 * "no device list" path and returns an empty dictionary.
 */
#include <stdint.h>

void *SetupDiGetClassDevsW(void *guid, const void *enumerator, void *parent, uint32_t flags)
{
    (void)guid; (void)enumerator; (void)parent; (void)flags;
    return (void *)(intptr_t)-1;
}
