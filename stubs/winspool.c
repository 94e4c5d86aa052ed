/*
 * Stand-in for the Windows print spooler (winspool.drv) and kernel32's WaitForSingleObject,
 * as PrintControlService's SpoolerInterop, SpoolerMonitor, FindMeReprinter and
 * WindowsQueueEnumerator call them. Built twice with gcc:
 *   gcc -shared -fPIC -o libwinspool.drv.so winspool.c
 *   gcc -shared -fPIC -DKERNEL32 -o libkernel32.dll.so winspool.c
 * State is plain files under ./spool (the process working directory):
 *   spool/<Queue>/             a printer queue (mkdir it to "install" a printer)
 *   spool/<Queue>/NNNNN.job    a queued job: printer=, user=, document=, pages=, colour=, duplex=, status=
 *   spool/PRINTERS/NNNNN.SPL   the job's data
 *   spool/<Queue>/printed/     resumed jobs end here (job file and data), as printed
 * Paused jobs stay (status=paused); deleted jobs are removed. Strings are UTF-8 (CharSet.Auto here), except the
 * LPTStr fields of PRINTER_INFO_4 (UTF-16). A queue itself is never paused here, only single jobs.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define PRINTER_CHANGE_ADD_JOB 0x100
#define PRINTER_CHANGE_SET_JOB 0x200
#define PRINTER_CHANGE_DELETE_JOB 0x400
#define MAXJOBS 256

typedef struct { int id; long long mtime; long long size; } snap_t;

/* Closed handles are marked, not freed: SpoolerMonitor.Dispose closes them while its watch thread may still use them. */
typedef struct {              /* a printer change notification handle */
    char dir[512];
    int filter, n, closed;
    snap_t jobs[MAXJOBS];
} change_t;

/* Lists the jobs of a queue folder (NNNNN.job), sorted by id. */
static int scan_queue(const char *dir, snap_t *out)
{
    DIR *d = opendir(dir);
    struct dirent *e;
    struct stat st;
    char path[1024];
    int n = 0;
    if (!d) return 0;
    while ((e = readdir(d)) && n < MAXJOBS) {
        int id;
        char tail[8];
        if (sscanf(e->d_name, "%d.%7s", &id, tail) != 2 || strcmp(tail, "job")) continue;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (stat(path, &st)) continue;
        out[n].id = id;
        out[n].mtime = st.st_mtim.tv_sec * 1000000000LL + st.st_mtim.tv_nsec;
        out[n++].size = st.st_size;
    }
    closedir(d);
    for (int i = 1; i < n; i++)
        for (int j = i; j > 0 && out[j].id < out[j - 1].id; j--) {
            snap_t t = out[j]; out[j] = out[j - 1]; out[j - 1] = t;
        }
    return n;
}

/* Which kinds of change (within the handle's filter) happened since the last snapshot. */
static int changes(change_t *c, snap_t *now, int *count)
{
    int flags = 0;
    *count = scan_queue(c->dir, now);
    for (int i = 0; i < *count; i++) {
        int j = 0;
        while (j < c->n && c->jobs[j].id != now[i].id) j++;
        if (j == c->n) flags |= PRINTER_CHANGE_ADD_JOB;
        else if (c->jobs[j].mtime != now[i].mtime || c->jobs[j].size != now[i].size) flags |= PRINTER_CHANGE_SET_JOB;
    }
    for (int j = 0; j < c->n; j++) {
        int i = 0;
        while (i < *count && now[i].id != c->jobs[j].id) i++;
        if (i == *count) flags |= PRINTER_CHANGE_DELETE_JOB;
    }
    return flags & c->filter;
}

#ifdef KERNEL32

unsigned int WaitForSingleObject(void *handle, unsigned int ms)
{
    change_t *c = handle;
    snap_t now[MAXJOBS];
    int n;
    for (unsigned int waited = 0;; waited += 50) {
        if (!c || c->closed) { errno = ERROR_INVALID_HANDLE; return 0xFFFFFFFF; }  /* WAIT_FAILED */
        if (changes(c, now, &n)) return 0;      /* WAIT_OBJECT_0 */
        if (waited >= ms) return 258;           /* WAIT_TIMEOUT */
        usleep(50000);
    }
}

#else

