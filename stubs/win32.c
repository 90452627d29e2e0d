/*
 * Stand-in for the Windows host of print-helper on Linux: the winspool.drv, setupapi.dll and
 * gdi32.dll calls that src/PrintHelper/Win32 makes, built by the Makefile under those three
 * names and found by .NET through LD_LIBRARY_PATH. It is not a spooler: its state is plain text
 * in the folder $SPOOL_DIR, which a user or a test may write by hand:
 *   printers  one queue a line, name<TAB>port<TAB>offline (0 or 1), in spooler order
 *   default   the default queue's name (no file: no default printer)
 *   jobs      one job a line, id<TAB>queue<TAB>document<TAB>submitted (UTC seconds since 1970)
 * Printed pages are written there as job<ID>-page<N>.bmp. A failing call sets errno to the Win32
 * error, which .NET reads back as the last error for SetLastError=true.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint16_t WCHAR; /* CharSet.Unicode strings are UTF-16 */
typedef int BOOL;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_PRINTER_NAME 1801
#define PRINTER_ATTRIBUTE_WORK_OFFLINE 0x400
#define JOB_CONTROL_DELETE 5
#define HORZRES 8
#define VERTRES 10

enum { MAX_LINE = 1024, MAX_FIELDS = 4, MAX_PATH_LEN = 4096 };

typedef struct { char text[MAX_LINE]; char *field[MAX_FIELDS]; } Line;

/* An open printer (OpenPrinterW) or printer device context (CreateDCW). */
typedef struct { char name[MAX_LINE]; int job, page; } Queue;

static char *state_path(char *path, const char *file) {
    const char *dir = getenv("SPOOL_DIR");
    snprintf(path, MAX_PATH_LEN, "%s/%s", dir ? dir : ".", file);
    return path;
}

/* Reads a state file into lines of tab-separated fields; a missing file has no lines. */
static int read_lines(const char *file, Line **lines) {
    static char empty[1];
    char path[MAX_PATH_LEN];
    FILE *f = fopen(state_path(path, file), "r");
    int n = 0, cap = 0;
    *lines = NULL;
    if (!f) return 0;
    Line line;
    while (fgets(line.text, sizeof line.text, f)) {
        line.text[strcspn(line.text, "\r\n")] = 0;
        if (!line.text[0]) continue;
        if (n == cap) *lines = realloc(*lines, (cap = cap * 2 + 8) * sizeof(Line));
        Line *l = &(*lines)[n++];
        *l = line;
        char *s = l->text;
        for (int i = 0; i < MAX_FIELDS; i++) {
            l->field[i] = s ? s : empty;
            if (s && (s = strchr(s, '\t'))) *s++ = 0;
        }
    }
    fclose(f);
    return n;
}

/*
 * UTF-16 to UTF-8 and back, three bytes at most a unit: a surrogate pair is written as two such
 * units, which read back as the same pair.
 */
static void to_utf8(const WCHAR *in, char *out, size_t size) {
    size_t n = 0;
    for (; in && *in && n + 3 < size; in++) {
        unsigned c = *in;
        if (c < 0x80) {
            out[n++] = c;
        } else if (c < 0x800) {
            out[n++] = 0xc0 | c >> 6;
            out[n++] = 0x80 | (c & 0x3f);
        } else {
            out[n++] = 0xe0 | c >> 12;
            out[n++] = 0x80 | (c >> 6 & 0x3f);
            out[n++] = 0x80 | (c & 0x3f);
        }
    }
    out[n] = 0;
}

/* Writes the UTF-16 with its terminator into out unless it is NULL; returns the units, terminator included. */
static size_t to_utf16(const char *in, WCHAR *out) {
    const unsigned char *s = (const unsigned char *)in;
    size_t n = 0;
    for (; *s; n++) {
        unsigned c = *s++;
        int more = c >= 0xe0 ? 2 : c >= 0xc0;
        if (more) c &= 0x3f >> more;
        for (; more && (*s & 0xc0) == 0x80; more--) c = c << 6 | (*s++ & 0x3f);
        if (out) out[n] = c;
    }
    if (out) out[n] = 0;
    return n + 1;
}

/*
 * An enumeration laid out as winspool does: the fixed-size entries packed at the start of the
 * caller's buffer, their strings after them. Nothing is written past size; used grows on to
 * the bytes needed.
 */
typedef struct { uint8_t *buf; size_t used, size; } Pack;

