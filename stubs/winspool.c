/* Stand-in for the Windows spooler (winspool.drv), for Linux only. It exports the entry
 * points that Printing.cs imports; a RAW job's bytes are appended to a file named after
 * the printer in the folder that JALRERIX_SPOOL_DIR names. Strings come as UTF-16
 * (CharSet.Unicode). Built as libwinspool.drv.so, where Mono finds DllImport("winspool.drv"). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { const uint16_t *doc_name, *output_file, *data_type; } DOC_INFO_1;
typedef struct { char path[4096]; FILE *job; } PRINTER;

/* UTF-16 to UTF-8, characters of the Basic Multilingual Plane */
static void utf8(const uint16_t *s, char *out, char *end)
{
    for (; *s && out + 3 < end; s++) {
        if (*s < 0x80) *out++ = (char)*s;
        else if (*s < 0x800) { *out++ = 0xC0 | *s >> 6; *out++ = 0x80 | (*s & 0x3F); }
        else { *out++ = 0xE0 | *s >> 12; *out++ = 0x80 | (*s >> 6 & 0x3F); *out++ = 0x80 | (*s & 0x3F); }
    }
    *out = 0;
}

int OpenPrinterW(const uint16_t *name, PRINTER **handle, void *defaults)
{
    const char *dir = getenv("JALRERIX_SPOOL_DIR");
    if (!dir || !name) return 0;
    PRINTER *p = calloc(1, sizeof *p);
    int n = snprintf(p->path, sizeof p->path, "%s/", dir);
    utf8(name, p->path + n, p->path + sizeof p->path);
    *handle = p;
    return 1;
}

int StartDocPrinterW(PRINTER *p, int level, DOC_INFO_1 *doc)
{
    static int job_id;
    if (level != 1 || p->job || !(p->job = fopen(p->path, "ab"))) return 0;
    return ++job_id;
}

int StartPagePrinter(PRINTER *p) { return p->job != NULL; }

int WritePrinter(PRINTER *p, const void *data, int count, int *written)
{
    *written = p->job ? (int)fwrite(data, 1, count, p->job) : 0;
    return p->job && *written == count;
}

int EndPagePrinter(PRINTER *p) { return p->job != NULL; }

int EndDocPrinter(PRINTER *p)
{
    int ok = p->job && fclose(p->job) == 0;
    p->job = NULL;
    return ok;
}

int ClosePrinter(PRINTER *p)
{
    if (p->job) fclose(p->job);
    free(p);
    return 1;
}