/* WindowsQueueEnumerator declares these fields LPTStr, which .NET marshals as UTF-16 on every platform. */
typedef struct { unsigned short *pPrinterName, *pServerName; int Attributes; } PRINTER_INFO_4;
typedef struct { unsigned short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;
typedef struct {
    int JobId;
    char *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    int Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1;
typedef struct {
    char dmDeviceName[32];
    short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    int dmFields;
    short dmOrientation, dmPaperSize, dmPaperLength, dmPaperWidth, dmScale, dmCopies, dmDefaultSource, dmPrintQuality;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    short dmLogPixels;
    int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency, dmICMMethod, dmICMIntent,
        dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODE;
typedef struct {
    int JobId;
    char *pPrinterName, *pMachineName, *pUserName, *pDocument, *pNotifyName, *pDatatype, *pPrintProcessor,
         *pParameters, *pDriverName;
    DEVMODE *pDevMode;
    char *pStatus;
    void *pSecurityDescriptor;
    int Status, Priority, Position, StartTime, UntilTime, TotalPages, Size;
    SYSTEMTIME Submitted;
    int Time, PagesPrinted;
} JOB_INFO_2;
typedef struct { char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1;

typedef struct {              /* an open printer */
    char name[256], dir[512], doc[256];
    int jobId, pages, closed;
    FILE *spl;
} printer_t;

typedef struct {              /* one job file */
    char printer[256], user[256], document[256], status[32];
    int pages, colour, duplex;
    long long size;
    time_t submitted;
} job_t;

static BOOL fail(int err) { errno = err; return 0; }

static int queue_exists(const char *name)
{
    char path[512];
    struct stat st;
    if (!name || !*name || strchr(name, '/') || !strcmp(name, "PRINTERS") || name[0] == '.') return 0;
    snprintf(path, sizeof path, "spool/%s", name);
    return !stat(path, &st) && S_ISDIR(st.st_mode);
}

static int read_job(printer_t *p, int id, job_t *j)
{
    char path[600], line[600];
    struct stat st;
    snprintf(path, sizeof path, "%s/%05d.job", p->dir, id);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    memset(j, 0, sizeof *j);
    fstat(fileno(f), &st);
    j->submitted = st.st_mtime;
    while (fgets(line, sizeof line, f)) {
        char *v = strchr(line, '=');
        if (!v) continue;
        *v++ = 0;
        v[strcspn(v, "\r\n")] = 0;
        if (!strcmp(line, "printer")) snprintf(j->printer, sizeof j->printer, "%s", v);
        else if (!strcmp(line, "user")) snprintf(j->user, sizeof j->user, "%s", v);
        else if (!strcmp(line, "document")) snprintf(j->document, sizeof j->document, "%s", v);
        else if (!strcmp(line, "status")) snprintf(j->status, sizeof j->status, "%s", v);
        else if (!strcmp(line, "pages")) j->pages = atoi(v);
        else if (!strcmp(line, "colour")) j->colour = atoi(v);
        else if (!strcmp(line, "duplex")) j->duplex = atoi(v);
    }
    fclose(f);
    snprintf(path, sizeof path, "spool/PRINTERS/%05d.SPL", id);
    j->size = stat(path, &st) ? 0 : st.st_size;
    return 1;
}

/* Writes a job file whole (temp file + rename), so a watcher never sees half of it. */
static int write_job(const char *dir, int id, const job_t *j)
{
    char tmp[600], path[600];
    snprintf(tmp, sizeof tmp, "%s/.%05d.tmp", dir, id);
    snprintf(path, sizeof path, "%s/%05d.job", dir, id);
    FILE *f = fopen(tmp, "w");
    if (!f) return 0;
    fprintf(f, "printer=%s\nuser=%s\ndocument=%s\npages=%d\ncolour=%d\nduplex=%d\nstatus=%s\n",
            j->printer, j->user, j->document, j->pages, j->colour, j->duplex, j->status);
    fclose(f);
    return !rename(tmp, path);
}

static int job_status(const job_t *j)
{
    return !strcmp(j->status, "paused") ? 0x1 /* JOB_STATUS_PAUSED */ : 0;
}

static SYSTEMTIME systime(time_t t)
{
    struct tm tm;
    gmtime_r(&t, &tm);
    SYSTEMTIME s = { tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, 0 };
    return s;
}

/* Copies a string into the tail of a caller's buffer. */
static char *put(char **tail, const char *s)
{
    size_t n = strlen(s) + 1;
    *tail -= n;
    memcpy(*tail, s, n);
    return *tail;
}

/* UTF-8 to UTF-16 (units written, with the terminator, when out is given); sizes with out == NULL. */
static size_t utf16(const char *s, unsigned short *out)
{
    const unsigned char *u = (const unsigned char *)s;
    size_t n = 0;
    while (*u) {
        unsigned int c = *u++, more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*u & 0xC0) == 0x80) c = (c << 6) | (*u++ & 0x3F);
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (out) out[n] = (unsigned short)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

static unsigned short *put16(char **tail, const char *s)
{
    *tail -= utf16(s, NULL) * 2;
    utf16(s, (unsigned short *)*tail);
    return (unsigned short *)*tail;
}

static void machine(char *buf, size_t n)
{
    if (gethostname(buf, n)) snprintf(buf, n, "localhost");
}

BOOL OpenPrinter(const char *name, void **handle, void *defaults)
{
    (void)defaults;
    *handle = NULL;
    if (!queue_exists(name)) return fail(ERROR_INVALID_PRINTER_NAME);
    printer_t *p = calloc(1, sizeof *p);
    snprintf(p->name, sizeof p->name, "%s", name);
    snprintf(p->dir, sizeof p->dir, "spool/%s", name);
    *handle = p;
    return 1;
}

BOOL ClosePrinter(void *handle)
{
    printer_t *p = handle;
    if (!p || p->closed) return fail(ERROR_INVALID_HANDLE);
    if (p->spl) fclose(p->spl);
    p->spl = NULL;
    p->closed = 1;
    return 1;
}

/* The stand-in never pauses a whole queue (only single jobs), so resuming one is checked and then nothing to do. */
BOOL SetPrinter(void *handle, int level, void *info, int command)
{
    printer_t *p = handle;
    if (!p || p->closed) return fail(ERROR_INVALID_HANDLE);
    if (level != 0 || info || command != 2 /* PRINTER_CONTROL_RESUME */) return fail(ERROR_INVALID_PARAMETER);
    return queue_exists(p->name) ? 1 : fail(ERROR_INVALID_PRINTER_NAME);
}

BOOL EnumPrinters(int flags, const char *name, int level, unsigned char *buf, int cb, int *needed, int *returned)
{
    (void)flags; (void)name;
    char names[64][256], host[256];
    int n = 0;
    size_t strings = 0;
    *needed = *returned = 0;
    if (level != 4) return fail(ERROR_INVALID_PARAMETER);
    DIR *d = opendir("spool");
    struct dirent *e;
    while (d && (e = readdir(d)) && n < 64)
        if (queue_exists(e->d_name)) {
            snprintf(names[n], sizeof names[n], "%s", e->d_name);
            strings += utf16(names[n++], NULL) * 2;
        }
    if (d) closedir(d);
    machine(host, sizeof host);
    strings += utf16(host, NULL) * 2 * n;
    *needed = (int)(n * sizeof(PRINTER_INFO_4) + strings);
    if (cb < *needed) return fail(ERROR_INSUFFICIENT_BUFFER);
    PRINTER_INFO_4 *info = (PRINTER_INFO_4 *)buf;
    char *tail = (char *)buf + *needed;
    for (int i = 0; i < n; i++) {
        info[i].pPrinterName = put16(&tail, names[i]);
        info[i].pServerName = put16(&tail, host);
        info[i].Attributes = 0x40; /* PRINTER_ATTRIBUTE_LOCAL */
    }
    *returned = n;
    return 1;
}

BOOL EnumJobs(void *handle, int first, int count, int level, unsigned char *buf, int cb, int *needed, int *returned)
{
    printer_t *p = handle;
    snap_t ids[MAXJOBS];
    job_t j;
    char host[256];
    int n = 0, total, id[MAXJOBS];
    size_t strings = 0;
    *needed = *returned = 0;
    if (!p || p->closed) return fail(ERROR_INVALID_HANDLE);
    if (level != 1) return fail(ERROR_INVALID_PARAMETER);
    machine(host, sizeof host);
    total = scan_queue(p->dir, ids);
    for (int i = first; i < total && n < count; i++)
        if (read_job(p, ids[i].id, &j)) {
            id[n++] = ids[i].id;
            strings += strlen(p->name) + strlen(host) + strlen(j.user) + strlen(j.document) + 8;
        }
    *needed = (int)(n * sizeof(JOB_INFO_1) + strings);
    if (cb < *needed) return fail(ERROR_INSUFFICIENT_BUFFER);
    JOB_INFO_1 *info = (JOB_INFO_1 *)buf;
    char *tail = (char *)buf + *needed;
    for (int i = 0; i < n; i++) {
        read_job(p, id[i], &j);
        memset(&info[i], 0, sizeof info[i]);
        info[i].JobId = id[i];
        info[i].pPrinterName = put(&tail, p->name);
        info[i].pMachineName = put(&tail, host);
        info[i].pUserName = put(&tail, j.user);
        info[i].pDocument = put(&tail, j.document);
        info[i].pDatatype = put(&tail, "RAW");
        info[i].Status = job_status(&j);
        info[i].Priority = 1;
        info[i].Position = first + i + 1;
        info[i].TotalPages = j.pages;
        info[i].Submitted = systime(j.submitted);
    }
    *returned = n;
    return 1;
}

BOOL GetJob(void *handle, int id, int level, unsigned char *buf, int cb, int *needed)
{
    printer_t *p = handle;
    job_t j;
    char host[256];
    *needed = 0;
    if (!p || p->closed) return fail(ERROR_INVALID_HANDLE);
    if (level != 2 || !read_job(p, id, &j)) return fail(ERROR_INVALID_PARAMETER);
    machine(host, sizeof host);
    *needed = (int)(sizeof(JOB_INFO_2) + sizeof(DEVMODE) + 2 * strlen(p->name) + strlen(host)
                    + strlen(j.user) + strlen(j.document) + 32);
    if (cb < *needed) return fail(ERROR_INSUFFICIENT_BUFFER);
    memset(buf, 0, sizeof(JOB_INFO_2) + sizeof(DEVMODE));
    JOB_INFO_2 *info = (JOB_INFO_2 *)buf;
    DEVMODE *dm = (DEVMODE *)(buf + sizeof(JOB_INFO_2));
    char *tail = (char *)buf + *needed;
    strncpy(dm->dmDeviceName, p->name, sizeof dm->dmDeviceName - 1);
    dm->dmSize = sizeof(DEVMODE);
    dm->dmFields = 0x800 | 0x1000 | 0x100; /* DM_COLOR | DM_DUPLEX | DM_COPIES */
    dm->dmCopies = 1;
    dm->dmColor = j.colour ? 2 : 1;        /* DMCOLOR_COLOR : DMCOLOR_MONOCHROME */
    dm->dmDuplex = j.duplex ? 2 : 1;       /* DMDUP_VERTICAL : DMDUP_SIMPLEX */
    info->JobId = id;
    info->pPrinterName = put(&tail, p->name);
    info->pMachineName = put(&tail, host);
    info->pUserName = put(&tail, j.user);
    info->pDocument = put(&tail, j.document);
    info->pDatatype = put(&tail, "RAW");
    info->pPrintProcessor = put(&tail, "winprint");
    info->pDriverName = put(&tail, p->name);
    info->pDevMode = dm;
    info->Status = job_status(&j);
    info->Priority = 1;
    info->TotalPages = j.pages;
    info->Size = (int)j.size;
    info->Submitted = systime(j.submitted);
    return 1;
}

BOOL SetJob(void *handle, int id, int level, void *info, int command)
{
    printer_t *p = handle;
    job_t j;
    char from[600], to[600];
    if (!p || p->closed) return fail(ERROR_INVALID_HANDLE);
    if (level != 0 || info || !read_job(p, id, &j)) return fail(ERROR_INVALID_PARAMETER);
    snprintf(from, sizeof from, "spool/PRINTERS/%05d.SPL", id);
    switch (command) {
    case 1: /* JOB_CONTROL_PAUSE */
        snprintf(j.status, sizeof j.status, "paused");
        return write_job(p->dir, id, &j) ? 1 : fail(errno);
    case 2: /* JOB_CONTROL_RESUME: the job prints */
        snprintf(to, sizeof to, "%s/printed", p->dir);
        mkdir(to, 0755);
        snprintf(j.status, sizeof j.status, "printed");
        if (!write_job(to, id, &j)) return fail(errno);
        snprintf(to, sizeof to, "%s/printed/%05d.SPL", p->dir, id);
        rename(from, to);
        snprintf(to, sizeof to, "%s/%05d.job", p->dir, id);
        return unlink(to) ? fail(errno) : 1;
    case 5: /* JOB_CONTROL_DELETE */
        unlink(from);
        snprintf(to, sizeof to, "%s/%05d.job", p->dir, id);
        return unlink(to) ? fail(errno) : 1;
    default:
        return fail(ERROR_INVALID_PARAMETER);
    }
}

void *FindFirstPrinterChangeNotification(void *handle, int filter, int options, void *notifyOptions)
{
    printer_t *p = handle;
    (void)options; (void)notifyOptions;
    if (!p || p->closed) { errno = ERROR_INVALID_HANDLE; return (void *)-1; }
    change_t *c = calloc(1, sizeof *c);
    snprintf(c->dir, sizeof c->dir, "%s", p->dir);
    c->filter = filter;
    c->n = scan_queue(c->dir, c->jobs);
    return c;
}

BOOL FindNextPrinterChangeNotification(void *handle, int *change, void *options, void **info)
{
    change_t *c = handle;
    snap_t now[MAXJOBS];
    int n;
    (void)options;
    if (info) *info = NULL;
    if (!c || c->closed) return fail(ERROR_INVALID_HANDLE);
    *change = changes(c, now, &n);
    memcpy(c->jobs, now, n * sizeof *now);
    c->n = n;
    return 1;
}

BOOL FindClosePrinterChangeNotification(void *handle)
{
    change_t *c = handle;
    if (!c || c->closed) return fail(ERROR_INVALID_HANDLE);
    c->closed = 1;
    return 1;
}

/* Allocates the next job id (spool/PRINTERS/.lastjob, shared with stubs/print-job.sh under flock). */
static int next_job_id(void)
{
    int fd = open("spool/PRINTERS/.lock", O_CREAT | O_RDWR, 0644), id = 0;
    if (fd < 0) return 0;
    flock(fd, LOCK_EX);
    FILE *f = fopen("spool/PRINTERS/.lastjob", "r");
    if (f) { if (fscanf(f, "%d", &id) != 1) id = 0; fclose(f); }
    f = fopen("spool/PRINTERS/.lastjob", "w");
    if (f) fprintf(f, "%d\n", ++id);
    if (!f || fclose(f)) id = 0;
    close(fd);
    return id;
}

int StartDocPrinter(void *handle, int level, DOC_INFO_1 *doc)
{
    printer_t *p = handle;
    char path[600];
    if (!p || p->closed || p->spl) return fail(ERROR_INVALID_HANDLE);
    if (level != 1 || !doc) return fail(ERROR_INVALID_PARAMETER);
    mkdir("spool/PRINTERS", 0755);
    if (!(p->jobId = next_job_id())) return fail(errno);
    snprintf(path, sizeof path, "spool/PRINTERS/%05d.SPL", p->jobId);
    if (!(p->spl = fopen(path, "wb"))) return fail(errno);
    snprintf(p->doc, sizeof p->doc, "%s", doc->pDocName ? doc->pDocName : "");
    p->pages = 0;
    return p->jobId;
}

BOOL StartPagePrinter(void *handle)
{
    printer_t *p = handle;
    return p && p->spl ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL WritePrinter(void *handle, const void *buf, int cb, int *written)
{
    printer_t *p = handle;
    *written = 0;
    if (!p || !p->spl) return fail(ERROR_INVALID_HANDLE);
    *written = (int)fwrite(buf, 1, cb, p->spl);
    return *written == cb ? 1 : fail(errno);
}

BOOL EndPagePrinter(void *handle)
{
    printer_t *p = handle;
    if (!p || !p->spl) return fail(ERROR_INVALID_HANDLE);
    p->pages++;
    return 1;
}

/* The finished document joins the queue as a new job owned by the calling user. */
BOOL EndDocPrinter(void *handle)
{
    printer_t *p = handle;
    job_t j = { 0 };
    struct passwd *pw = getpwuid(geteuid());
    if (!p || !p->spl) return fail(ERROR_INVALID_HANDLE);
    fclose(p->spl);
    p->spl = NULL;
    snprintf(j.printer, sizeof j.printer, "%s", p->name);
    snprintf(j.user, sizeof j.user, "%s", pw ? pw->pw_name : "unknown");
    snprintf(j.document, sizeof j.document, "%s", p->doc);
    snprintf(j.status, sizeof j.status, "queued");
    j.pages = p->pages;
    return write_job(p->dir, p->jobId, &j) ? 1 : fail(errno);
}

#endif
