/*
 * Stand-in for two Windows API functions that Setup.exe calls through DllImport, for running it
 * under Mono on Linux (Setup.exe.config maps msi.dll and kernel32.dll to this library):
 * - msi.dll MsiQueryProductState: answers from the product records that the msiexec stand-in
 *   (stubs/msiexec) writes, one file per product code in its state folder.
 * - kernel32.dll GetLongPathName: resolves the path on the real file system with realpath.
 * Strings are UTF-16, as Mono marshals CharSet.Unicode.
 */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define INSTALLSTATE_UNKNOWN -1
#define INSTALLSTATE_DEFAULT 5

static void to_utf8(const uint16_t *text, char *out, size_t size) {
    size_t used = 0;
    for (; *text && used + 4 < size; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) out[used++] = (char)c;
        else if (c < 0x800) { out[used++] = 0xC0 | (c >> 6); out[used++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[used++] = 0xE0 | (c >> 12); out[used++] = 0x80 | ((c >> 6) & 0x3F);
            out[used++] = 0x80 | (c & 0x3F); }
        else { out[used++] = 0xF0 | (c >> 18); out[used++] = 0x80 | ((c >> 12) & 0x3F);
            out[used++] = 0x80 | ((c >> 6) & 0x3F); out[used++] = 0x80 | (c & 0x3F); }
    }
    out[used] = 0;
}

static size_t to_utf16(const char *text, uint16_t *out, size_t size) {
    size_t used = 0;
    const unsigned char *p = (const unsigned char *)text;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) {
            if (out && used + 1 < size) { out[used] = 0xD800 + ((c - 0x10000) >> 10); out[used + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            used += 2;
        } else { if (out && used < size) out[used] = (uint16_t)c; used++; }
    }
    return used;
}

/* The msiexec stand-in's state folder: MSI_STANDIN_STATE, else ~/.local/share/msi-standin. */
static void state_file(const char *product, char *out, size_t size) {
    const char *state = getenv("MSI_STANDIN_STATE");
    if (state && *state) snprintf(out, size, "%s/%s", state, product);
    else snprintf(out, size, "%s/.local/share/msi-standin/%s", getenv("HOME") ? getenv("HOME") : "", product);
}

int MsiQueryProductState(const uint16_t *productCode) {
    char product[256], path[PATH_MAX + 300];
    if (!productCode) return INSTALLSTATE_UNKNOWN;
    to_utf8(productCode, product, sizeof product);
    state_file(product, path, sizeof path);
    return access(path, F_OK) == 0 ? INSTALLSTATE_DEFAULT : INSTALLSTATE_UNKNOWN;
}

uint32_t GetLongPathName(const uint16_t *shortPath, uint16_t *longPath, uint32_t capacity) {
    char path[PATH_MAX * 4], resolved[PATH_MAX];
    if (!shortPath) return 0;
    to_utf8(shortPath, path, sizeof path);
    if (!realpath(path, resolved)) return 0;
    size_t length = to_utf16(resolved, NULL, 0);
    /* Too small a buffer: the size needed, terminator included. */
    if (length + 1 > capacity) return (uint32_t)(length + 1);
    to_utf16(resolved, longPath, capacity);
    longPath[length] = 0;
    return (uint32_t)length;
}
