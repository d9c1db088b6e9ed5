/*
 * Windows API stand-in: the functions of user32, kernel32, advapi32 and netapi32 that the library
 * calls through [DllImport], for Mono on Linux. InstallerUtilities.dll.config (beside the built
 * assembly) maps each of those DLL names to this library, libwinapi.so.
 *
 * - user32 SetForegroundWindow: there is no window manager to ask; it reports success.
 * - kernel32 Write/GetPrivateProfileStringW: a working profile-string API on INI files.
 * - advapi32 LookupAccountName and the LSA calls: the local security policy. Accounts are this
 *   machine's (getpwnam); a granted right is recorded as "account<TAB>right" in the file that
 *   INSTALLERUTILITIES_LSA_RIGHTS_FILE names (default /etc/lsa-rights).
 * - netapi32 NetShareEnum: the local server's shares are the entries of the folder that
 *   INSTALLERUTILITIES_SHARES_DIR names (default Samba's usershare folder).
 *
 * Strings from CharSet.Unicode imports arrive as UTF-16LE; CharSet.Auto ones as UTF-8. Where the
 * caller asks for SetLastError, Mono reads errno as the Win32 last error.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_LEVEL 124
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MR_MID_NOT_FOUND 317
#define ERROR_NONE_MAPPED 1332
#define STATUS_ACCESS_DENIED 0xC0000022u

/* ---- text helpers ---- */

static size_t utf16_length(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* UTF-16 (count units, or up to the null when count is (size_t)-1) to a new UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *s, size_t count)
{
    if (!s) return NULL;
    if (count == (size_t)-1) count = utf16_length(s);
    char *out = malloc(count * 3 + 1), *p = out;
    for (size_t i = 0; i < count; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (room for max units); returns the units written. */
static size_t utf8_to_utf16(const char *s, uint16_t *out, size_t max)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max) break;
            c -= 0x10000;
            out[n++] = 0xD800 + (c >> 10);
            out[n++] = 0xDC00 + (c & 0x3FF);
        } else {
            if (n + 1 > max) break;
            out[n++] = (uint16_t)c;
        }
    }
    return n;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

/* ---- user32 ---- */

int SetForegroundWindow(void *hWnd)
{
    (void)hWnd;
    return 1;
}

/* ---- kernel32: profile strings ---- */

typedef struct {
    char **lines;
    size_t count;
    const char *newline;
} ini_file;

static char *ini_path(const uint16_t *fileName)
{
    char *path = utf16_to_utf8(fileName, (size_t)-1);
    for (char *p = path; *p; p++)
        if (*p == '\\') *p = '/';
    return path;
}

/* Reads the file's lines without their line ends; a missing file reads as no lines. */
static void ini_read(const char *path, ini_file *ini)
{
    ini->lines = NULL;
    ini->count = 0;
    ini->newline = "\r\n";
    FILE *f = fopen(path, "rb");
    if (!f) return;
    char *line = NULL;
    size_t size = 0;
    ssize_t len;
    int sawLf = 0, sawCrLf = 0;
    while ((len = getline(&line, &size, f)) != -1) {
        if (len > 0 && line[len - 1] == '\n') {
            line[--len] = 0;
            if (len > 0 && line[len - 1] == '\r') { line[--len] = 0; sawCrLf = 1; } else sawLf = 1;
        }
        ini->lines = realloc(ini->lines, (ini->count + 1) * sizeof(char *));
        ini->lines[ini->count++] = strdup(line);
    }
    free(line);
    fclose(f);
    if (sawLf && !sawCrLf) ini->newline = "\n";
}

static void ini_free(ini_file *ini)
{
    for (size_t i = 0; i < ini->count; i++) free(ini->lines[i]);
    free(ini->lines);
}

/* The section name of a "[name]" line, trimmed into buf, or NULL for any other line. */
static const char *section_name(const char *line, char *buf, size_t size)
{
    snprintf(buf, size, "%s", line);
    char *s = trim(buf);
    char *close = strchr(s, ']');
    if (*s != '[' || !close) return NULL;
    *close = 0;
    return trim(s + 1);
}

/*
 * Finds the section (case ignored): *sectionLine is its header line, or -1; *end is the line after
 * its last non-blank line. Finds the key in it: the return is the key's line, or -1.
 */
