/*
 * Stand-in for Windows' winspool.drv, built to libwinspool.drv.so: just the functions RawPrinter
 * calls. The bytes go to CUPS as one raw document (no filter touches them). Strings arrive as
 * UTF-16; a failed call returns 0 with a Windows error code in errno, which Mono hands to
 * Marshal.GetLastWin32Error.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "utf16.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804
#define ERROR_PRINT_CANCELLED 63

typedef struct { char *name; int job; } printer_t;
typedef struct { const uint16_t *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1W;

static int fail(int code) { errno = code; return 0; }

int OpenPrinterW(const uint16_t *name, printer_t **handle, void *defaults) {
    (void)defaults;
    char *n = utf8(name);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, n, NULL);
    if (!dest) { free(n); return fail(ERROR_INVALID_PRINTER_NAME); }
    cupsFreeDests(1, dest);
    *handle = calloc(1, sizeof(printer_t));
    (*handle)->name = n;
    return 1;
}

/* Starts one raw CUPS job; returns its id, or 0. */
int StartDocPrinterW(printer_t *p, int level, DOC_INFO_1W *info) {
    if (!p || level != 1 || !info) return fail(ERROR_INVALID_HANDLE);
    char *type = utf8(info->pDatatype), *doc = utf8(info->pDocName);
    int raw = strcmp(type, "RAW") == 0;
    free(type);
    if (!raw) { free(doc); return fail(ERROR_INVALID_DATATYPE); }
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, doc, 0, NULL);
    if (p->job && cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, doc, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) {
        cupsCancelJob2(CUPS_HTTP_DEFAULT, p->name, p->job, 0);
        p->job = 0;
    }
    free(doc);
    return p->job ? p->job : fail(ERROR_PRINT_CANCELLED);
}

/* A raw stream has no pages of its own. */
int StartPagePrinter(printer_t *p) { return p && p->job ? 1 : fail(ERROR_INVALID_HANDLE); }
int EndPagePrinter(printer_t *p) { return StartPagePrinter(p); }

int WritePrinter(printer_t *p, const void *buf, uint32_t size, uint32_t *written) {
    *written = 0;
    if (!p || !p->job) return fail(ERROR_INVALID_HANDLE);
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, buf, size) != HTTP_STATUS_CONTINUE) return fail(ERROR_PRINT_CANCELLED);
    *written = size;
    return 1;
}

int EndDocPrinter(printer_t *p) {
    if (!p || !p->job) return fail(ERROR_INVALID_HANDLE);
    ipp_status_t status = cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name);
    p->job = 0;
    return status <= IPP_STATUS_OK_EVENTS_COMPLETE ? 1 : fail(ERROR_PRINT_CANCELLED);
}

int ClosePrinter(printer_t *p) {
    if (!p) return fail(ERROR_INVALID_HANDLE);
    free(p->name);
    free(p);
    return 1;
}
