/*
 * Stand-in for the Windows natives that Kairo.exe calls (user32, gdi32, kernel32, dwmapi and
 * Magnification.dll), mapped to this library by the dllmap lines in Kairo.exe.config. It stands in
 * for the Windows display, window manager and colour effect. Memory and CPU times come from
 * /proc; the colour matrix is kept and read back as set; hotkeys are kept in a table; device
 * contexts and DIB sections are real memory that UpdateLayeredWindow reads. What only a Windows
 * screen could do is plain: 96 DPI, 60 Hz, DWM attributes accepted, no window is ever zoomed.
 * UpdateLayeredWindow, ShowWindow and MagSetFullscreenColorEffect print one line to stderr, and
 * UpdateLayeredWindow writes its frame as overlay.bmp into $KAIRO_STUB_OUT when that is set.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int32_t x, y; } point;
typedef struct { int32_t size, width, height; int16_t planes, bits; int32_t rest[6]; } bitmap_info;
typedef struct { uint32_t size, load; uint64_t total, available, page, free_page, address, free_address, extended; } memory_status;
typedef struct { int32_t tag, width, height; uint8_t *pixels; } bitmap;
typedef struct { int32_t tag; bitmap stock; bitmap *selected; } context;
typedef struct { void *window; int id; unsigned modifiers, key; } hotkey;

enum { BitmapTag = 0x424d4150, ContextTag = 0x43545854, NoRepeat = 0x4000 };

static float effect[25] = { 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1 };
static hotkey hotkeys[64];
static int hotkey_count;

int MagInitialize(void) { return 1; }
int MagUninitialize(void) { return 1; }

int MagGetFullscreenColorEffect(float *values)
{
    memcpy(values, effect, sizeof effect);
    return 1;
}

int MagSetFullscreenColorEffect(const float *values)
{
    memcpy(effect, values, sizeof effect);
    fprintf(stderr, "MagSetFullscreenColorEffect:");
    for (int i = 0; i < 25; i++) fprintf(stderr, " %g", values[i]);
    fprintf(stderr, "\n");
    return 1;
}

/* A key is held when any window has registered the same key with the same modifiers. */
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key)
{
    for (int i = 0; i < hotkey_count; i++) {
        hotkey *h = &hotkeys[i];
        if ((h->window == window && h->id == id)
            || (h->key == key && (h->modifiers & ~NoRepeat) == (modifiers & ~NoRepeat))) return 0;
    }
    if (hotkey_count == 64) return 0;
    hotkeys[hotkey_count++] = (hotkey){ window, id, modifiers, key };
    return 1;
}

int UnregisterHotKey(void *window, int id)
{
    for (int i = 0; i < hotkey_count; i++) {
        if (hotkeys[i].window == window && hotkeys[i].id == id) {
            hotkeys[i] = hotkeys[--hotkey_count];
            return 1;
        }
    }
    return 0;
}

int DwmSetWindowAttribute(void *window, int key, const int *value, int length) { return 0; }

/* dmDisplayFrequency sits at byte 184 of the wide DEVMODE. */
int EnumDisplaySettings(const uint16_t *device, int mode, uint8_t *devmode)
{
    int32_t hz = 60;
    memcpy(devmode + 184, &hz, 4);
    return 1;
}

int IsZoomed(void *window) { return 0; }
unsigned GetDpiForWindow(void *window) { return 96; }

/* Reads one "Name: value" line of a /proc file, in the file's own unit. */
static uint64_t proc_value(const char *file, const char *name)
{
    char line[256];
    uint64_t value = 0;
    size_t length = strlen(name);
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, name, length) == 0 && line[length] == ':') {
            value = strtoull(line + length + 1, NULL, 10);
            break;
        }
    }
    fclose(f);
    return value;
}

int GlobalMemoryStatusEx(memory_status *status)
{
    uint64_t total = proc_value("/proc/meminfo", "MemTotal") * 1024;
    uint64_t available = proc_value("/proc/meminfo", "MemAvailable") * 1024;
    if (status->size != sizeof *status || total == 0) return 0;
    status->load = (uint32_t)((total - available) * 100 / total);
    status->total = total;
    status->available = available;
    status->page = total + proc_value("/proc/meminfo", "SwapTotal") * 1024;
    status->free_page = available + proc_value("/proc/meminfo", "SwapFree") * 1024;
    status->address = proc_value("/proc/meminfo", "VmallocTotal") * 1024;
    status->free_address = status->address - proc_value("/proc/self/status", "VmSize") * 1024;
    status->extended = 0;
    return 1;
}

