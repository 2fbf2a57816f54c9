/*
 * Stand-in for the Beko X30 TR device SDK (TokenX IntegrationHubCpp.dll) that the server's
 * Services/BekoX30WiredService.cs loads with NativeLibrary from BekoX30:NativeLibraryDirectory.
 * Built for this machine as an ELF shared library under the SDK's file name, IntegrationHubCpp.dll.
 * It exports what the service binds (cdecl): createCommunication, deleteCommunication, reconnect,
 * getActiveDeviceIndex, sendBasket, getFiscalInfo, setSerialInCallback, setDeviceStateCallback.
 * Strings in are UTF-16; strings out are BSTRs laid out as .NET allocates them on this system (a
 * malloc'd block, the 32-bit byte length just before the characters, the characters 8 bytes in), so
 * the service's Marshal.PtrToStringBSTR and Marshal.FreeBSTR work on them.
 *
 * It simulates one X30 TR connected over USB: its identity (fiscal id, model, fiscal sections) is
 * fixed below. A device thread reports the connection through the device state callback shortly
 * after the callback is set and again after reconnect (preceded by a disconnect). getFiscalInfo
 * answers {"fiscalId","sections":[{sectionNo,name,taxPercent}]} while connected. sendBasket returns
 * 1 when the device takes the basket (connected, none in progress) and 0 otherwise; the device then
 * reads the basket as BekoX30BasketBuilder writes it and, after the customer's payment time,
 * answers through the serial-in callback:
 *   type 3 {"basketID","status":0,"message","UUID","receiptNo","zNo","totalAmount"} for a sale it
 *     recorded: every item's sectionNo is a section of the device with the same taxPercent, line
 *     totals are price x quantity/1000 rounded half up, the adjust (discountOrSurcharge 0 discount,
 *     1 surcharge, type 0 amount in kurus) applies to their sum, the total is above zero and the
 *     payment items (type 1 cash, 3 card, 18 transfer) add up to it exactly;
 *   type 3 with status 2..8 and a message saying what is wrong for a basket it refuses
 *     (2 basketID not a UUID, 3 no items, 4 bad item, 5 section/tax, 6 total, 7 payments,
 *     8 information receipt buyer);
 *   type 9 {"status":1,"message"} when the basket is not a JSON object with a basketID.
 * Receipt numbers count up from 1 within Z report 1 while the library is loaded.
 */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint16_t WCHAR;
typedef void (*serial_in_callback)(int32_t type, WCHAR *value);
typedef void (*device_state_callback)(bool connected, WCHAR *fiscal_id);

static const char *const fiscal_id = "BX30TR000001";
static const struct { int number; const char *name; int tax_percent; } sections[] = {
    {1, "GENEL %20", 2000},
    {2, "YİYECEK %10", 1000},
    {3, "TEMEL GIDA %1", 100},
    {4, "İSTİSNA %0", 0},
};
#define SECTION_COUNT ((int)(sizeof sections / sizeof *sections))
#define CONNECT_DELAY_MS 500
#define RECONNECT_DELAY_MS 1000
#define PAYMENT_DELAY_MS 500
#define COMMUNICATION_MAGIC 0x42583330u

typedef struct {
    uint32_t magic;
    char *company;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    serial_in_callback serial;
    device_state_callback state;
    bool connected, stopping, disconnect_pending;
    int64_t connect_at;   /* when the device reports in, 0 when not scheduled */
    char *basket;         /* the basket being paid, UTF-8 */
    int64_t basket_done_at;
    int receipt_no, z_no;
} communication;

static int64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* ---- strings ---- */

#include "../utf16.h"

static WCHAR *bstr_from(const char *s)
{
    size_t units = to_utf16(s, NULL) - 1;
    unsigned char *block = malloc(8 + (units + 1) * sizeof(WCHAR));
    if (!block) return NULL;
    WCHAR *text = (WCHAR *)(block + 8);
    *(uint32_t *)(block + 4) = (uint32_t)(units * sizeof(WCHAR));
    to_utf16(s, text);
    return text;
}

static void bstr_free(WCHAR *text)
{
    if (text) free((unsigned char *)text - 8);
}

/* A growing UTF-8 buffer for JSON output. */
typedef struct { char *data; size_t length, capacity; } text;

