/* Stand-in for the SD card reader library libRdCIDinfo: the CID comes from the disk table (STUB_DISKS, default
   /tmp/stub-disks; lines "diskN<TAB>CID(32 hex)<TAB>size<TAB>mount path"). Not the real reader. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* disk<disknum> が表にあれば CID 16 バイトを cid へ、retryCnt[0] = 0、1 を返す。なければ 0 */
int ATPSDCid(int disknum, unsigned char *cid, unsigned int *retryCnt, unsigned char *controller)
{
    const char *table = getenv("STUB_DISKS");
    FILE *f = fopen(table && *table ? table : "/tmp/stub-disks", "r");
    char line[4096], key[32];
    int found = 0;
    if (!f) return 0;
    snprintf(key, sizeof key, "disk%d\t", disknum);
    while (!found && fgets(line, sizeof line, f)) {
        if (strncmp(line, key, strlen(key)) != 0) continue;
        for (int i = 0; i < 16; i++) {
            unsigned int b = 0;
            sscanf(line + strlen(key) + 2 * i, "%2x", &b);
            cid[i] = (unsigned char)b;
        }
        retryCnt[0] = 0;
        found = 1;
    }
    fclose(f);
    return found;
}