/* Times in 100 ns units; as on Windows, kernel time includes idle time. */
int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long t[8] = { 0 };
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int read = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
        &t[0], &t[1], &t[2], &t[3], &t[4], &t[5], &t[6], &t[7]);
    fclose(f);
    if (read < 4) return 0;
    int64_t scale = 10000000 / sysconf(_SC_CLK_TCK);
    *idle = (int64_t)(t[3] + t[4]) * scale;
    *kernel = (int64_t)(t[2] + t[5] + t[6]) * scale + *idle;
    *user = (int64_t)(t[0] + t[1] + t[7]) * scale;
    return 1;
}

void *CreateCompatibleDC(void *dc)
{
    context *c = calloc(1, sizeof *c);
    if (!c) return NULL;
    c->tag = ContextTag;
    c->stock.tag = BitmapTag;
    c->stock.width = c->stock.height = 1;
    c->selected = &c->stock;
    return c;
}

void *CreateDIBSection(void *dc, const bitmap_info *info, unsigned usage, void **bits, void *section, unsigned offset)
{
    int height = info->height < 0 ? -info->height : info->height;
    *bits = NULL;
    if (info->bits != 32 || info->width < 1 || height < 1) return NULL;
    bitmap *b = calloc(1, sizeof *b);
    if (!b) return NULL;
    b->pixels = calloc((size_t)info->width * height, 4);
    if (!b->pixels) { free(b); return NULL; }
    b->tag = BitmapTag;
    b->width = info->width;
    b->height = height;
    *bits = b->pixels;
    return b;
}

void *SelectObject(void *dc, void *object)
{
    context *c = dc;
    bitmap *b = object;
    if (!c || c->tag != ContextTag || !b || b->tag != BitmapTag) return NULL;
    bitmap *previous = c->selected;
    c->selected = b;
    return previous;
}

int DeleteDC(void *dc)
{
    context *c = dc;
    if (!c || c->tag != ContextTag) return 0;
    c->tag = 0;
    free(c);
    return 1;
}

int DeleteObject(void *object)
{
    bitmap *b = object;
    if (!b || b->tag != BitmapTag) return 0;
    b->tag = 0;
    free(b->pixels);
    free(b);
    return 1;
}

/* Writes premultiplied top-down BGRA rows as a 32-bit BMP. */
static void write_frame(const bitmap *b, const point *origin, int width, int height)
{
    const char *folder = getenv("KAIRO_STUB_OUT");
    char name[4096];
    if (!folder) return;
    snprintf(name, sizeof name, "%s/overlay.bmp", folder);
    FILE *f = fopen(name, "wb");
    if (!f) return;
    uint32_t data = (uint32_t)width * height * 4;
    uint8_t header[54] = { 'B', 'M' };
    uint32_t fields[] = { 54 + data, 0, 54, 40, (uint32_t)width, (uint32_t)-height };
    memcpy(header + 2, fields, sizeof fields);
    header[26] = 1;
    header[28] = 32;
    memcpy(header + 34, &data, 4);
    fwrite(header, 1, sizeof header, f);
    for (int y = 0; y < height; y++)
        fwrite(b->pixels + ((size_t)(origin->y + y) * b->width + origin->x) * 4, 4, width, f);
    fclose(f);
}

int UpdateLayeredWindow(void *window, void *screen, const point *position, const point *size,
    void *source, const point *origin, unsigned key, const void *blend, unsigned flags)
{
    context *c = source;
    if (!c || c->tag != ContextTag || !size || !origin) return 0;
    bitmap *b = c->selected;
    if (origin->x < 0 || origin->y < 0 || origin->x + size->x > b->width || origin->y + size->y > b->height) return 0;
    long visible = 0;
    for (int y = 0; y < size->y; y++)
        for (int x = 0; x < size->x; x++)
            if (b->pixels[((size_t)(origin->y + y) * b->width + origin->x + x) * 4 + 3]) visible++;
    fprintf(stderr, "UpdateLayeredWindow: at %d,%d size %dx%d visible %ld\n",
        position ? position->x : 0, position ? position->y : 0, size->x, size->y, visible);
    write_frame(b, origin, size->x, size->y);
    return 1;
}

int SetWindowPos(void *window, void *after, int x, int y, int width, int height, int flags) { return 1; }

int ShowWindow(void *window, int command)
{
    fprintf(stderr, "ShowWindow: %s\n", command ? "show" : "hide");
    return 1;
}
