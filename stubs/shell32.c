/* Stand-in for Windows' shell32.dll, built as libshell32.so beside Reg.exe when not on Windows:
   SHGetSpecialFolderPath for CSIDL_SYSTEMX86 (0x29) answers <SystemRoot>/SysWOW64. */
#include <stdio.h>
#include <stdlib.h>

int SHGetSpecialFolderPath(void *owner, char *path, int folder, int create)
{
    const char *root = getenv("SystemRoot");
    if (folder != 0x29 || root == NULL)
    {
        return 0;
    }
    snprintf(path, 260, "%s/SysWOW64", root);
    return 1;
}
