/* Stand-in for Windows DLLs under Mono on Linux (tests and the example only).
 * wininet.dll: InternetGetCookieEx returns the cookies of the browser stand-in's jar
 * ($HOME/.standin-browser/cookies.txt, curl's format) whose host matches the URL's host. Mono
 * passes the strings as UTF-8 here (CharSet.Auto).
 * advapi32.dll: CredReadW/CredWriteW/CredDeleteW keep generic credentials in
 * $HOME/.standin-credentials, a line each: type, target, user name and blob in hex; CredFree frees
 * what CredReadW hands back.
 * credui.dll: the prompts read a user name and a password from standard input, a line each;
 * ole32.dll: CoTaskMemFree frees the buffer CredUIPromptForWindowsCredentials packs. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int InternetGetCookieEx(const char *url, const char *name, char *data, int *size, int flags, void *reserved)
{
    char path[4096], line[8192], host[1024] = "", out[16384] = "";
    const char *h = strstr(url, "://");
    size_t n;
    FILE *jar;
    if (h == NULL || size == NULL)
        return 0;
    h += 3;
    n = strcspn(h, ":/?#");
    if (n >= sizeof host)
        return 0;
    memcpy(host, h, n);
    host[n] = 0;
    snprintf(path, sizeof path, "%s/.standin-browser/cookies.txt", getenv("HOME") ? getenv("HOME") : ".");
    jar = fopen(path, "r");
    if (jar == NULL)
    {
        *size = 0;
        return 0;
    }
    while (fgets(line, sizeof line, jar))
    {
        /* domain, subdomains, path, secure, expiry, name, value; "#HttpOnly_" marks HttpOnly. */
        char *f[7], *p = line, *save = NULL;
        int i;
        if (strncmp(p, "#HttpOnly_", 10) == 0)
            p += 10;
        else if (*p == '#' || *p == '\n')
            continue;
        for (i = 0; i < 7 && (f[i] = strtok_r(i ? NULL : p, "\t\r\n", &save)) != NULL; i++)
            ;
        if (i < 7 || strcmp(f[0][0] == '.' ? f[0] + 1 : f[0], host) != 0)
            continue;
        if (name != NULL && strcmp(name, f[5]) != 0)
            continue;
        if (strlen(out) + strlen(f[5]) + strlen(f[6]) + 4 >= sizeof out)
            break;
        if (*out)
            strcat(out, "; ");
        strcat(strcat(strcat(out, f[5]), "="), f[6]);
    }
    fclose(jar);
    n = strlen(out) + 1;
    if (n == 1)
    {
        *size = 0;
        return 0;
    }
    if (data == NULL || (size_t)*size < n)
    {
        *size = (int)n;
        return 0;
    }
    memcpy(data, out, n);
    *size = (int)n;
    return 1;
}

/* The layout of CREDENTIALW as the managed CREDENTIAL struct declares it. */
typedef struct
{
    uint32_t flags, type;
    uint16_t *targetName, *comment;
    uint32_t lastWrittenLow, lastWrittenHigh;
    uint32_t credentialBlobSize;
    uint8_t *credentialBlob;
    uint32_t persist, attributeCount;
    void *attributes;
    uint16_t *targetAlias, *userName;
} CREDENTIALW;