static void append(text *t, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    char *piece = NULL;
    int n = vasprintf(&piece, format, args);
    va_end(args);
    if (n < 0) return;
    if (t->length + (size_t)n + 1 > t->capacity) {
        size_t capacity = t->capacity ? t->capacity : 256;
        while (capacity < t->length + (size_t)n + 1) capacity *= 2;
        char *grown = realloc(t->data, capacity);
        if (!grown) { free(piece); return; }
        t->data = grown;
        t->capacity = capacity;
    }
    memcpy(t->data + t->length, piece, (size_t)n + 1);
    t->length += (size_t)n;
    free(piece);
}

static void append_json_string(text *t, const char *s)
{
    append(t, "\"");
    for (const unsigned char *p = (const unsigned char *)s; *p; p++) {
        if (*p == '"' || *p == '\\') append(t, "\\%c", *p);
        else if (*p < 0x20) append(t, "\\u%04x", *p);
        else append(t, "%c", *p);
    }
    append(t, "\"");
}

/* ---- a small JSON reader ---- */

enum { J_NULL, J_BOOL, J_NUMBER, J_STRING, J_ARRAY, J_OBJECT };

typedef struct json {
    int type;
    bool boolean;
    double number;
    char *string;
    struct json **items;
    char **keys;
    size_t count;
} json;

static void json_free(json *v)
{
    if (!v) return;
    for (size_t i = 0; i < v->count; i++) {
        json_free(v->items[i]);
        if (v->keys) free(v->keys[i]);
    }
    free(v->items);
    free(v->keys);
    free(v->string);
    free(v);
}

typedef struct { const char *p; int depth; } reader;

static void skip_space(reader *r) { while (*r->p == ' ' || *r->p == '\t' || *r->p == '\n' || *r->p == '\r') r->p++; }

static int hex4(const char *p, uint32_t *value)
{
    *value = 0;
    for (int i = 0; i < 4; i++) {
        char c = p[i];
        int digit = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
        if (digit < 0) return 0;
        *value = *value * 16 + (uint32_t)digit;
    }
    return 1;
}

static char *read_string(reader *r)
{
    if (*r->p != '"') return NULL;
    r->p++;
    text out = {0};
    append(&out, "");
    while (*r->p != '"') {
        unsigned char c = (unsigned char)*r->p;
        if (!c || c < 0x20) { free(out.data); return NULL; }
        if (c != '\\') { append(&out, "%c", c); r->p++; continue; }
        r->p++;
        char e = *r->p++;
        uint32_t code;
        switch (e) {
        case '"': case '\\': case '/': append(&out, "%c", e); break;
        case 'b': append(&out, "\b"); break;
        case 'f': append(&out, "\f"); break;
        case 'n': append(&out, "\n"); break;
        case 'r': append(&out, "\r"); break;
        case 't': append(&out, "\t"); break;
        case 'u':
            if (!hex4(r->p, &code)) { free(out.data); return NULL; }
            r->p += 4;
            if (code >= 0xD800 && code < 0xDC00 && r->p[0] == '\\' && r->p[1] == 'u') {
                uint32_t low;
                if (hex4(r->p + 2, &low) && low >= 0xDC00 && low < 0xE000) {
                    code = 0x10000 + ((code - 0xD800) << 10) + (low - 0xDC00);
                    r->p += 6;
                }
            }
            if (code >= 0xD800 && code < 0xE000) code = 0xFFFD;
            if (code < 0x80) append(&out, "%c", code);
            else if (code < 0x800) append(&out, "%c%c", 0xC0 | code >> 6, 0x80 | (code & 0x3F));
            else if (code < 0x10000) append(&out, "%c%c%c", 0xE0 | code >> 12, 0x80 | ((code >> 6) & 0x3F), 0x80 | (code & 0x3F));
            else append(&out, "%c%c%c%c", 0xF0 | code >> 18, 0x80 | ((code >> 12) & 0x3F), 0x80 | ((code >> 6) & 0x3F), 0x80 | (code & 0x3F));
            break;
        default: free(out.data); return NULL;
        }
    }
    r->p++;
    return out.data;
}

static json *read_value(reader *r);

static int add_item(json *v, json *item, char *key)
{
    json **items = realloc(v->items, (v->count + 1) * sizeof *items);
    if (!items) return 0;
    v->items = items;
    if (v->type == J_OBJECT) {
        char **keys = realloc(v->keys, (v->count + 1) * sizeof *keys);
        if (!keys) return 0;
        v->keys = keys;
        v->keys[v->count] = key;
    }
    v->items[v->count++] = item;
    return 1;
}

