/*
 * Stand-in for the Windows network API's Netapi32.dll, built as libNetapi32.so so that Mono
 * resolves the program's DllImport("Netapi32.dll") on machines without Windows. It hands the calls
 * that the program makes on to Samba's client library (see Smb.h): a server's shares and the
 * servers of the workgroups that the network browses.
 */
#include "Smb.h"

#define NERR_Success 0
#define ERROR_NO_BROWSER_SERVERS_FOUND 6118
#define STYPE_SPECIAL 0x80000000u
#define PLATFORM_ID_NT 500

pthread_mutex_t smb_lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct {
    wchar16 *name;
    uint32_t type;
    wchar16 *remark;
} SHARE_INFO_1;

typedef struct {
    uint32_t platform_id;
    wchar16 *name;
    uint32_t version_major;
    uint32_t version_minor;
    uint32_t type;
    wchar16 *comment;
} SERVER_INFO_101;

/* One allocation, for NetApiBufferFree, with room for count entries of entry_size bytes followed by
   the names and comments of the listing's entries of the given types. */
static void *allocate(const struct smb_listing *listing, unsigned int first_type, unsigned int last_type,
                      size_t entry_size, size_t *count)
{
    size_t text = 0;
    *count = 0;
    for (size_t index = 0; index < listing->count; index++) {
        const struct smb_entry *entry = &listing->entries[index];
        if (entry->type < first_type || entry->type > last_type)
            continue;
        ++*count;
        text += smb_utf16_size(entry->name) + smb_utf16_size(entry->comment);
    }
    return malloc(*count * entry_size + text);
}

/* Level 1: the shares of \\name, from smb://name/. The share type is the base type (disk, printer,
   device, IPC), with STYPE_SPECIAL for a name that ends in '$'. */
int NetShareEnum(const wchar16 *server_name, uint32_t level, void **buffer, uint32_t preferred_maximum_length,
                 uint32_t *entries_read, uint32_t *total_entries, uint32_t *resume_handle)
{
    struct smb_listing listing = { 0 };
    char *url = smb_server_url(server_name), *text;
    size_t count, written = 0;
    int error;

    *buffer = NULL;
    *entries_read = *total_entries = 0;
    if (url == NULL)
        return ERROR_BAD_NETPATH;
    error = smb_list(url, &listing);
    free(url);
    if (error != 0) {
        smb_free(&listing);
        return smb_error(error);
    }

    SHARE_INFO_1 *shares = allocate(&listing, SMBC_FILE_SHARE, SMBC_IPC_SHARE, sizeof *shares, &count);
    text = (char *)(shares + count);
    for (size_t index = 0; index < listing.count; index++) {
        const struct smb_entry *entry = &listing.entries[index];
        if (entry->type < SMBC_FILE_SHARE || entry->type > SMBC_IPC_SHARE)
            continue;
        size_t length = strlen(entry->name);
        shares[written].name = smb_put(&text, entry->name);
        shares[written].type = (entry->type - SMBC_FILE_SHARE) | (length > 0 && entry->name[length - 1] == '$' ? STYPE_SPECIAL : 0);
        shares[written++].remark = smb_put(&text, entry->comment);
    }
    smb_free(&listing);
    *buffer = shares;
    *entries_read = *total_entries = (uint32_t)count;
    return NERR_Success;
}

/* Level 101: the servers in each workgroup at smb://, from smb://WORKGROUP/. */
int NetServerEnum(const wchar16 *server_name, uint32_t level, void **buffer, uint32_t preferred_maximum_length,
                  uint32_t *entries_read, uint32_t *total_entries, uint32_t server_type, const wchar16 *domain,
                  void **resume_handle)
{
    struct smb_listing workgroups = { 0 }, servers = { 0 };
    char *text;
    size_t count, written = 0;
    int error = smb_list("smb://", &workgroups);

    *buffer = NULL;
    *entries_read = *total_entries = 0;
    for (size_t index = 0; error == 0 && index < workgroups.count; index++) {
        if (workgroups.entries[index].type != SMBC_WORKGROUP)
            continue;
        char *url;
        if (asprintf(&url, "smb://%s/", workgroups.entries[index].name) < 0)
            break;
        error = smb_list(url, &servers);
        free(url);
    }
    smb_free(&workgroups);
    if (error != 0) {
        smb_free(&servers);
        return ERROR_NO_BROWSER_SERVERS_FOUND;
    }

    SERVER_INFO_101 *infos = allocate(&servers, SMBC_SERVER, SMBC_SERVER, sizeof *infos, &count);
    text = (char *)(infos + count);
    for (size_t index = 0; index < servers.count; index++) {
        const struct smb_entry *entry = &servers.entries[index];
        if (entry->type != SMBC_SERVER)
            continue;
        infos[written] = (SERVER_INFO_101){ PLATFORM_ID_NT, smb_put(&text, entry->name), 0, 0, 0, NULL };
        infos[written++].comment = smb_put(&text, entry->comment);
    }
    smb_free(&servers);
    *buffer = infos;
    *entries_read = *total_entries = (uint32_t)count;
    return NERR_Success;
}

/* Releases a buffer that NetShareEnum or NetServerEnum returned. */
int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
