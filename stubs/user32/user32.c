/* Stand-in for Windows' user32 cursor functions (LoadImage, GetIconInfo, DrawIconEx,
   SetSystemCursor, DestroyCursor, SystemParametersInfoW), for running NeonCursor under Mono.
   Built as libuser32.so beside the exe, where Mono looks for user32.dll. The "desktop" is this
   process: each change to it is printed to standard error. Errors are Win32 codes in errno. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_CURSOR_HANDLE 1402

typedef struct { int width, height, hotX, hotY; uint32_t *pixels; } Cursor; /* pixels: width*height ARGB, or NULL */
typedef struct { int icon; uint32_t hotX, hotY; void *mask, *color; } IconInfo;

extern int GdipReleaseDC(void *graphics, void *hdc);
extern int GdipGetDC(void *graphics, void **hdc);
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
extern int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int width, int height);
extern int GdipDisposeImage(void *image);

static int cursorSize = 32;
static struct { unsigned id; Cursor *cursor; } desktop[64];

static uint32_t u16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static void *fail(int code) { errno = code; return NULL; }

/* A .cur held in memory: its first entry, scaled to cx x cy (0 keeps the entry's own size). */
static Cursor *parseCur(const uint8_t *data, size_t length, int cx, int cy) {
    if (length < 22 || u16(data) != 0 || u16(data + 2) != 2 || u16(data + 4) < 1) return fail(ERROR_INVALID_DATA);
    const uint8_t *entry = data + 6;
    int width = entry[0] ? entry[0] : 256, height = entry[1] ? entry[1] : 256;
    uint32_t size = u32(entry + 8), offset = u32(entry + 12);
    if (offset > length || size > length - offset || size < 8) return fail(ERROR_INVALID_DATA);
    const uint8_t *image = data + offset;
    uint32_t *source = NULL;
    if (memcmp(image, "\x89PNG", 4) != 0) {
        if (size < 40 || u32(image) < 40) return fail(ERROR_INVALID_DATA);
        width = (int32_t)u32(image + 4); height = (int32_t)u32(image + 8) / 2;
        if (width <= 0 || height <= 0 || width > 256 || height > 256) return fail(ERROR_INVALID_DATA);
        if (u16(image + 14) == 32) {
            const uint8_t *bits = image + u32(image);
            if ((uint64_t)u32(image) + (uint64_t)width * height * 4 > size) return fail(ERROR_INVALID_DATA);
            source = malloc((size_t)width * height * 4);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) source[y * width + x] = u32(bits + ((height - 1 - y) * width + x) * 4);
        }
    }
    Cursor *cursor = calloc(1, sizeof(Cursor));
    cursor->width = cx > 0 ? cx : width; cursor->height = cy > 0 ? cy : height;
    cursor->hotX = u16(entry + 4) * cursor->width / width; cursor->hotY = u16(entry + 6) * cursor->height / height;
    if (source) {
        cursor->pixels = malloc((size_t)cursor->width * cursor->height * 4);
        for (int y = 0; y < cursor->height; y++)
            for (int x = 0; x < cursor->width; x++)
                cursor->pixels[y * cursor->width + x] = source[(y * height / cursor->height) * width + x * width / cursor->width];
        free(source);
    }
    return cursor;
}

/* A .ani is RIFF "ACON"; its LIST "fram" holds "icon" chunks, each a .cur: the first one is taken. */
static Cursor *parseAni(const uint8_t *data, size_t length, int cx, int cy) {
    for (size_t at = 12; at + 8 <= length;) {
        uint32_t size = u32(data + at + 4);
        if (size > length - at - 8) break;
        if (memcmp(data + at, "LIST", 4) == 0 && size >= 4 && memcmp(data + at + 8, "fram", 4) == 0)
            for (size_t in = at + 12; in + 8 <= at + 8 + size;) {
                uint32_t chunk = u32(data + in + 4);
                if (chunk > at + 8 + size - in - 8) break;
                if (memcmp(data + in, "icon", 4) == 0) return parseCur(data + in + 8, chunk, cx, cy);
                in += 8 + chunk + (chunk & 1);
            }
        at += 8 + size + (size & 1);
    }
    return fail(ERROR_INVALID_DATA);
}