static json *read_value(reader *r)
{
    skip_space(r);
    if (++r->depth > 64) return NULL;
    json *v = calloc(1, sizeof *v);
    if (!v) return NULL;
    if (*r->p == '{' || *r->p == '[') {
        char close = *r->p == '{' ? '}' : ']';
        v->type = close == '}' ? J_OBJECT : J_ARRAY;
        r->p++;
        skip_space(r);
        if (*r->p == close) { r->p++; r->depth--; return v; }
        for (;;) {
            char *key = NULL;
            if (v->type == J_OBJECT) {
                skip_space(r);
                if (!(key = read_string(r))) goto bad;
                skip_space(r);
                if (*r->p++ != ':') { free(key); goto bad; }
            }
            json *item = read_value(r);
            if (!item || !add_item(v, item, key)) { json_free(item); free(key); goto bad; }
            skip_space(r);
            if (*r->p == ',') { r->p++; continue; }
            if (*r->p++ == close) break;
            goto bad;
        }
    } else if (*r->p == '"') {
        v->type = J_STRING;
        if (!(v->string = read_string(r))) goto bad;
    } else if (strncmp(r->p, "true", 4) == 0 || strncmp(r->p, "false", 5) == 0) {
        v->type = J_BOOL;
        v->boolean = *r->p == 't';
        r->p += v->boolean ? 4 : 5;
    } else if (strncmp(r->p, "null", 4) == 0) {
        v->type = J_NULL;
        r->p += 4;
    } else if (*r->p == '-' || (*r->p >= '0' && *r->p <= '9')) {
        char *end;
        v->type = J_NUMBER;
        v->number = strtod(r->p, &end);
        if (end == r->p) goto bad;
        r->p = end;
    } else {
        goto bad;
    }
    r->depth--;
    return v;
bad:
    json_free(v);
    return NULL;
}

static json *json_parse(const char *s)
{
    reader r = {s, 0};
    json *v = read_value(&r);
    if (!v) return NULL;
    skip_space(&r);
    if (*r.p) { json_free(v); return NULL; }
    return v;
}

static json *member(const json *object, const char *key)
{
    if (!object || object->type != J_OBJECT) return NULL;
    for (size_t i = 0; i < object->count; i++)
        if (strcmp(object->keys[i], key) == 0) return object->items[i];
    return NULL;
}

static const char *string_of(const json *object, const char *key)
{
    json *v = member(object, key);
    return v && v->type == J_STRING ? v->string : NULL;
}

/* An integral number member within int32; returns 0 when absent or not such a number. */
static int int_of(const json *object, const char *key, long long *value)
{
    json *v = member(object, key);
    if (!v || v->type != J_NUMBER || v->number != floor(v->number) || fabs(v->number) > 2147483647.0) return 0;
    *value = (long long)v->number;
    return 1;
}

/* ---- the device ---- */

static int is_uuid(const char *s)
{
    static const char pattern[] = "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx";
    if (!s || strlen(s) != sizeof pattern - 1) return 0;
    for (size_t i = 0; pattern[i]; i++)
        if (pattern[i] == '-' ? s[i] != '-' : !((s[i] >= '0' && s[i] <= '9') || (s[i] >= 'a' && s[i] <= 'f') || (s[i] >= 'A' && s[i] <= 'F')))
            return 0;
    return 1;
}

static int all_digits(const char *s, size_t length)
{
    if (!s || strlen(s) != length) return 0;
    for (size_t i = 0; i < length; i++)
        if (s[i] < '0' || s[i] > '9') return 0;
    return 1;
}

static char *money(long long kurus)
{
    char *s = NULL;
    if (asprintf(&s, "%s%lld,%02lld TL", kurus < 0 ? "-" : "", llabs(kurus) / 100, llabs(kurus) % 100) < 0) return NULL;
    return s;
}

