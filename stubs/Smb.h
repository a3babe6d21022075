/*
 * Shared by the stand-ins for Netapi32.dll and Mpr.dll: they hand the Windows network calls on to
 * Samba's client library, libsmbclient. Logins are anonymous, calls from the program's threads are
 * serialized by one lock, which libNetapi32.so holds and libMpr.so links to, and strings cross to
 * the program as UTF-16, as Mono marshals CharSet.Unicode.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <iconv.h>
#include <libsmbclient.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_BAD_NETPATH 53

typedef uint16_t wchar16;

/* One entry of a listing, as libsmbclient gives it: its type (SMBC_WORKGROUP, SMBC_FILE_SHARE, …),
   name and comment, in UTF-8. */
struct smb_entry {
    unsigned int type;
    char *name;
    char *comment;
};

struct smb_listing {
    size_t count;
    struct smb_entry *entries;
};

extern pthread_mutex_t smb_lock;

/* No name or password is handed to the library, so it logs in anonymously. */
static void smb_anonymous(const char *server, const char *share, char *workgroup, int workgroup_length, char *user,
                          int user_length, char *password, int password_length)
{
}

/* Lists the entries at url, adding them to listing; returns 0, or the errno of the failure. */
static int smb_list(const char *url, struct smb_listing *listing)
{
    struct smbc_dirent *entry;
    int directory = -1, error;

    pthread_mutex_lock(&smb_lock);
    if (smbc_init(smb_anonymous, 0) == 0)
        directory = smbc_opendir(url);
    error = directory < 0 ? errno : 0;
    while (directory >= 0 && (entry = smbc_readdir(directory)) != NULL) {
        listing->entries = realloc(listing->entries, (listing->count + 1) * sizeof *listing->entries);
        listing->entries[listing->count++] = (struct smb_entry){ entry->smbc_type, strdup(entry->name),
                                                                 strdup(entry->comment ? entry->comment : "") };
    }
    if (directory >= 0)
        smbc_closedir(directory);
    pthread_mutex_unlock(&smb_lock);
    return error;
}

static void smb_free(struct smb_listing *listing)
{
    for (size_t index = 0; index < listing->count; index++) {
        free(listing->entries[index].name);
        free(listing->entries[index].comment);
    }
    free(listing->entries);
}

/* The Windows error for a failed listing's errno. */
static int smb_error(int error)
{
    return error == EACCES || error == EPERM ? ERROR_ACCESS_DENIED : ERROR_BAD_NETPATH;
}

/* Converts size bytes of text with iconv into out, which has room for them, ends it with a two-byte
   terminator and returns the end of what it wrote. */
static char *smb_convert(const char *to, const char *from, const char *text, size_t size, char *out, size_t room)
{
    iconv_t converter = iconv_open(to, from);
    char *in = (char *)text;
    iconv(converter, &in, &size, &out, &room);
    iconv_close(converter);
    memset(out, 0, 2);
    return out + 2;
}

/* The bytes that smb_put needs at the most for text. */
static size_t smb_utf16_size(const char *text)
{
    return 2 * (strlen(text) + 1);
}

/* Writes text as UTF-16 at *out, which has smb_utf16_size(text) bytes of room, moves *out past it and
   returns where it starts. */
static wchar16 *smb_put(char **out, const char *text)
{
    wchar16 *start = (wchar16 *)*out;
    *out = smb_convert("UTF-16LE", "UTF-8", text, strlen(text), *out, smb_utf16_size(text) - 2);
    return start;
}

/* The URL smb://name/ for the server name \\name, or NULL for anything but a plain server name.
   The caller frees it. */
static char *smb_server_url(const wchar16 *server)
{
    size_t length = 0;
    char *url;

    if (server == NULL)
        return NULL;
    if (server[0] == '\\' && server[1] == '\\')
        server += 2;
    for (; server[length] != 0; length++)
        if (server[length] == '\\' || server[length] == '/')
            return NULL;
    if (length == 0)
        return NULL;
    url = malloc(3 * length + 10);
    strcpy(url, "smb://");
    smb_convert("UTF-8", "UTF-16LE", (const char *)server, 2 * length, url + 6, 3 * length);
    strcat(url, "/");
    return url;
}
