/* Stand-in for wininet.dll's cookie store under Mono on Linux: InternetGetCookieEx returns the
 * cookies of the browser stand-in's jar ($HOME/.standin-browser/cookies.txt, curl's format) whose
 * host matches the URL's host. Mono passes the strings as UTF-8 here (CharSet.Auto). */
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