/* Checks a basket and works out its total; on refusal returns the status and sets *message. */
static int check_basket(const json *basket, long long *total, char **message)
{
#define REFUSE(code, ...) do { if (asprintf(message, __VA_ARGS__) < 0) *message = NULL; return code; } while (0)
    const char *id = string_of(basket, "basketID");
    if (!is_uuid(id)) REFUSE(2, "Sepet kimliği (basketID) UUID biçiminde değil.");

    json *items = member(basket, "items");
    if (!items || items->type != J_ARRAY || items->count == 0) REFUSE(3, "Sepette ürün yok.");
    long long sum = 0;
    for (size_t i = 0; i < items->count; i++) {
        json *item = items->items[i];
        const char *name = string_of(item, "name");
        long long price, quantity, section_no, tax;
        if (!name || !*name) REFUSE(4, "%zu. ürünün adı yok.", i + 1);
        if (!int_of(item, "price", &price) || price < 0) REFUSE(4, "%s: fiyat geçersiz.", name);
        if (!int_of(item, "quantity", &quantity) || quantity <= 0) REFUSE(4, "%s: miktar geçersiz.", name);
        if (!int_of(item, "sectionNo", &section_no) || !int_of(item, "taxPercent", &tax)) REFUSE(5, "%s: kısım veya KDV oranı yok.", name);
        int found = -1;
        for (int s = 0; s < SECTION_COUNT; s++)
            if (sections[s].number == section_no) found = s;
        if (found < 0) REFUSE(5, "%s: %lld numaralı kısım cihazda tanımlı değil.", name, section_no);
        if (sections[found].tax_percent != tax)
            REFUSE(5, "%s: KDV oranı (%lld) %lld. kısmın oranıyla (%d) uyuşmuyor.", name, tax, section_no, sections[found].tax_percent);
        sum += (price * quantity + 500) / 1000;
    }

    json *adjust = member(basket, "adjust");
    if (adjust && adjust->type != J_NULL) {
        long long kind, type, value;
        if (!int_of(adjust, "discountOrSurcharge", &kind) || kind < 0 || kind > 1
            || !int_of(adjust, "type", &type) || type != 0 || !int_of(adjust, "value", &value) || value < 0)
            REFUSE(6, "Sepetteki indirim/artırım geçersiz.");
        if (kind == 0 && value > sum) REFUSE(6, "İndirim ürün toplamını aşıyor.");
        sum += kind == 0 ? -value : value;
    }
    if (sum <= 0) REFUSE(6, "Sepet toplamı sıfırdan büyük olmalıdır.");

    json *payments = member(basket, "paymentItems");
    if (!payments || payments->type != J_ARRAY || payments->count == 0) REFUSE(7, "Sepette ödeme yok.");
    long long paid = 0;
    for (size_t i = 0; i < payments->count; i++) {
        long long amount, type;
        if (!int_of(payments->items[i], "amount", &amount) || amount <= 0) REFUSE(7, "%zu. ödemenin tutarı geçersiz.", i + 1);
        if (!int_of(payments->items[i], "type", &type) || (type != 1 && type != 3 && type != 18))
            REFUSE(7, "%zu. ödemenin tipi cihazda tanımlı değil.", i + 1);
        paid += amount;
    }
    if (paid != sum) {
        char *paid_text = money(paid), *sum_text = money(sum);
        if (asprintf(message, "Ödeme toplamı (%s) sepet toplamına (%s) eşit değil.", paid_text, sum_text) < 0) *message = NULL;
        free(paid_text);
        free(sum_text);
        return 7;
    }

    long long document_type = 0;
    if (member(basket, "documentType") && !int_of(basket, "documentType", &document_type)) document_type = -1;
    if (document_type < 0 || document_type > 2) REFUSE(8, "Belge tipi geçersiz.");
    if (document_type != 0) {
        const char *tax_id = string_of(member(basket, "customerInfo"), "taxID");
        const char *serial = string_of(member(basket, "infoReceiptInfo"), "serialNo");
        if (!all_digits(tax_id, 10) && !all_digits(tax_id, 11)) REFUSE(8, "Alıcının vergi kimlik numarası 10 ya da 11 haneli olmalıdır.");
        if (!serial || !*serial) REFUSE(8, "Bilgi fişi seri numarası yok.");
    }
    *total = sum;
    return 0;
#undef REFUSE
}