static long ini_find(const ini_file *ini, const char *app, const char *key, long *sectionLine, size_t *end)
{
    char buf[1024];
    *sectionLine = -1;
    *end = ini->count;
    long keyLine = -1;
    for (size_t i = 0; i < ini->count; i++) {
        const char *name = section_name(ini->lines[i], buf, sizeof buf);
        if (name) {
            if (*sectionLine >= 0) break;
            if (strcasecmp(name, app) == 0) { *sectionLine = (long)i; *end = i + 1; }
            continue;
        }
        if (*sectionLine < 0) continue;
        snprintf(buf, sizeof buf, "%s", ini->lines[i]);
        if (*trim(buf)) *end = i + 1;
        char *eq = strchr(buf, '=');
        if (keyLine < 0 && eq) {
            *eq = 0;
            if (strcasecmp(trim(buf), key) == 0) keyLine = (long)i;
        }
    }
    return keyLine;
}

int WritePrivateProfileStringW(const uint16_t *appName, const uint16_t *keyName, const uint16_t *string, const uint16_t *fileName)
{
    char *path = ini_path(fileName);
    char *app = utf16_to_utf8(appName, (size_t)-1);
    char *key = utf16_to_utf8(keyName, (size_t)-1);
    char *value = utf16_to_utf8(string, (size_t)-1);
    ini_file ini;
    ini_read(path, &ini);

    long sectionLine;
    size_t end;
    long keyLine = ini_find(&ini, app, key, &sectionLine, &end);
    char *entry = malloc(strlen(key) + strlen(value) + 2);
    sprintf(entry, "%s=%s", key, value);

    int result = 0;
    FILE *f = fopen(path, "wb");
    if (f) {
        for (size_t i = 0; i < ini.count; i++) {
            if ((long)i == keyLine) {
                fprintf(f, "%s%s", entry, ini.newline);
                continue;
            }
            if (sectionLine >= 0 && keyLine < 0 && i == end)
                fprintf(f, "%s%s", entry, ini.newline);
            fprintf(f, "%s%s", ini.lines[i], ini.newline);
        }
        if (sectionLine >= 0 && keyLine < 0 && end == ini.count)
            fprintf(f, "%s%s", entry, ini.newline);
        if (sectionLine < 0)
            fprintf(f, "[%s]%s%s%s", app, ini.newline, entry, ini.newline);
        result = fclose(f) == 0;
    }
    ini_free(&ini);
    free(entry);
    free(path);
    free(app);
    free(key);
    free(value);
    return result;
}

int GetPrivateProfileStringW(const uint16_t *appName, const uint16_t *keyName, const uint16_t *defaultValue,
                             uint16_t *returned, int size, const uint16_t *fileName)
{
    if (size <= 0) return 0;
    char *path = ini_path(fileName);
    char *app = utf16_to_utf8(appName, (size_t)-1);
    char *key = utf16_to_utf8(keyName, (size_t)-1);
    char *fallback = utf16_to_utf8(defaultValue ? defaultValue : (const uint16_t *)u"", (size_t)-1);
    ini_file ini;
    ini_read(path, &ini);

    long sectionLine;
    size_t end;
    long keyLine = ini_find(&ini, app, key, &sectionLine, &end);
    const char *value = trim(fallback);
    if (keyLine >= 0) value = trim(strchr(ini.lines[keyLine], '=') + 1);

    size_t copied = utf8_to_utf16(value, returned, (size_t)size - 1);
    returned[copied] = 0;

    ini_free(&ini);
    free(path);
    free(app);
    free(key);
    free(fallback);
    return (int)copied;
}

/* ---- advapi32: accounts and the local security policy ---- */

/* A SID of this machine's account: S-1-5-21-<uid>. */
typedef struct {
    uint8_t revision;
    uint8_t subAuthorityCount;
    uint8_t authority[6];
    uint32_t subAuthority[2];
} account_sid;

typedef struct {
    uint16_t length;
    uint16_t maximumLength;
    uint16_t *buffer;
} lsa_unicode_string;

