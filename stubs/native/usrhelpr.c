/*
 * Stands in for usrhelpr.dll (outside native code): keeps the user's proxy password.
 * MigrateProxySettings(password) stores the password in ~/.usrhelpr-proxy so that it survives a
 * restart and returns 0; GetProxySettings() returns a new UTF-16 copy of it (the caller owns it),
 * or NULL when none was stored.
 * The callers declare the argument [MarshalAs(UnmanagedType.LPTStr)]: Windows hands it over as
 * UTF-16, Mono on Linux as UTF-8, so it arrives here as UTF-8 and is kept as UTF-16, the form
 * GetProxySettings returns (read with Marshal.PtrToStringUni).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

static void password_file(char *path, size_t size)
{
    const char *home = getenv("HOME");
    snprintf(path, size, "%s/.usrhelpr-proxy", home ? home : ".");
}

/* UTF-8 to UTF-16; out has room for strlen(in) units */
static size_t utf8_to_utf16(const unsigned char *in, wchar16 *out)
{
    size_t n = 0;
    while (*in) {
        uint32_t c = *in++;
        int more = 0;
        if (c >= 0xF0) { c &= 0x07; more = 3; }
        else if (c >= 0xE0) { c &= 0x0F; more = 2; }
        else if (c >= 0xC0) { c &= 0x1F; more = 1; }
        while (more-- && (*in & 0xC0) == 0x80)
            c = (c << 6) | (*in++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = (wchar16)(0xD800 | (c >> 10));
            out[n++] = (wchar16)(0xDC00 | (c & 0x3FF));
        } else {
            out[n++] = (wchar16)c;
        }
    }
    return n;
}

uint32_t MigrateProxySettings(const char *password)
{
    char path[4096];
    size_t len = 0;
    wchar16 *wide;
    FILE *f;

    if (!password)
        password = "";
    wide = calloc(strlen(password) + 1, sizeof(wchar16));
    if (!wide)
        return 1;
    len = utf8_to_utf16((const unsigned char *)password, wide);

    password_file(path, sizeof(path));
    f = fopen(path, "wb");
    if (!f) {
        free(wide);
        return 1;
    }
    if (len && fwrite(wide, sizeof(wchar16), len, f) != len) {
        fclose(f);
        free(wide);
        return 1;
    }
    fclose(f);
    free(wide);
    return 0;
}

wchar16 *GetProxySettings(void)
{
    char path[4096];
    FILE *f;
    long size;
    wchar16 *copy;

    password_file(path, sizeof(path));
    f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    copy = calloc((size_t)size / sizeof(wchar16) + 1, sizeof(wchar16));
    if (copy && size > 0 && fread(copy, 1, (size_t)size, f) != (size_t)size) {
        free(copy);
        copy = NULL;
    }
    fclose(f);
    return copy;
}
