/* Stands in for Windows' winspool.drv (raw printing): each job's bytes are appended to a file named after
   the printer in env WINSPOOL_DIR (default spool/printers under the working folder). Built as libwinspool.Drv.so. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1A;
typedef struct { char name[256]; FILE *job; } PRINTER;
static int jobs;

static int make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; if (mkdir(path, 0755) && errno != EEXIST) return 0; *p = '/'; }
    return !mkdir(path, 0755) || errno == EEXIST;
}

int OpenPrinterA(char *name, void **handle, void *defaults)
{
    if (!name || !*name || !handle) return 0;
    PRINTER *p = calloc(1, sizeof *p);
    snprintf(p->name, sizeof p->name, "%s", name);
    for (char *c = p->name; *c; c++) if (*c == '/') *c = '_';
    *handle = p;
    return 1;
}

int ClosePrinter(void *h)
{
    PRINTER *p = h;
    if (!p) return 0;
    if (p->job) fclose(p->job);
    free(p);
    return 1;
}

int StartDocPrinterA(void *h, int level, DOC_INFO_1A *di)
{
    PRINTER *p = h;
    const char *env = getenv("WINSPOOL_DIR");
    char dir[4096], path[4400];
    if (!p || p->job || level != 1) return 0;
    snprintf(dir, sizeof dir, "%s", env && *env ? env : "spool/printers");
    if (!make_dirs(dir)) return 0;
    snprintf(path, sizeof path, "%s/%s", dir, p->name);
    p->job = fopen(path, "ab");
    return p->job ? ++jobs : 0;
}

int EndDocPrinter(void *h)
{
    PRINTER *p = h;
    if (!p || !p->job) return 0;
    fclose(p->job);
    p->job = NULL;
    return 1;
}

int StartPagePrinter(void *h) { return h && ((PRINTER *)h)->job != NULL; }
int EndPagePrinter(void *h) { return h && ((PRINTER *)h)->job != NULL; }

int WritePrinter(void *h, void *buf, int count, int *written)
{
    PRINTER *p = h;
    if (written) *written = 0;
    if (!p || !p->job || count < 0) return 0;
    int n = (int)fwrite(buf, 1, (size_t)count, p->job);
    if (written) *written = n;
    return n == count;
}