/* Works the basket through; returns the serial-in type and sets *answer (UTF-8 JSON). */
static int process_basket(communication *c, const char *source, char **answer)
{
    text out = {0};
    json *basket = json_parse(source);
    const char *id = string_of(basket, "basketID");
    if (!basket || basket->type != J_OBJECT || !id) {
        append(&out, "{\"status\":1,\"message\":");
        append_json_string(&out, basket && basket->type == J_OBJECT ? "Sepette basketID yok." : "Sepet JSON nesnesi olarak okunamadı.");
        append(&out, "}");
        json_free(basket);
        *answer = out.data;
        return 9;
    }

    long long total = 0;
    char *message = NULL;
    int status = check_basket(basket, &total, &message);
    append(&out, "{\"basketID\":");
    append_json_string(&out, id);
    if (status != 0) {
        append(&out, ",\"status\":%d,\"message\":", status);
        append_json_string(&out, message ? message : "Sepet reddedildi.");
    } else {
        unsigned char random[16];
        if (getrandom(random, sizeof random, 0) != (ssize_t)sizeof random)
            for (size_t i = 0; i < sizeof random; i++) random[i] = (unsigned char)rand();
        random[6] = (unsigned char)((random[6] & 0x0F) | 0x40);
        random[8] = (unsigned char)((random[8] & 0x3F) | 0x80);
        pthread_mutex_lock(&c->lock);
        int receipt_no = ++c->receipt_no, z_no = c->z_no;
        pthread_mutex_unlock(&c->lock);
        append(&out, ",\"status\":0,\"message\":\"Satış tamamlandı.\",\"UUID\":\"");
        for (int i = 0; i < 16; i++) append(&out, i == 4 || i == 6 || i == 8 || i == 10 ? "-%02x" : "%02x", random[i]);
        append(&out, "\",\"receiptNo\":%d,\"zNo\":%d,\"totalAmount\":%lld", receipt_no, z_no, total);
    }
    append(&out, "}");
    free(message);
    json_free(basket);
    *answer = out.data;
    return 3;
}

static char *fiscal_info_json(void)
{
    text out = {0};
    append(&out, "{\"fiscalId\":");
    append_json_string(&out, fiscal_id);
    append(&out, ",\"sections\":[");
    for (int i = 0; i < SECTION_COUNT; i++) {
        append(&out, "%s{\"sectionNo\":%d,\"name\":", i ? "," : "", sections[i].number);
        append_json_string(&out, sections[i].name);
        append(&out, ",\"taxPercent\":%d}", sections[i].tax_percent);
    }
    append(&out, "]}");
    return out.data;
}

/* The device thread: every callback comes from here, never from inside an export. */
static void *device_main(void *argument)
{
    communication *c = argument;
    pthread_mutex_lock(&c->lock);
    while (!c->stopping) {
        int64_t now = now_ms();
        if (c->disconnect_pending) {
            c->disconnect_pending = false;
            c->connected = false;
            device_state_callback state = c->state;
            pthread_mutex_unlock(&c->lock);
            if (state) state(false, NULL);
            pthread_mutex_lock(&c->lock);
            continue;
        }
        if (c->connect_at && now >= c->connect_at && c->state) {
            c->connect_at = 0;
            c->connected = true;
            device_state_callback state = c->state;
            pthread_mutex_unlock(&c->lock);
            WCHAR *id = bstr_from(fiscal_id);
            state(true, id);
            bstr_free(id);
            pthread_mutex_lock(&c->lock);
            continue;
        }
        if (c->basket && now >= c->basket_done_at) {
            char *basket = c->basket, *answer = NULL;
            pthread_mutex_unlock(&c->lock);
            int type = process_basket(c, basket, &answer);
            pthread_mutex_lock(&c->lock);
            serial_in_callback serial = c->serial;
            c->basket = NULL;
            pthread_mutex_unlock(&c->lock);
            WCHAR *value = answer ? bstr_from(answer) : NULL;
            if (serial) serial(type, value);
            bstr_free(value);
            free(answer);
            free(basket);
            pthread_mutex_lock(&c->lock);
            continue;
        }
        int64_t next = 0;
        if (c->connect_at && c->state) next = c->connect_at;
        if (c->basket && (!next || c->basket_done_at < next)) next = c->basket_done_at;
        if (!next) {
            pthread_cond_wait(&c->wake, &c->lock);
        } else {
            struct timespec until;
            clock_gettime(CLOCK_MONOTONIC, &until);
            int64_t wait = next - now, nanos = until.tv_nsec + (wait % 1000) * 1000000;
            until.tv_sec += wait / 1000 + nanos / 1000000000;
            until.tv_nsec = nanos % 1000000000;
            pthread_cond_timedwait(&c->wake, &c->lock, &until);
        }
    }
    pthread_mutex_unlock(&c->lock);
    return NULL;
}

