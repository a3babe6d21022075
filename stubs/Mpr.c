/*
 * Stand-in for the Windows network provider API's Mpr.dll, built as libMpr.so so that Mono
 * resolves the program's DllImport("Mpr.dll") on machines without Windows. It describes a
 * machine with no Windows file sharing: no network resource can be enumerated.
 */
#include <stddef.h>
#include <stdint.h>

#define NO_ERROR 0
#define ERROR_BAD_NETPATH 53
#define ERROR_NO_MORE_ITEMS 259

/* No network container can be opened. */
int WNetOpenEnum(uint32_t scope, uint32_t type, uint32_t usage, void *resource, void **enumeration)
{
    *enumeration = NULL;
    return ERROR_BAD_NETPATH;
}

/* An enumeration never holds entries. */
int WNetEnumResource(void *enumeration, uint32_t *entry_count, void *buffer, uint32_t *buffer_size)
{
    *entry_count = 0;
    return ERROR_NO_MORE_ITEMS;
}

int WNetCloseEnum(void *enumeration)
{
    return NO_ERROR;
}