static WCHAR *pack_string(Pack *p, const char *text) {
    size_t bytes = to_utf16(text, NULL) * sizeof(WCHAR);
    WCHAR *s = p->used + bytes <= p->size ? (WCHAR *)(p->buf + p->used) : NULL;
    if (s) to_utf16(text, s);
    p->used += bytes;
    return s;
}

/* Ends an enumeration: FALSE with ERROR_INSUFFICIENT_BUFFER and the bytes needed when it did not fit. */
static BOOL pack_done(Pack *p, uint32_t *needed, uint32_t *returned, uint32_t count) {
    *needed = p->used;
    *returned = p->used <= p->size ? count : 0;
    if (p->used <= p->size) return 1;
    errno = ERROR_INSUFFICIENT_BUFFER;
    return 0;
}

static Queue *open_queue(const WCHAR *name) {
    char utf8[MAX_LINE];
    Line *lines;
    int n = read_lines("printers", &lines), found = 0;
    to_utf8(name, utf8, sizeof utf8);
    for (int i = 0; i < n && !found; i++) found = !strcmp(lines[i].field[0], utf8);
    free(lines);
    if (!found) {
        errno = ERROR_INVALID_PRINTER_NAME;
        return NULL;
    }
    Queue *q = calloc(1, sizeof *q);
    strcpy(q->name, utf8);
    return q;
}

/* ---- winspool.drv ---- */

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

