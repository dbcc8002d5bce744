/*
 * Stand-in for the one gdi32.dll call that FontResourceMap makes, AddFontMemResourceEx, which Mono's
 * libgdiplus does not export. Built into libgdi32.so beside TDA.Update.exe and mapped for gdi32.dll
 * by the dllmap in App.config. Like the real call it makes the font in memory available to this
 * process by its family name: it keeps the bytes in a file named after their checksum under
 * /tmp/gdi32-fonts and adds that file to the process's fontconfig set, which libgdiplus draws from.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

void *AddFontMemResourceEx(void *font, uint32_t size, void *reserved, uint32_t *fonts)
{
    const unsigned char *data = font;
    uint32_t checksum = 2166136261u;
    char path[64];
    FILE *file;
    void *fontconfig = dlopen("libfontconfig.so.1", RTLD_NOW);
    int (*addFile)(void *, const char *) = fontconfig ? (int (*)(void *, const char *))dlsym(fontconfig, "FcConfigAppFontAddFile") : NULL;

    for (uint32_t i = 0; i < size; i++)
        checksum = (checksum ^ data[i]) * 16777619u;
    mkdir("/tmp/gdi32-fonts", 0755);
    snprintf(path, sizeof path, "/tmp/gdi32-fonts/%08x-%u.ttf", checksum, size);
    if (access(path, R_OK) != 0 && (file = fopen(path, "wb")) != NULL)
    {
        fwrite(data, 1, size, file);
        fclose(file);
    }

    *fonts = addFile != NULL && addFile(NULL, path) ? 1 : 0;
    return *fonts ? font : NULL;
}
