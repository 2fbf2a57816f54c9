/*
 * Stand-in for the Windows print spooler API (winspool.drv) that the server's
 * Printing/WindowsRawPrinterSpooler.cs calls through [DllImport("winspool.drv")], built for this
 * machine as libwinspool.drv.so. It exports the same entry points with the same x64 structure
 * layouts and UTF-16 strings: EnumPrintersW, OpenPrinterW, ClosePrinter, StartDocPrinterW,
 * StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter, GetJobW and GetPrinterW.
 *
 * The installed printers are the subfolders of the folder named by ALBETRO_SPOOL_DIRECTORY (a
 * folder's name is the printer's name; names starting with '.' are not printers). A RAW document's
 * bytes are kept in memory until EndDocPrinter and then written, through a temporary file and a
 * rename, as {printer}/{jobId:000000}-{document name}.bin. Job ids come from {spool}/.jobid, a
 * counter shared by all printers and processes (locked with flock).
 *
 * Marker files in a printer's folder give it a state: .offline, .paperout, .paused, .error set the
 * matching PRINTER_STATUS bits. While any is present a finished document is held in
 * {printer}/.held/ instead (the queue); the next OpenPrinterW on a clear printer prints the held
 * jobs, that is moves them into the printer's folder. GetJobW reports a printed job as
 * PRINTED|COMPLETE, a held one with the job bits of the printer's state, and the handle's own open
 * job as SPOOLING. Errors are reported through errno, which .NET reads as the last Win32 error for
 * imports with SetLastError = true; the values are the Win32 error codes.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define ERROR_INVALID_HANDLE 6
#define ERROR_WRITE_FAULT 29
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_NAME 123
#define ERROR_INVALID_LEVEL 124
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804
#define ERROR_INVALID_PRINTER_STATE 1906
#define RPC_S_SERVER_UNAVAILABLE 1722
#define ERROR_SPL_NO_STARTDOC 3003

#define PRINTER_ENUM_LOCAL 0x00000002
#define PRINTER_ENUM_CONNECTIONS 0x00000004
#define PRINTER_ATTRIBUTE_LOCAL 0x00000040

#define PRINTER_STATUS_PAUSED 0x00000001
#define PRINTER_STATUS_ERROR 0x00000002
#define PRINTER_STATUS_PAPER_OUT 0x00000010
#define PRINTER_STATUS_OFFLINE 0x00000080

#define JOB_STATUS_ERROR 0x00000002
#define JOB_STATUS_SPOOLING 0x00000008
#define JOB_STATUS_OFFLINE 0x00000020
#define JOB_STATUS_PAPEROUT 0x00000040
#define JOB_STATUS_PRINTED 0x00000080
#define JOB_STATUS_COMPLETE 0x00001000

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    DWORD JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    DWORD Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1W;

typedef struct {
    WCHAR *pDocName, *pOutputFile, *pDatatype;
} DOC_INFO_1W;

/* The x64 Windows sizes. */
_Static_assert(sizeof(PRINTER_INFO_2W) == 136, "PRINTER_INFO_2W");
_Static_assert(sizeof(JOB_INFO_1W) == 96, "JOB_INFO_1W");
_Static_assert(sizeof(DOC_INFO_1W) == 24, "DOC_INFO_1W");

#define HANDLE_MAGIC 0x57535031u

typedef struct {
    uint32_t magic;
    char *name;     /* UTF-8 folder name */
    DWORD job_id;   /* open document, 0 when none */
    char *document; /* its name, UTF-8 */
    unsigned char *data;
    size_t length, capacity;
    DWORD pages;
} printer_handle;

static const struct { const char *file; DWORD bit; } markers[] = {
    {".offline", PRINTER_STATUS_OFFLINE},
    {".paperout", PRINTER_STATUS_PAPER_OUT},
    {".paused", PRINTER_STATUS_PAUSED},
    {".error", PRINTER_STATUS_ERROR},
};

/* ---- UTF-16 <-> UTF-8 ---- */

#include "../utf16.h"

/* Strings placed after the structures in a caller's buffer, as winspool does. */
typedef struct { unsigned char *base; size_t used; } string_area;

static WCHAR *put_string(string_area *area, const char *s)
{
    if (!s) return NULL;
    size_t units = to_utf16(s, NULL);
    WCHAR *target = NULL;
    if (area->base) {
        target = (WCHAR *)(area->base + area->used);
        to_utf16(s, target);
    }
    area->used += units * sizeof(WCHAR);
    return target;
}

/* ---- the spool folder ---- */

