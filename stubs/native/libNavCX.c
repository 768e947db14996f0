/* Stand-in for the navigation copy-guard library libNavCX: only the check the program calls. Not the real library. */

/* LCINFO.KWI の先頭 16 バイト(VIN 領域)がすべて 0 なら 0、それ以外は 1 */
int fs_nav_SDCpyGrdInitChk(const unsigned char *code)
{
    for (int i = 0; i < 16; i++)
        if (code[i] != 0) return 1;
    return 0;
}