static communication *communication_of(void *handle)
{
    communication *c = handle;
    return c && c->magic == COMMUNICATION_MAGIC ? c : NULL;
}

EXPORT void *createCommunication(const WCHAR *company_name)
{
    if (!company_name || !*company_name) return NULL;
    communication *c = calloc(1, sizeof *c);
    if (!c) return NULL;
    pthread_condattr_t attributes;
    pthread_condattr_init(&attributes);
    pthread_condattr_setclock(&attributes, CLOCK_MONOTONIC);
    pthread_cond_init(&c->wake, &attributes);
    pthread_condattr_destroy(&attributes);
    pthread_mutex_init(&c->lock, NULL);
    c->magic = COMMUNICATION_MAGIC;
    c->company = to_utf8(company_name);
    c->z_no = 1;
    if (pthread_create(&c->thread, NULL, device_main, c) != 0) {
        free(c->company);
        free(c);
        return NULL;
    }
    return c;
}

EXPORT void deleteCommunication(void *handle)
{
    communication *c = communication_of(handle);
    if (!c) return;
    pthread_mutex_lock(&c->lock);
    c->stopping = true;
    pthread_cond_signal(&c->wake);
    pthread_mutex_unlock(&c->lock);
    pthread_join(c->thread, NULL);
    c->magic = 0;
    free(c->basket);
    free(c->company);
    pthread_cond_destroy(&c->wake);
    pthread_mutex_destroy(&c->lock);
    free(c);
}

EXPORT void reconnect(void *handle)
{
    communication *c = communication_of(handle);
    if (!c) return;
    pthread_mutex_lock(&c->lock);
    c->disconnect_pending = true;
    c->connect_at = now_ms() + RECONNECT_DELAY_MS;
    pthread_cond_signal(&c->wake);
    pthread_mutex_unlock(&c->lock);
}

/* 0 for an X30 TR, -1 while no device is connected. */
EXPORT int32_t getActiveDeviceIndex(void *handle)
{
    communication *c = communication_of(handle);
    if (!c) return -1;
    pthread_mutex_lock(&c->lock);
    int32_t index = c->connected ? 0 : -1;
    pthread_mutex_unlock(&c->lock);
    return index;
}

/* The caller owns the BSTR; NULL while no device is connected. */
EXPORT WCHAR *getFiscalInfo(void *handle)
{
    communication *c = communication_of(handle);
    if (!c) return NULL;
    pthread_mutex_lock(&c->lock);
    bool connected = c->connected;
    pthread_mutex_unlock(&c->lock);
    if (!connected) return NULL;
    char *info = fiscal_info_json();
    WCHAR *result = info ? bstr_from(info) : NULL;
    free(info);
    return result;
}

EXPORT int32_t sendBasket(void *handle, const WCHAR *basket_json)
{
    communication *c = communication_of(handle);
    if (!c || !basket_json) return 0;
    pthread_mutex_lock(&c->lock);
    int32_t accepted = c->connected && !c->basket;
    if (accepted) {
        c->basket = to_utf8(basket_json);
        c->basket_done_at = now_ms() + PAYMENT_DELAY_MS;
        accepted = c->basket != NULL;
        pthread_cond_signal(&c->wake);
    }
    pthread_mutex_unlock(&c->lock);
    return accepted;
}

EXPORT void setSerialInCallback(void *handle, serial_in_callback callback)
{
    communication *c = communication_of(handle);
    if (!c) return;
    pthread_mutex_lock(&c->lock);
    c->serial = callback;
    pthread_mutex_unlock(&c->lock);
}

EXPORT void setDeviceStateCallback(void *handle, device_state_callback callback)
{
    communication *c = communication_of(handle);
    if (!c) return;
    pthread_mutex_lock(&c->lock);
    c->state = callback;
    /* The plugged-in device reports in once someone listens. */
    if (callback && !c->connected && !c->connect_at) c->connect_at = now_ms() + CONNECT_DELAY_MS;
    pthread_cond_signal(&c->wake);
    pthread_mutex_unlock(&c->lock);
}
