/*
 * Stand-in for the Windows network provider API's Mpr.dll, built as libMpr.so so that Mono
 * resolves the program's DllImport("Mpr.dll") on machines without Windows. It hands the
 * enumeration of a server's file shares on to Samba's client library (see Smb.h).
 */
#include "Smb.h"

#define NO_ERROR 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define RESOURCE_GLOBALNET 2
#define RESOURCETYPE_DISK 1
#define RESOURCEDISPLAYTYPE_SHARE 3
#define RESOURCEUSAGE_CONNECTABLE 1

typedef struct {
    uint32_t scope;
    uint32_t type;
    uint32_t display_type;
    uint32_t usage;
    wchar16 *local_name;
    wchar16 *remote_name;
    wchar16 *comment;
    wchar16 *provider;
} NETRESOURCEW;

/* An open enumeration: the listing of smb://name/ and the next entry to hand out. */
struct enumeration {
    char *url;
    struct smb_listing listing;
    size_t next;
};

/* Opens the listing of smb://name/ for the resource whose remote name is \\name. */
int WNetOpenEnum(uint32_t scope, uint32_t type, uint32_t usage, NETRESOURCEW *resource, void **handle)
{
    struct enumeration *enumeration;
    char *url = resource == NULL ? NULL : smb_server_url(resource->remote_name);
    int error;

    *handle = NULL;
    if (url == NULL)
        return ERROR_BAD_NETPATH;
    enumeration = calloc(1, sizeof *enumeration);
    enumeration->url = url;
    error = smb_list(url, &enumeration->listing);
    if (error != 0) {
        smb_free(&enumeration->listing);
        free(enumeration);
        free(url);
        return smb_error(error);
    }
    *handle = enumeration;
    return NO_ERROR;
}

/* Fills the buffer with as many of the next file shares as fit, up to *entry_count, as entries at its
   start whose remote names, \\name\share, stand at its end. */
int WNetEnumResource(void *handle, uint32_t *entry_count, void *buffer, uint32_t *buffer_size)
{
    struct enumeration *enumeration = handle;
    NETRESOURCEW *resources = buffer;
    char *strings = (char *)buffer + *buffer_size, *remote;
    size_t host_length = strlen(enumeration->url) - strlen("smb:///");
    uint32_t count = 0;

    for (; enumeration->next < enumeration->listing.count && count < *entry_count; enumeration->next++) {
        const struct smb_entry *share = &enumeration->listing.entries[enumeration->next];
        if (share->type != SMBC_FILE_SHARE)
            continue;
        if (asprintf(&remote, "\\\\%.*s\\%s", (int)host_length, enumeration->url + strlen("smb://"), share->name) < 0)
            break;
        size_t size = smb_utf16_size(remote);
        if ((char *)(resources + count + 1) + size > strings) {
            free(remote);
            if (count > 0)
                break;
            *buffer_size = (uint32_t)(sizeof *resources + size);
            return ERROR_MORE_DATA;
        }
        strings -= size;
        char *text = strings;
        resources[count++] = (NETRESOURCEW){ RESOURCE_GLOBALNET, RESOURCETYPE_DISK, RESOURCEDISPLAYTYPE_SHARE,
                                             RESOURCEUSAGE_CONNECTABLE, NULL, smb_put(&text, remote), NULL, NULL };
        free(remote);
    }
    *entry_count = count;
    return count > 0 ? NO_ERROR : ERROR_NO_MORE_ITEMS;
}

/* Closes the listing. */
int WNetCloseEnum(void *handle)
{
    struct enumeration *enumeration = handle;
    if (enumeration != NULL) {
        smb_free(&enumeration->listing);
        free(enumeration->url);
        free(enumeration);
    }
    return NO_ERROR;
}