int LookupAccountName(const char *systemName, const char *accountName, void *sid, int *cbSid,
                      char *domainName, int *cchDomainName, int *use)
{
    (void)systemName;
    const char *slash = strrchr(accountName, '\\');
    struct passwd *account = getpwnam(slash ? slash + 1 : accountName);
    if (!account) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    char host[256] = "";
    gethostname(host, sizeof host - 1);
    int domainLength = (int)strlen(host);
    if (!sid || *cbSid < (int)sizeof(account_sid) || *cchDomainName < domainLength + 1) {
        *cbSid = sizeof(account_sid);
        *cchDomainName = domainLength + 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    account_sid value = { 1, 2, { 0, 0, 0, 0, 0, 5 }, { 21, (uint32_t)account->pw_uid } };
    memcpy(sid, &value, sizeof value);
    *cbSid = sizeof value;
    memcpy(domainName, host, domainLength + 1);
    *cchDomainName = domainLength;
    *use = 1; /* SidTypeUser */
    errno = 0;
    return 1;
}

int IsValidSid(const void *sid)
{
    const account_sid *value = sid;
    return value && value->revision == 1 && value->subAuthorityCount <= 15;
}

/* The SID's memory comes from Marshal.AllocHGlobal, which Mono takes from malloc. */
void FreeSid(void *sid)
{
    free(sid);
}

static int policy;

uint32_t LsaOpenPolicy(lsa_unicode_string *systemName, void *objectAttributes, int desiredAccess, void **policyHandle)
{
    (void)systemName;
    (void)objectAttributes;
    (void)desiredAccess;
    *policyHandle = &policy;
    return 0;
}

int LsaAddAccountRights(void *policyHandle, const void *accountSid, const lsa_unicode_string *userRights, int countOfRights)
{
    (void)policyHandle;
    const char *path = getenv("INSTALLERUTILITIES_LSA_RIGHTS_FILE");
    if (!path) path = "/etc/lsa-rights";
    struct passwd *account = getpwuid(((const account_sid *)accountSid)->subAuthority[1]);
    if (!account) return (int)STATUS_ACCESS_DENIED;

    for (int i = 0; i < countOfRights; i++) {
        char *right = utf16_to_utf8(userRights[i].buffer, userRights[i].length / 2);
        char *entry = malloc(strlen(account->pw_name) + strlen(right) + 2);
        sprintf(entry, "%s\t%s", account->pw_name, right);
        free(right);

        ini_file granted;
        ini_read(path, &granted);
        int present = 0;
        for (size_t j = 0; j < granted.count; j++)
            present |= strcmp(granted.lines[j], entry) == 0;
        ini_free(&granted);

        FILE *f = present ? NULL : fopen(path, "a");
        int failed = !present && (!f || fprintf(f, "%s\n", entry) < 0 || fclose(f) != 0);
        free(entry);
        if (failed) return (int)STATUS_ACCESS_DENIED;
    }
    return 0;
}

int LsaClose(void *objectHandle)
{
    (void)objectHandle;
    return 0;
}

int LsaNtStatusToWinError(int status)
{
    if (status == 0) return 0;
    if ((uint32_t)status == STATUS_ACCESS_DENIED) return ERROR_ACCESS_DENIED;
    return ERROR_MR_MID_NOT_FOUND;
}

/* ---- netapi32: the local server's shares ---- */

int NetShareEnum(const uint16_t *serverName, int level, void **bufPtr, int prefMaxLen,
                 int *entriesRead, int *totalEntries, int *resumeHandle)
{
    (void)serverName;
    (void)prefMaxLen;
    (void)resumeHandle;
    *bufPtr = NULL;
    *entriesRead = *totalEntries = 0;
    if (level != 0) return ERROR_INVALID_LEVEL;

    const char *folder = getenv("INSTALLERUTILITIES_SHARES_DIR");
    if (!folder) folder = "/var/lib/samba/usershares";
    DIR *dir = opendir(folder);
    if (!dir) return errno == ENOENT ? 0 : ERROR_ACCESS_DENIED;

    /* SHARE_INFO_0 array (one name pointer each), followed by the UTF-16 names. */
    char **names = NULL;
    size_t count = 0, units = 0;
    struct dirent *entry;
    while ((entry = readdir(dir))) {
        if (entry->d_name[0] == '.') continue;
        names = realloc(names, (count + 1) * sizeof(char *));
        names[count++] = strdup(entry->d_name);
        units += strlen(entry->d_name) + 1;
    }
    closedir(dir);

    uint16_t **info = malloc(count * sizeof(uint16_t *) + units * sizeof(uint16_t) + 1);
    uint16_t *text = (uint16_t *)(info + count);
    for (size_t i = 0; i < count; i++) {
        info[i] = text;
        text += utf8_to_utf16(names[i], text, strlen(names[i]));
        *text++ = 0;
        free(names[i]);
    }
    free(names);
    *bufPtr = info;
    *entriesRead = *totalEntries = (int)count;
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}
