/* Stand-in for the Windows API calls used by ProcessSidUtil (advapi32/kernel32), for Mono on Linux. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define TOKEN_USER_CLASS 1

/* What OpenProcess and OpenProcessToken hand out: the process and the uid that owns it. */
struct handle {
    int is_token;
    int32_t pid;
    uid_t uid;
};

/* SID_AND_ATTRIBUTES / TOKEN_USER with natural alignment, as the C# struct is marshalled. */
struct token_user {
    void *sid;
    uint32_t attributes;
};

/* Binary SID with two sub-authorities: S-1-22-1-<uid>. */
struct sid {
    uint8_t revision;
    uint8_t sub_authority_count;
    uint8_t identifier_authority[6];
    uint32_t sub_authority[2];
};

static struct handle *new_handle(int is_token, int32_t pid, uid_t uid)
{
    struct handle *h = malloc(sizeof(*h));

    if (h != NULL) {
        h->is_token = is_token;
        h->pid = pid;
        h->uid = uid;
    }
    return h;
}

void *OpenProcess(uint32_t desired_access, int inherit_handle, int32_t pid)
{
    char path[32];
    struct stat st;
    struct handle *h = NULL;

    (void)desired_access;
    (void)inherit_handle;
    snprintf(path, sizeof(path), "/proc/%d", (int)pid);
    if (pid > 0 && stat(path, &st) == 0)
        h = new_handle(0, pid, st.st_uid);
    errno = h != NULL ? 0 : ERROR_INVALID_PARAMETER;
    return h;
}

int OpenProcessToken(void *process_handle, int32_t desired_access, void **token_handle)
{
    struct handle *process = process_handle;
    struct handle *token = NULL;

    (void)desired_access;
    if (process != NULL && token_handle != NULL)
        token = new_handle(1, process->pid, process->uid);
    if (token != NULL)
        *token_handle = token;
    errno = token != NULL ? 0 : ERROR_INVALID_HANDLE;
    return token != NULL;
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}

int GetTokenInformation(void *token_handle, int info_class, void *buffer, int32_t length,
                        int32_t *return_length)
{
    struct handle *token = token_handle;
    struct token_user user;
    struct sid sid;
    int32_t needed = (int32_t)(sizeof(user) + sizeof(sid));

    if (token == NULL || !token->is_token) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (info_class != TOKEN_USER_CLASS || return_length == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *return_length = needed;
    if (buffer == NULL || length < needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(&sid, 0, sizeof(sid));
    sid.revision = 1;
    sid.sub_authority_count = 2;
    sid.identifier_authority[5] = 22;
    sid.sub_authority[0] = 1;
    sid.sub_authority[1] = (uint32_t)token->uid;
    user.sid = (char *)buffer + sizeof(user);
    user.attributes = 0;
    memcpy(buffer, &user, sizeof(user));
    memcpy(user.sid, &sid, sizeof(sid));
    errno = 0;
    return 1;
}
