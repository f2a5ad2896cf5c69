/* Stand-in for the one Windows kernel32 function SIMS Client calls (ReadINI):
 * GetPrivateProfileString copies the value of key= in [section] of the INI file into retVal,
 * else the default, and returns its length. Section and key names ignore case, as on Windows.
 * Built as libkernel32.so, which Mono finds for [DllImport("kernel32")] beside the exe or on LD_LIBRARY_PATH. */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s)) s++;
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retVal, int size, const char *filePath)
{
    char line[4096], current[4096] = "", value[4096];
    const char *result = def ? def : "";
    FILE *file = fopen(filePath, "r");

    while (file && fgets(line, sizeof line, file)) {
        char *text = trim(line), *end;
        if (*text == '[' && (end = strchr(text, ']'))) {
            *end = '\0';
            snprintf(current, sizeof current, "%s", trim(text + 1));
        } else if (strcasecmp(current, section) == 0 && (end = strchr(text, '='))) {
            *end = '\0';
            if (strcasecmp(trim(text), key) == 0) {
                snprintf(value, sizeof value, "%s", trim(end + 1));
                result = value;
                break;
            }
        }
    }
    if (file) fclose(file);
    if (size <= 0) return 0;
    snprintf(retVal, size, "%s", result);
    return (int)strlen(retVal);
}