typedef struct {
    uint32_t JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1;

/* Level 2 only, the level that print-helper asks for. */
BOOL EnumPrintersW(uint32_t flags, const WCHAR *name, uint32_t level, uint8_t *buf, uint32_t size,
                   uint32_t *needed, uint32_t *returned) {
    Line *lines;
    int n = read_lines("printers", &lines);
    Pack p = { buf, n * sizeof(PRINTER_INFO_2), size };
    for (int i = 0; i < n; i++) {
        PRINTER_INFO_2 info = { 0 };
        info.pPrinterName = pack_string(&p, lines[i].field[0]);
        info.pPortName = pack_string(&p, lines[i].field[1]);
        info.Attributes = atoi(lines[i].field[2]) ? PRINTER_ATTRIBUTE_WORK_OFFLINE : 0;
        if (p.used <= size) ((PRINTER_INFO_2 *)buf)[i] = info;
    }
    free(lines);
    return pack_done(&p, needed, returned, n);
}

BOOL GetDefaultPrinterW(WCHAR *buf, uint32_t *size) {
    Line *lines;
    int n = read_lines("default", &lines);
    uint32_t need = n ? to_utf16(lines[0].field[0], NULL) : 0;
    BOOL ok = n && buf && *size >= need;
    if (ok) to_utf16(lines[0].field[0], buf);
    free(lines);
    *size = need;
    if (!ok) errno = n ? ERROR_INSUFFICIENT_BUFFER : ERROR_FILE_NOT_FOUND;
    return ok;
}

BOOL OpenPrinterW(const WCHAR *name, Queue **handle, void *defaults) {
    return (*handle = open_queue(name)) != NULL;
}

BOOL ClosePrinter(Queue *q) {
    free(q);
    return 1;
}

/* Level 1, every job of the queue: print-helper asks for all of them, so firstJob and noJobs are not applied. */
BOOL EnumJobsW(Queue *q, uint32_t first, uint32_t count, uint32_t level, uint8_t *buf, uint32_t size,
               uint32_t *needed, uint32_t *returned) {
    Line *lines;
    int n = read_lines("jobs", &lines), mine = 0;
    for (int i = 0; i < n; i++) mine += !strcmp(lines[i].field[1], q->name);
    Pack p = { buf, mine * sizeof(JOB_INFO_1), size };
    for (int i = 0, j = 0; i < n; i++) {
        if (strcmp(lines[i].field[1], q->name)) continue;
        time_t t = strtoll(lines[i].field[3], NULL, 10);
        struct tm tm;
        gmtime_r(&t, &tm);
        JOB_INFO_1 info = { .JobId = atoi(lines[i].field[0]), .Position = j + 1,
            .Submitted = { tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, 0 } };
        info.pPrinterName = pack_string(&p, q->name);
        info.pDocument = pack_string(&p, lines[i].field[2]);
        if (p.used <= size) ((JOB_INFO_1 *)buf)[j] = info;
        j++;
    }
    free(lines);
    return pack_done(&p, needed, returned, mine);
}

/* JOB_CONTROL_DELETE only: removes the job's line from the jobs file. */
BOOL SetJobW(Queue *q, uint32_t id, uint32_t level, void *job, uint32_t command) {
    Line *lines;
    int n = read_lines("jobs", &lines), found = -1;
    for (int i = 0; i < n; i++)
        if ((uint32_t)atoi(lines[i].field[0]) == id && !strcmp(lines[i].field[1], q->name)) found = i;
    char path[MAX_PATH_LEN];
    FILE *f = command == JOB_CONTROL_DELETE && found >= 0 ? fopen(state_path(path, "jobs"), "w") : NULL;
    for (int i = 0; f && i < n; i++)
        if (i != found)
            fprintf(f, "%s\t%s\t%s\t%s\n", lines[i].field[0], lines[i].field[1], lines[i].field[2], lines[i].field[3]);
    free(lines);
    if (!f) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    fclose(f);
    return 1;
}

/* ---- setupapi.dll: no USB print device is present (and .NET on Linux has no registry to read its port from) ---- */

void *SetupDiGetClassDevsW(const void *guid, const WCHAR *enumerator, void *parent, uint32_t flags) {
    return calloc(1, 1);
}

BOOL SetupDiEnumDeviceInterfaces(void *set, void *device, const void *guid, uint32_t index, void *data) {
    errno = ERROR_NO_MORE_ITEMS;
    return 0;
}

intptr_t SetupDiOpenDeviceInterfaceRegKey(void *set, void *data, uint32_t reserved, int access) {
    errno = ERROR_NO_MORE_ITEMS;
    return -1; /* INVALID_HANDLE_VALUE */
}

BOOL SetupDiDestroyDeviceInfoList(void *set) {
    free(set);
    return 1;
}

/* ---- gdi32.dll: a 6x4 in page at 300 dpi on every queue ---- */

/* The leading fields of DOCINFOW and BITMAPINFOHEADER, all that is read of them. */
typedef struct { int cbSize; const WCHAR *lpszDocName; } DOCINFOW;

typedef struct { uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount; } BITMAPINFOHEADER;

Queue *CreateDCW(const WCHAR *driver, const WCHAR *device, const WCHAR *port, const void *mode) {
    return open_queue(device);
}

BOOL DeleteDC(Queue *dc) {
    free(dc);
    return 1;
}

int GetDeviceCaps(Queue *dc, int index) {
    return index == HORZRES ? 1800 : index == VERTRES ? 1200 : 0;
}

/* Adds the document to the queue as a job under the next id, submitted now, and returns the id. */
int StartDocW(Queue *dc, const DOCINFOW *doc) {
    Line *lines;
    int n = read_lines("jobs", &lines), id = 0;
    for (int i = 0; i < n; i++)
        if (atoi(lines[i].field[0]) > id) id = atoi(lines[i].field[0]);
    free(lines);
    char name[MAX_LINE], path[MAX_PATH_LEN];
    to_utf8(doc->lpszDocName, name, sizeof name);
    FILE *f = fopen(state_path(path, "jobs"), "a");
    if (!f) return -1;
    fprintf(f, "%d\t%s\t%s\t%lld\n", ++id, dc->name, name, (long long)time(NULL));
    fclose(f);
    dc->job = id;
    dc->page = 0;
    return id;
}

int EndDoc(Queue *dc) { return 1; }

int StartPage(Queue *dc) { return ++dc->page; }

int EndPage(Queue *dc) { return 1; }

/* Writes the bits it is given, unscaled, as job<ID>-page<N>.bmp; returns the rows. */
int StretchDIBits(Queue *dc, int x, int y, int width, int height, int srcX, int srcY, int srcWidth,
                  int srcHeight, const void *bits, const BITMAPINFOHEADER *info, uint32_t usage, uint32_t rop) {
    int rows = info->biHeight < 0 ? -info->biHeight : info->biHeight;
    uint32_t bytes = (info->biWidth * info->biBitCount + 31) / 32 * 4 * rows;
    /* BITMAPFILEHEADER: "BM", the file's size, two reserved words, where the bits start. */
    uint32_t offset = 14 + info->biSize, total = offset + bytes;
    uint8_t header[14] = { 'B', 'M' };
    memcpy(header + 2, &total, 4);
    memcpy(header + 10, &offset, 4);
    char name[64], path[MAX_PATH_LEN];
    snprintf(name, sizeof name, "job%d-page%d.bmp", dc->job, dc->page);
    FILE *f = fopen(state_path(path, name), "wb");
    if (!f) return 0;
    fwrite(header, 1, sizeof header, f);
    fwrite(info, 1, info->biSize, f);
    fwrite(bits, 1, bytes, f);
    fclose(f);
    return rows;
}
