/* Stand-in for winspool.drv, the Windows print spooler, under Mono: the eight functions that
 * Printer.cs declares, handing a raw job to CUPS through libcups. Strings arrive as UTF-16.
 * Built by ./start into libwinspool.so; PrintingPro.exe.config maps winspool.drv to it. */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_PRINTER_NAME 1801
typedef struct { const uint16_t *name, *output, *type; } doc_info;
typedef struct { char name[256]; http_t *http; int job; } printer;

static void utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint16_t c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* Succeeds only for a destination that CUPS knows. */
int OpenPrinter(const uint16_t *name, printer **handle, void *defaults)
{
    char utf[256];
    utf8(name, utf, sizeof utf);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, utf, NULL);
    if (!dest) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    cupsFreeDests(1, dest);
    http_t *http = httpConnect2(cupsServer(), ippPort(), NULL, AF_UNSPEC, cupsEncryption(), 1, 30000, NULL);
    if (!http) return 0;
    printer *p = calloc(1, sizeof *p);
    strcpy(p->name, utf);
    p->http = http;
    *handle = p;
    return 1;
}

/* Creates a raw job and opens its document; returns the job id, or 0. */
int StartDocPrinterW(printer *p, int level, doc_info *doc)
{
    char title[256];
    utf8(doc ? doc->name : NULL, title, sizeof title);
    int job = cupsCreateJob(p->http, p->name, title, 0, NULL);
    if (!job) return 0;
    if (cupsStartDocument(p->http, p->name, job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) {
        cupsCancelJob2(p->http, p->name, job, 0);
        return 0;
    }
    return p->job = job;
}

int StartPagePrinter(printer *p) { return p->job != 0; }
int EndPagePrinter(printer *p) { return p->job != 0; }

int WritePrinter(printer *p, const char *data, int count, int *written)
{
    *written = 0;
    if (!p->job || cupsWriteRequestData(p->http, data, (size_t)count) != HTTP_STATUS_CONTINUE) return 0;
    *written = count;
    return 1;
}

/* Finishes the job; the successful IPP statuses are those below 0x0100. */
int EndDocPrinter(printer *p)
{
    if (!p->job) return 0;
    p->job = 0;
    return cupsFinishDocument(p->http, p->name) < 0x0100;
}

/* Cancels the job and drops the connection that carried its unfinished document. */
int AbortPrinter(printer *p)
{
    if (p->job) cupsCancelJob2(CUPS_HTTP_DEFAULT, p->name, p->job, 0);
    p->job = 0;
    httpClose(p->http);
    p->http = NULL;
    return 1;
}

int ClosePrinter(printer *p)
{
    if (p->http) httpClose(p->http);
    free(p);
    return 1;
}
