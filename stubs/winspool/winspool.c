/*
 * Stand-in for the Windows print spooler (winspool.drv), for the net10.0 build on Linux. Built as
 * winspool.drv.so next to the program, where .NET finds DllImport("winspool.drv").
 *
 * EnumPrintersW (level 4), GetDefaultPrinterW and DeviceCapabilitiesW (DC_PAPERSIZE) answer from
 * a plain text file named by ZENTAVIA_PRINTERS, one printer a line:
 *
 *     [*]name: WIDTHxHEIGHT[, WIDTHxHEIGHT...]
 *
 * with the paper sizes in millimetres; a leading '*' marks the default printer, and lines that
 * start with '#' are comments. Without ZENTAVIA_PRINTERS, printers.txt beside this library is read. Strings are UTF-16, as on Windows; names are ASCII here.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define DC_PAPERSIZE 3
#define MAX_PRINTERS 64
#define MAX_PAPERS 32

typedef uint16_t wchar16;

struct paper { int32_t x; int32_t y; };

struct printer {
    char name[128];
    int is_default;
    int paper_count;
    struct paper papers[MAX_PAPERS];
};

typedef struct {
    wchar16 *printer_name;
    wchar16 *server_name;
    uint32_t attributes;
} PRINTER_INFO_4W;

static char *trim(char *text)
{
    while (*text == ' ' || *text == '\t') text++;
    char *end = text + strlen(text);
    while (end > text && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) *--end = 0;
    return text;
}

/* Reads the printers file; a missing file means no printers are installed. */
static int load_printers(struct printer *printers)
{
    const char *path = getenv("ZENTAVIA_PRINTERS");
    char beside[4096];
    Dl_info library;
    if ((!path || !*path) && dladdr((void *)load_printers, &library) && library.dli_fname) {
        snprintf(beside, sizeof beside, "%s", library.dli_fname);
        char *slash = strrchr(beside, '/');
        snprintf(slash ? slash + 1 : beside, sizeof beside - (slash ? slash + 1 - beside : 0), "printers.txt");
        path = beside;
    }
    FILE *file = path ? fopen(path, "r") : NULL;
    int count = 0;
    char line[1024];
    if (!file) return 0;
    while (count < MAX_PRINTERS && fgets(line, sizeof line, file)) {
        char *text = trim(line);
        char *colon = strrchr(text, ':');
        if (*text == 0 || *text == '#' || !colon) continue;
        struct printer *printer = &printers[count++];
        memset(printer, 0, sizeof *printer);
        *colon = 0;
        if (*text == '*') { printer->is_default = 1; text++; }
        snprintf(printer->name, sizeof printer->name, "%s", trim(text));
        for (char *size = strtok(colon + 1, ","); size && printer->paper_count < MAX_PAPERS; size = strtok(NULL, ",")) {
            double width, height;
            if (sscanf(size, " %lfx%lf", &width, &height) == 2) {
                /* Windows reports paper sizes in tenths of a millimetre. */
                printer->papers[printer->paper_count].x = (int32_t)(width * 10 + 0.5);
                printer->papers[printer->paper_count].y = (int32_t)(height * 10 + 0.5);
                printer->paper_count++;
            }
        }
    }
    fclose(file);
    return count;
}

static size_t wide_length(const wchar16 *text)
{
    size_t length = 0;
    while (text[length]) length++;
    return length;
}

static void to_wide(wchar16 *target, const char *source)
{
    while ((*target++ = (unsigned char)*source++)) {}
}

static int same_name(const wchar16 *wide, const char *name)
{
    size_t length = wide_length(wide);
    if (length != strlen(name)) return 0;
    for (size_t i = 0; i < length; i++) {
        int a = wide[i] < 128 ? wide[i] : -1, b = (unsigned char)name[i];
        if (a >= 'A' && a <= 'Z') a += 32;
        if (b >= 'A' && b <= 'Z') b += 32;
        if (a != b) return 0;
    }
    return 1;
}

int EnumPrintersW(uint32_t flags, const wchar16 *name, uint32_t level, uint8_t *buffer, uint32_t size,
                  uint32_t *needed, uint32_t *returned)
{
    static struct printer printers[MAX_PRINTERS];
    int count = load_printers(printers);
    size_t total = count * sizeof(PRINTER_INFO_4W);
    (void)flags; (void)name; (void)level;
    for (int i = 0; i < count; i++) total += (strlen(printers[i].name) + 1) * sizeof(wchar16);
    *needed = (uint32_t)total;
    *returned = 0;
    if (!buffer || size < total) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    /* The strings follow the array of entries, inside the caller's buffer. */
    PRINTER_INFO_4W *entries = (PRINTER_INFO_4W *)buffer;
    wchar16 *strings = (wchar16 *)(buffer + count * sizeof(PRINTER_INFO_4W));
    for (int i = 0; i < count; i++) {
        entries[i].printer_name = strings;
        entries[i].server_name = NULL;
        entries[i].attributes = 0;
        to_wide(strings, printers[i].name);
        strings += strlen(printers[i].name) + 1;
    }
    *returned = (uint32_t)count;
    return 1;
}

int GetDefaultPrinterW(wchar16 *buffer, uint32_t *size)
{
    static struct printer printers[MAX_PRINTERS];
    int count = load_printers(printers);
    for (int i = 0; i < count; i++) {
        if (!printers[i].is_default) continue;
        uint32_t length = (uint32_t)strlen(printers[i].name) + 1;
        if (!buffer || *size < length) { *size = length; errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
        to_wide(buffer, printers[i].name);
        *size = length;
        return 1;
    }
    errno = ERROR_FILE_NOT_FOUND;
    return 0;
}

int DeviceCapabilitiesW(const wchar16 *device, const wchar16 *port, uint16_t capability, void *output, const void *dev_mode)
{
    static struct printer printers[MAX_PRINTERS];
    int count = load_printers(printers);
    (void)port; (void)dev_mode;
    if (capability != DC_PAPERSIZE) return -1;
    for (int i = 0; i < count; i++) {
        if (!same_name(device, printers[i].name)) continue;
        if (output) memcpy(output, printers[i].papers, printers[i].paper_count * sizeof(struct paper));
        return printers[i].paper_count;
    }
    errno = ERROR_INVALID_PRINTER_NAME;
    return -1;
}
