/*
 * Stand-in for the one gdi32.dll call that FontResourceMap makes, AddFontMemResourceEx, which Mono's
 * libgdiplus does not export. Built into libgdi32.so beside TDA.Update.exe and mapped for gdi32.dll
 * by the dllmap in App.config. It checks that the memory holds a TrueType or OpenType font and counts
 * it; the fonts themselves are drawn through the PrivateFontCollection.
 */
#include <stdint.h>
#include <string.h>

void *AddFontMemResourceEx(void *font, uint32_t size, void *reserved, uint32_t *fonts)
{
    int isFont = size >= 4 && (memcmp(font, "\0\1\0\0", 4) == 0 || memcmp(font, "OTTO", 4) == 0 || memcmp(font, "true", 4) == 0);

    *fonts = isFont ? 1 : 0;
    return isFont ? font : NULL;
}
