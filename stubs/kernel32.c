/*
 * Stand-in for the one kernel32 call SendHO makes off Windows: GetPrivateProfileString,
 * used by IniUtil.Read. Built by src/SendHO.csproj into the exe's folder as libkernel32.so,
 * where Mono finds it for [DllImport("kernel32")]. Mono passes the strings as UTF-8, so sizes
 * count bytes here.
 */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* Cuts white space from both ends of s in place and returns its new start. */
static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
    {
        s++;
    }
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
    {
        *--end = '\0';
    }
    return s;
}

/*
 * Copies the value of key in [section] of filePath (names compared without case, the first
 * match wins) or else def into retVal, cut to size - 1 bytes, and returns the bytes copied.
 */
int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char line[4096];
    const char *found = def != NULL ? def : "";
    int inSection = 0;
    size_t len;
    FILE *f = fopen(filePath, "r");

    if (f != NULL)
    {
        while (fgets(line, sizeof line, f) != NULL)
        {
            char *s = trim(line);
            char *eq;
            if (*s == '[')
            {
                char *close = strchr(s, ']');
                if (close != NULL)
                {
                    *close = '\0';
                    inSection = strcasecmp(trim(s + 1), section) == 0;
                }
                continue;
            }
            eq = strchr(s, '=');
            if (!inSection || *s == ';' || eq == NULL)
            {
                continue;
            }
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0)
            {
                found = trim(eq + 1);
                break;
            }
        }
    }
    if (size <= 0)
    {
        len = 0;
    }
    else
    {
        len = strlen(found);
        if (len > (size_t)size - 1)
        {
            len = (size_t)size - 1;
        }
        memcpy(retVal, found, len);
        retVal[len] = '\0';
    }
    if (f != NULL)
    {
        fclose(f);
    }
    return (int)len;
}
