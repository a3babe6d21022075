/*
 * Stand-in for the Windows network API's Netapi32.dll, built as libNetapi32.so so that Mono
 * resolves the program's DllImport("Netapi32.dll") on machines without Windows. It describes a
 * machine with no Windows file sharing: no server is advertised and no share can be listed.
 */
#include <stddef.h>
#include <stdint.h>

#define NERR_Success 0
#define ERROR_BAD_NETPATH 53

typedef uint16_t wchar16;

/* The browse list is empty: success with no entries. */
int NetServerEnum(const wchar16 *server_name, uint32_t level, void **buffer, uint32_t preferred_maximum_length,
                  uint32_t *entries_read, uint32_t *total_entries, uint32_t server_type, const wchar16 *domain,
                  void **resume_handle)
{
    *buffer = NULL;
    *entries_read = 0;
    *total_entries = 0;
    return NERR_Success;
}

/* No server answers for its shares. */
int NetShareEnum(const wchar16 *server_name, uint32_t level, void **buffer, uint32_t preferred_maximum_length,
                 uint32_t *entries_read, uint32_t *total_entries, uint32_t *resume_handle)
{
    *buffer = NULL;
    *entries_read = 0;
    *total_entries = 0;
    return ERROR_BAD_NETPATH;
}

/* Nothing is ever allocated above, so there is nothing to free. */
int NetApiBufferFree(void *buffer)
{
    return NERR_Success;
}