void *LoadImage(void *instance, const uint16_t *path, unsigned kind, int cx, int cy, unsigned flags) {
    char name[4096];
    size_t n = 0;
    for (; path && *path && n + 4 < sizeof name; path++) { /* UTF-16 to UTF-8 */
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) name[n++] = c;
        else if (c < 0x800) { name[n++] = 0xC0 | c >> 6; name[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { name[n++] = 0xE0 | c >> 12; name[n++] = 0x80 | (c >> 6 & 63); name[n++] = 0x80 | (c & 63); }
        else { name[n++] = 0xF0 | c >> 18; name[n++] = 0x80 | (c >> 12 & 63); name[n++] = 0x80 | (c >> 6 & 63); name[n++] = 0x80 | (c & 63); }
    }
    name[n] = 0;
    if (kind != 2 || !(flags & 0x10)) return fail(ERROR_INVALID_PARAMETER);
    FILE *file = fopen(name, "rb");
    if (!file) return fail(ERROR_FILE_NOT_FOUND);
    fseek(file, 0, SEEK_END);
    long length = ftell(file);
    rewind(file);
    uint8_t *data = length > 0 ? malloc(length) : NULL;
    size_t read = data ? fread(data, 1, length, file) : 0;
    fclose(file);
    Cursor *cursor = read < 12 ? fail(ERROR_INVALID_DATA)
        : memcmp(data, "RIFF", 4) == 0 && memcmp(data + 8, "ACON", 4) == 0 ? parseAni(data, read, cx, cy)
        : parseCur(data, read, cx, cy);
    free(data);
    return cursor;
}

int DestroyCursor(void *handle) {
    Cursor *cursor = handle;
    if (!cursor) { errno = ERROR_INVALID_CURSOR_HANDLE; return 0; }
    free(cursor->pixels);
    free(cursor);
    return 1;
}

int GetIconInfo(void *handle, IconInfo *info) {
    Cursor *cursor = handle;
    if (!cursor || !info) { errno = ERROR_INVALID_CURSOR_HANDLE; return 0; }
    info->icon = 0; info->hotX = cursor->hotX; info->hotY = cursor->hotY; info->mask = info->color = NULL;
    return 1;
}

/* Under Mono the HDC is libgdiplus's GpGraphics: free it from its HDC state, draw, and hand the HDC back. */
int DrawIconEx(void *hdc, int x, int y, void *handle, int width, int height, unsigned step, void *brush, unsigned flags) {
    Cursor *cursor = handle;
    if (!cursor) { errno = ERROR_INVALID_CURSOR_HANDLE; return 0; }
    if (!cursor->pixels) return 1;
    void *bitmap = NULL, *again = NULL;
    if (GdipReleaseDC(hdc, hdc) != 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    int status = GdipCreateBitmapFromScan0(cursor->width, cursor->height, cursor->width * 4, 0x26200A, cursor->pixels, &bitmap);
    if (status == 0) status = GdipDrawImageRectI(hdc, bitmap, x, y, width ? width : cursor->width, height ? height : cursor->height);
    if (bitmap) GdipDisposeImage(bitmap);
    GdipGetDC(hdc, &again);
    if (status != 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return 1;
}

int SetSystemCursor(void *handle, unsigned id) {
    Cursor *cursor = handle;
    if (!cursor) { errno = ERROR_INVALID_CURSOR_HANDLE; return 0; }
    int slot = 0;
    while (slot < 64 && desktop[slot].cursor && desktop[slot].id != id) slot++;
    if (slot == 64) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (desktop[slot].cursor) DestroyCursor(desktop[slot].cursor);
    desktop[slot].id = id; desktop[slot].cursor = cursor;
    fprintf(stderr, "user32: SetSystemCursor %u %dx%d click %d,%d\n", id, cursor->width, cursor->height, cursor->hotX, cursor->hotY);
    return 1;
}

int SystemParametersInfoW(unsigned action, unsigned param, void *value, unsigned flags) {
    switch (action) {
    case 0x2028: *(int *)value = cursorSize; return 1;
    case 0x2029: cursorSize = (int)(intptr_t)value; fprintf(stderr, "user32: cursor size %d\n", cursorSize); return 1;
    case 0x57:
        for (int slot = 0; slot < 64 && desktop[slot].cursor; slot++) { DestroyCursor(desktop[slot].cursor); desktop[slot].cursor = NULL; }
        fprintf(stderr, "user32: cursors reloaded\n");
        return 1;
    }
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}
