/* Stand-in for shell32.dll's SHGetFolderPath off Windows: the two all-users folders that the
   program asks for, found from the ProgramData and PUBLIC settings as Windows sets them. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define MAX_PATH 260

int SHGetFolderPath(void *hwndOwner, int nFolder, void *hToken, unsigned dwFlags, char *pszPath)
{
    char path[MAX_PATH];
    const char *name = nFolder == 0x0017 ? "ProgramData" : nFolder == 0x0019 ? "PUBLIC" : NULL;
    const char *base = name ? getenv(name) : NULL;
    const char *rest = nFolder == 0x0017 ? "/Microsoft/Windows/Start Menu" : "/Desktop";
    int n;

    if (!base)
        return E_FAIL;
    n = snprintf(path, sizeof path, "%s%s", base, rest);
    if (n < 0 || n >= MAX_PATH)
        return E_FAIL;
    strcpy(pszPath, path);
    return S_OK;
}