static const char *spool_root(void)
{
    const char *root = getenv("ALBETRO_SPOOL_DIRECTORY");
    struct stat st;
    return root && *root && stat(root, &st) == 0 && S_ISDIR(st.st_mode) ? root : NULL;
}

static char *join(const char *a, const char *b)
{
    char *path;
    return asprintf(&path, "%s/%s", a, b) < 0 ? NULL : path;
}

static int valid_printer_name(const char *name)
{
    return name && *name && name[0] != '.' && !strchr(name, '/');
}

static int is_printer(const char *root, const char *name)
{
    if (!valid_printer_name(name)) return 0;
    char *dir = join(root, name);
    struct stat st;
    int ok = dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
    free(dir);
    return ok;
}

static int compare_names(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* Sorted names in a folder: the printer folders, or the files not starting with '.'; NULL when
 * the folder cannot be read. */
static char **list_names(const char *root, int printers, size_t *count)
{
    DIR *dir = opendir(root);
    if (!dir) return NULL;
    size_t n = 0, cap = 8;
    char **names = malloc(cap * sizeof *names);
    struct dirent *entry;
    while (names && (entry = readdir(dir))) {
        if (printers ? !is_printer(root, entry->d_name) : entry->d_name[0] == '.') continue;
        if (n == cap) {
            char **grown = realloc(names, (cap *= 2) * sizeof *names);
            if (!grown) break;
            names = grown;
        }
        names[n++] = strdup(entry->d_name);
    }
    closedir(dir);
    if (names) qsort(names, n, sizeof *names, compare_names);
    *count = n;
    return names;
}

static void free_names(char **names, size_t count)
{
    for (size_t i = 0; i < count; i++) free(names[i]);
    free(names);
}

static DWORD printer_status(const char *printer_dir)
{
    DWORD status = 0;
    for (size_t i = 0; i < sizeof markers / sizeof *markers; i++) {
        char *path = join(printer_dir, markers[i].file);
        if (path && access(path, F_OK) == 0) status |= markers[i].bit;
        free(path);
    }
    return status;
}

static DWORD count_files(const char *dir_path)
{
    DWORD count = 0;
    DIR *dir = opendir(dir_path);
    struct dirent *entry;
    if (!dir) return 0;
    while ((entry = readdir(dir)))
        if (entry->d_name[0] != '.') count++;
    closedir(dir);
    return count;
}

/* Prints the held jobs of a printer that is clear again, oldest job first. */
static void release_held(const char *printer_dir)
{
    if (printer_status(printer_dir) != 0) return;
    char *held = join(printer_dir, ".held");
    size_t count = 0;
    char **names = held ? list_names(held, 0, &count) : NULL;
    for (size_t i = 0; names && i < count; i++) {
        char *from = join(held, names[i]), *to = join(printer_dir, names[i]);
        if (from && to) rename(from, to);
        free(from);
        free(to);
    }
    if (names) free_names(names, count);
    free(held);
}

/* Finds {id:000000}-*.bin in dir_path; returns the file name or NULL. */
static char *find_job_file(const char *dir_path, DWORD job_id)
{
    char prefix[32];
    snprintf(prefix, sizeof prefix, "%06u-", job_id);
    DIR *dir = opendir(dir_path);
    struct dirent *entry;
    char *found = NULL;
    if (!dir) return NULL;
    while (!found && (entry = readdir(dir))) {
        size_t length = strlen(entry->d_name);
        if (strncmp(entry->d_name, prefix, strlen(prefix)) == 0 && length > 4 && strcmp(entry->d_name + length - 4, ".bin") == 0)
            found = strdup(entry->d_name);
    }
    closedir(dir);
    return found;
}

static DWORD next_job_id(const char *root)
{
    char *path = join(root, ".jobid");
    int fd = path ? open(path, O_RDWR | O_CREAT, 0644) : -1;
    free(path);
    if (fd < 0) return 0;
    DWORD id = 0;
    if (flock(fd, LOCK_EX) == 0) {
        char text[32] = {0};
        ssize_t got = pread(fd, text, sizeof text - 1, 0);
        unsigned long last = got > 0 ? strtoul(text, NULL, 10) : 0;
        id = (DWORD)(last % 0x7FFFFFFFul) + 1;
        int n = snprintf(text, sizeof text, "%u\n", id);
        if (pwrite(fd, text, (size_t)n, 0) != n || ftruncate(fd, n) != 0) id = 0;
        flock(fd, LOCK_UN);
    }
    close(fd);
    return id;
}

/* A document name as a file name: no path separators or control characters, at most 120 bytes. */
static char *file_safe(const char *name)
{
    char *clean = strndup(name && *name ? name : "document", 120);
    for (char *p = clean; p && *p; p++)
        if (*p == '/' || (unsigned char)*p < 0x20) *p = '_';
    return clean;
}

static int write_file(const char *dir_path, const char *file_name, const unsigned char *data, size_t length)
{
    char *temp = NULL, *target = join(dir_path, file_name);
    if (!target || asprintf(&temp, "%s/.%s.tmp", dir_path, file_name) < 0) { free(target); return -1; }
    int fd = open(temp, O_WRONLY | O_CREAT | O_TRUNC, 0644), ok = fd >= 0;
    for (size_t done = 0; ok && done < length;) {
        ssize_t n = write(fd, data + done, length - done);
        if (n <= 0) ok = 0; else done += (size_t)n;
    }
    if (fd >= 0 && close(fd) != 0) ok = 0;
    if (ok && rename(temp, target) != 0) ok = 0;
    if (!ok) unlink(temp);
    free(temp);
    free(target);
    return ok ? 0 : -1;
}

static BOOL fail(int error) { errno = error; return 0; }

static printer_handle *handle_of(void *h)
{
    printer_handle *printer = h;
    return printer && printer->magic == HANDLE_MAGIC ? printer : NULL;
}

/* Fills one PRINTER_INFO_2W (info may be NULL to measure only). */
static void fill_printer_info(PRINTER_INFO_2W *info, string_area *area, const char *root, const char *name)
{
    char *dir = join(root, name), *held = dir ? join(dir, ".held") : NULL;
    PRINTER_INFO_2W value = {0};
    value.pPrinterName = put_string(area, name);
    value.pPortName = put_string(area, dir ? dir : "");
    value.pDriverName = put_string(area, "Generic / Text Only");
    value.pComment = put_string(area, "");
    value.pLocation = put_string(area, "");
    value.pSepFile = put_string(area, "");
    value.pPrintProcessor = put_string(area, "winprint");
    value.pDatatype = put_string(area, "RAW");
    value.pParameters = put_string(area, "");
    value.Attributes = PRINTER_ATTRIBUTE_LOCAL;
    value.Priority = 1;
    value.Status = dir ? printer_status(dir) : 0;
    value.cJobs = held ? count_files(held) : 0;
    if (info) *info = value;
    free(held);
    free(dir);
}

static size_t align8(size_t n) { return (n + 7) & ~(size_t)7; }

/* ---- exports ---- */

EXPORT BOOL EnumPrintersW(DWORD flags, const WCHAR *name, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned)
{
    if (needed) *needed = 0;
    if (returned) *returned = 0;
    if (!needed || !returned) return fail(ERROR_INVALID_PARAMETER);
    if (name && *name) return fail(ERROR_INVALID_NAME);
    if (level != 2) return fail(ERROR_INVALID_LEVEL);
    const char *root = spool_root();
    if (!root) return fail(RPC_S_SERVER_UNAVAILABLE);
    size_t count = 0;
    char **names = (flags & (PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS)) ? list_names(root, 1, &count) : calloc(1, sizeof(char *));
    if (!names) return fail(RPC_S_SERVER_UNAVAILABLE);

    size_t structs = align8(count * sizeof(PRINTER_INFO_2W));
    string_area measure = {NULL, 0};
    for (size_t i = 0; i < count; i++) fill_printer_info(NULL, &measure, root, names[i]);
    size_t total = count ? structs + measure.used : 0;
    if (total > size || (total && !buffer)) {
        free_names(names, count);
        *needed = (DWORD)total;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    string_area area = {buffer + structs, 0};
    for (size_t i = 0; i < count; i++) fill_printer_info((PRINTER_INFO_2W *)buffer + i, &area, root, names[i]);
    free_names(names, count);
    *needed = (DWORD)total;
    *returned = (DWORD)count;
    return 1;
}

EXPORT BOOL OpenPrinterW(const WCHAR *name, void **handle, void *defaults)
{
    (void)defaults;
    if (!handle) return fail(ERROR_INVALID_PARAMETER);
    *handle = NULL;
    const char *root = spool_root();
    if (!root) return fail(RPC_S_SERVER_UNAVAILABLE);
    char *wanted = to_utf8(name), *found = NULL;
    if (wanted && is_printer(root, wanted)) {
        found = wanted;
        wanted = NULL;
    } else if (wanted) {
        /* Windows printer names do not depend on case. */
        size_t count = 0;
        char **names = list_names(root, 1, &count);
        for (size_t i = 0; names && i < count && !found; i++)
            if (strcasecmp(names[i], wanted) == 0) found = strdup(names[i]);
        if (names) free_names(names, count);
    }
    free(wanted);
    if (!found) return fail(ERROR_INVALID_PRINTER_NAME);
    printer_handle *printer = calloc(1, sizeof *printer);
    if (!printer) { free(found); return fail(ERROR_NOT_ENOUGH_MEMORY); }
    printer->magic = HANDLE_MAGIC;
    printer->name = found;
    char *dir = join(root, found);
    if (dir) release_held(dir);
    free(dir);
    *handle = printer;
    return 1;
}

static void drop_document(printer_handle *printer)
{
    free(printer->document);
    free(printer->data);
    printer->document = NULL;
    printer->data = NULL;
    printer->length = printer->capacity = 0;
    printer->job_id = 0;
    printer->pages = 0;
}

EXPORT BOOL ClosePrinter(void *h)
{
    printer_handle *printer = handle_of(h);
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    /* A document never ended is dropped, as the spooler deletes an unfinished job. */
    drop_document(printer);
    printer->magic = 0;
    free(printer->name);
    free(printer);
    return 1;
}

EXPORT DWORD StartDocPrinterW(void *h, DWORD level, const DOC_INFO_1W *document)
{
    printer_handle *printer = handle_of(h);
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (level < 1 || level > 3) return fail(ERROR_INVALID_LEVEL);
    if (!document) return fail(ERROR_INVALID_PARAMETER);
    if (printer->job_id) return fail(ERROR_INVALID_PRINTER_STATE);
    char *datatype = to_utf8(document->pDatatype);
    int raw = !datatype || strcasecmp(datatype, "RAW") == 0;
    free(datatype);
    if (!raw) return fail(ERROR_INVALID_DATATYPE);
    if (document->pOutputFile) return fail(ERROR_NOT_SUPPORTED);
    const char *root = spool_root();
    if (!root) return fail(RPC_S_SERVER_UNAVAILABLE);
    if (!is_printer(root, printer->name)) return fail(ERROR_INVALID_PRINTER_NAME);
    DWORD id = next_job_id(root);
    if (!id) return fail(ERROR_WRITE_FAULT);
    char *name = to_utf8(document->pDocName);
    printer->document = file_safe(name);
    free(name);
    printer->job_id = id;
    return id;
}

EXPORT BOOL StartPagePrinter(void *h)
{
    printer_handle *printer = handle_of(h);
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (!printer->job_id) return fail(ERROR_SPL_NO_STARTDOC);
    printer->pages++;
    return 1;
}

EXPORT BOOL WritePrinter(void *h, const void *buffer, DWORD count, DWORD *written)
{
    printer_handle *printer = handle_of(h);
    if (written) *written = 0;
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (!printer->job_id) return fail(ERROR_SPL_NO_STARTDOC);
    if (!written || (count && !buffer)) return fail(ERROR_INVALID_PARAMETER);
    if (printer->length + count > printer->capacity) {
        size_t capacity = printer->capacity ? printer->capacity : 4096;
        while (capacity < printer->length + count) capacity *= 2;
        unsigned char *grown = realloc(printer->data, capacity);
        if (!grown) return fail(ERROR_NOT_ENOUGH_MEMORY);
        printer->data = grown;
        printer->capacity = capacity;
    }
    memcpy(printer->data + printer->length, buffer, count);
    printer->length += count;
    *written = count;
    return 1;
}

EXPORT BOOL EndPagePrinter(void *h)
{
    printer_handle *printer = handle_of(h);
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (!printer->job_id) return fail(ERROR_SPL_NO_STARTDOC);
    return 1;
}

EXPORT BOOL EndDocPrinter(void *h)
{
    printer_handle *printer = handle_of(h);
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (!printer->job_id) return fail(ERROR_SPL_NO_STARTDOC);
    const char *root = spool_root();
    char *dir = root ? join(root, printer->name) : NULL, *target = NULL, *file = NULL;
    int ok = dir && is_printer(root, printer->name);
    if (ok) {
        /* A printer in a failure state queues the job instead of printing it. */
        target = printer_status(dir) ? join(dir, ".held") : strdup(dir);
        ok = target && (mkdir(target, 0755) == 0 || errno == EEXIST)
            && asprintf(&file, "%06u-%s.bin", printer->job_id, printer->document) >= 0
            && write_file(target, file, printer->data, printer->length) == 0;
    }
    free(file);
    free(target);
    free(dir);
    drop_document(printer);
    return ok ? 1 : fail(ERROR_WRITE_FAULT);
}

EXPORT BOOL GetJobW(void *h, DWORD job_id, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed)
{
    printer_handle *printer = handle_of(h);
    if (needed) *needed = 0;
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (!needed) return fail(ERROR_INVALID_PARAMETER);
    if (level != 1) return fail(ERROR_INVALID_LEVEL);
    const char *root = spool_root();
    if (!root) return fail(RPC_S_SERVER_UNAVAILABLE);

    char *dir = join(root, printer->name), *held = dir ? join(dir, ".held") : NULL;
    char *file = NULL, *document = NULL, *path = NULL;
    DWORD status = 0, position = 0;
    struct stat st = {0};
    if (job_id && job_id == printer->job_id) {
        document = strdup(printer->document);
        status = JOB_STATUS_SPOOLING;
        st.st_mtime = time(NULL);
    } else if (dir && (file = find_job_file(dir, job_id))) {
        path = join(dir, file);
        status = JOB_STATUS_PRINTED | JOB_STATUS_COMPLETE;
    } else if (held && (file = find_job_file(held, job_id))) {
        path = join(held, file);
        DWORD state = printer_status(dir);
        status = (state & PRINTER_STATUS_OFFLINE ? JOB_STATUS_OFFLINE : 0)
            | (state & PRINTER_STATUS_PAPER_OUT ? JOB_STATUS_PAPEROUT : 0)
            | (state & PRINTER_STATUS_ERROR ? JOB_STATUS_ERROR : 0);
        position = 1;
    }
    if (path) stat(path, &st);
    if (file) {
        /* {id}-{document}.bin */
        size_t length = strlen(file);
        document = strndup(strchr(file, '-') + 1, length - (size_t)(strchr(file, '-') + 1 - file) - 4);
    }
    free(path);
    free(file);
    free(held);
    free(dir);
    if (!document) return fail(ERROR_INVALID_PARAMETER);

    char machine[256] = "localhost";
    gethostname(machine, sizeof machine - 1);
    struct passwd *user = getpwuid(geteuid());
    string_area measure = {NULL, 0};
    put_string(&measure, printer->name);
    put_string(&measure, machine);
    put_string(&measure, user ? user->pw_name : "");
    put_string(&measure, document);
    put_string(&measure, "RAW");
    size_t total = align8(sizeof(JOB_INFO_1W)) + measure.used;
    *needed = (DWORD)total;
    if (total > size || !buffer) {
        free(document);
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }

    JOB_INFO_1W *info = (JOB_INFO_1W *)buffer;
    string_area area = {buffer + align8(sizeof(JOB_INFO_1W)), 0};
    memset(info, 0, sizeof *info);
    info->JobId = job_id;
    info->pPrinterName = put_string(&area, printer->name);
    info->pMachineName = put_string(&area, machine);
    info->pUserName = put_string(&area, user ? user->pw_name : "");
    info->pDocument = put_string(&area, document);
    info->pDatatype = put_string(&area, "RAW");
    info->Status = status;
    info->Priority = 1;
    info->Position = position;
    struct tm utc;
    gmtime_r(&st.st_mtime, &utc);
    info->Submitted = (SYSTEMTIME){(uint16_t)(utc.tm_year + 1900), (uint16_t)(utc.tm_mon + 1), (uint16_t)utc.tm_wday,
        (uint16_t)utc.tm_mday, (uint16_t)utc.tm_hour, (uint16_t)utc.tm_min, (uint16_t)utc.tm_sec, 0};
    free(document);
    return 1;
}

EXPORT BOOL GetPrinterW(void *h, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed)
{
    printer_handle *printer = handle_of(h);
    if (needed) *needed = 0;
    if (!printer) return fail(ERROR_INVALID_HANDLE);
    if (!needed) return fail(ERROR_INVALID_PARAMETER);
    if (level != 2) return fail(ERROR_INVALID_LEVEL);
    const char *root = spool_root();
    if (!root) return fail(RPC_S_SERVER_UNAVAILABLE);
    if (!is_printer(root, printer->name)) return fail(ERROR_INVALID_PRINTER_NAME);
    string_area measure = {NULL, 0};
    fill_printer_info(NULL, &measure, root, printer->name);
    size_t total = align8(sizeof(PRINTER_INFO_2W)) + measure.used;
    *needed = (DWORD)total;
    if (total > size || !buffer) return fail(ERROR_INSUFFICIENT_BUFFER);
    string_area area = {buffer + align8(sizeof(PRINTER_INFO_2W)), 0};
    fill_printer_info((PRINTER_INFO_2W *)buffer, &area, root, printer->name);
    return 1;
}