static size_t wlen(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

static void hex(char *out, const void *data, size_t n)
{
    size_t i;
    for (i = 0; i < n; i++)
        sprintf(out + 2 * i, "%02x", ((const uint8_t *)data)[i]);
    out[2 * n] = 0;
}

/* Decodes hex into a new buffer with two zero bytes after it, so that text ends as UTF-16. */
static uint8_t *unhex(const char *s, uint32_t *n)
{
    size_t i, len = strlen(s) / 2;
    uint8_t *b = calloc(len + 2, 1);
    for (i = 0; i < len; i++)
        sscanf(s + 2 * i, "%2hhx", &b[i]);
    if (n)
        *n = (uint32_t)len;
    return b;
}

/* The hex of UTF-16 text, without its zero, in a new string. */
static char *hexw(const uint16_t *s)
{
    char *out = malloc(wlen(s) * 4 + 1);
    hex(out, s, wlen(s) * 2);
    return out;
}

static void store_path(char *path, size_t n)
{
    snprintf(path, n, "%s/.standin-credentials", getenv("HOME") ? getenv("HOME") : ".");
}

/* Looks for the entry of this type and target. With found, hands back the rest of its line; without,
 * rewrites the store without it. Returns whether it was there. */
static int store_scan(const uint16_t *target, uint32_t type, char **found)
{
    char path[4096], tmp[4112], *key, *t = hexw(target), *line = NULL;
    size_t cap = 0, klen;
    int had = 0;
    FILE *in, *out;
    store_path(path, sizeof path);
    snprintf(tmp, sizeof tmp, "%s.new", path);
    key = malloc(strlen(t) + 16);
    sprintf(key, "%u %s ", type, t);
    klen = strlen(key);
    in = fopen(path, "r");
    out = found ? NULL : fopen(tmp, "w");
    while (in && getline(&line, &cap, in) > 0)
    {
        if (strncmp(line, key, klen) == 0)
        {
            had = 1;
            if (found)
                *found = strdup(line + klen);
        }
        else if (out)
            fputs(line, out);
    }
    free(line);
    free(key);
    free(t);
    if (in)
        fclose(in);
    if (out)
    {
        fclose(out);
        rename(tmp, path);
    }
    return had;
}

int CredReadW(const uint16_t *target, uint32_t type, int flags, CREDENTIALW **credential)
{
    char *rest = NULL, *user, *blob;
    CREDENTIALW *c;
    *credential = NULL;
    if (!store_scan(target, type, &rest))
        return 0;
    user = strtok(rest, " \n");
    blob = strtok(NULL, " \n");
    c = calloc(1, sizeof *c);
    c->type = type;
    c->targetName = malloc(wlen(target) * 2 + 2);
    memcpy(c->targetName, target, wlen(target) * 2 + 2);
    c->userName = (uint16_t *)unhex(user ? user : "", NULL);
    c->credentialBlob = unhex(blob ? blob : "", &c->credentialBlobSize);
    free(rest);
    *credential = c;
    return 1;
}

int CredWriteW(const CREDENTIALW *c, uint32_t flags)
{
    char path[4096], *target, *user, *blob;
    FILE *f;
    store_scan(c->targetName, c->type, NULL);
    store_path(path, sizeof path);
    f = fopen(path, "a");
    if (f == NULL)
        return 0;
    target = hexw(c->targetName);
    user = hexw(c->userName);
    blob = malloc(c->credentialBlobSize * 2 + 1);
    hex(blob, c->credentialBlob, c->credentialBlobSize);
    fprintf(f, "%u %s %s %s\n", c->type, target, user, blob);
    free(target);
    free(user);
    free(blob);
    fclose(f);
    return 1;
}

int CredDeleteW(const uint16_t *target, uint32_t type, int flags)
{
    return store_scan(target, type, NULL);
}

void CredFree(CREDENTIALW *c)
{
    if (c == NULL)
        return;
    free(c->targetName);
    free(c->userName);
    free(c->credentialBlob);
    free(c);
}

/* Reads one line of standard input after a prompt on standard error; 0 at its end. */
static int ask(const char *prompt, char *buf, size_t n)
{
    fprintf(stderr, "%s", prompt);
    if (fgets(buf, (int)n, stdin) == NULL)
        return 0;
    buf[strcspn(buf, "\r\n")] = 0;
    return 1;
}

int CredUIPromptForCredentials(void *info, const char *target, void *reserved, int error, char *user, int maxUser,
                               char *password, int maxPassword, int *save, int flags)
{
    char u[256], p[256];
    if (!ask("proxy user name: ", u, sizeof u) || !ask("proxy password: ", p, sizeof p))
        return 1223; /* ERROR_CANCELLED */
    snprintf(user, maxUser, "%s", u);
    snprintf(password, maxPassword, "%s", p);
    return 0;
}

/* UTF-8 to UTF-16 for the Basic Multilingual Plane; returns the units written, the zero included. */
static size_t widen(const char *s, uint16_t *out)
{
    size_t n = 0;
    const uint8_t *p = (const uint8_t *)s;
    while (*p)
    {
        if (*p < 0x80)
            out[n++] = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1])
            out[n++] = (uint16_t)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F)), p += 2;
        else if ((*p & 0xF0) == 0xE0 && p[1] && p[2])
            out[n++] = (uint16_t)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)), p += 3;
        else
            p++;
    }
    out[n++] = 0;
    return n;
}

/* The packed buffer holds the user name and the password as UTF-16, each ending in a zero. */
uint32_t CredUIPromptForWindowsCredentials(void *info, int error, uint32_t *package, void *in, uint32_t inSize,
                                           void **out, uint32_t *outSize, int *save, int flags)
{
    char u[256], p[256];
    uint16_t *buf;
    size_t n;
    *out = NULL;
    *outSize = 0;
    if (!ask("proxy user name: ", u, sizeof u) || !ask("proxy password: ", p, sizeof p))
        return 1223; /* ERROR_CANCELLED */
    buf = malloc((strlen(u) + strlen(p) + 2) * 2);
    n = widen(u, buf);
    n += widen(p, buf + n);
    *out = buf;
    *outSize = (uint32_t)(n * 2);
    return 0;
}

static int copy_out(const uint16_t *s, uint16_t *to, int *max)
{
    int n = (int)wlen(s) + 1;
    if (to == NULL || *max < n)
    {
        *max = n;
        return 0;
    }
    memcpy(to, s, n * 2);
    *max = n;
    return 1;
}

int CredUnPackAuthenticationBuffer(int flags, const uint16_t *buf, uint32_t size, uint16_t *user, int *maxUser,
                                   uint16_t *domain, int *maxDomain, uint16_t *password, int *maxPassword)
{
    static const uint16_t none[1] = {0};
    const uint16_t *pw;
    if (buf == NULL || size < 4)
        return 0;
    pw = buf + wlen(buf) + 1;
    return copy_out(buf, user, maxUser) & copy_out(none, domain, maxDomain) & copy_out(pw, password, maxPassword);
}

void CoTaskMemFree(void *p)
{
    free(p);
}
