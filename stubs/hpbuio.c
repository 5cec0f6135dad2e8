/*
 * Stand-in for the vendor's native device I/O libraries hpbuio64 and hpbuiodm64, which cannot be
 * had here. stubs/build.sh builds this one file under both names. It is written from the callers
 * in src/ and does the real work: devices are folders under $HPBUIO_DEVICES (see README.md), HTTP
 * goes through libcurl and SNMP through net-snmp to the device's IP address.
 * Strings from src/ arrive as UTF-16 (CharSet.Unicode under Mono); handles are pointers made here.
 */
#include <arpa/inet.h>
#include <curl/curl.h>
#include <dirent.h>
#include <limits.h>
#include <net-snmp/net-snmp-config.h>
#include <net-snmp/net-snmp-includes.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { char dir[PATH_MAX]; char ip[INET6_ADDRSTRLEN]; } Address;

typedef struct { long status; uint16_t *type; char *data; size_t len; } Response;

typedef struct {
    char host[INET6_ADDRSTRLEN + 2];
    int port, auth;
    char *uri, *user, *pass, *body, method[8];
    int64_t bodylen;
    struct curl_slist *headers;
    Response response;
} Request;

typedef struct { char dir[PATH_MAX]; int connected; } Provider;

/* UTF-16 to a malloc'd UTF-8 string. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, i;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* An ASCII string widened to UTF-16 within max characters, terminator included. */
static void widen(const char *s, uint16_t *out, size_t max)
{
    size_t i;
    for (i = 0; s[i] && i + 1 < max; i++) out[i] = (unsigned char)s[i];
    if (max > 0) out[i] = 0;
}

/* The whole file dir/name, NUL-terminated, or NULL. */
static char *read_file(const char *dir, const char *name, size_t *len)
{
    char path[PATH_MAX + 64];
    if (!dir[0]) return NULL;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    char *data = malloc(n + 1);
    rewind(f);
    *len = fread(data, 1, n, f);
    data[*len] = 0;
    fclose(f);
    return data;
}

/* A one-line file (ip, serial) without its line end, or NULL. */
static char *read_line(const char *dir, const char *name)
{
    size_t len;
    char *s = read_file(dir, name, &len);
    if (s) s[strcspn(s, "\r\n")] = 0;
    return s;
}

/* The device folder called name in $HPBUIO_DEVICES: link 0 wants the folder itself (port name),
   1 a symlink to it (queue or WSD name), -1 either. */
static int device_dir(const char *name, int link, char *dir)
{
    const char *root = getenv("HPBUIO_DEVICES");
    char path[PATH_MAX + NAME_MAX];
    struct stat st;
    if (!root || !name[0] || name[0] == '.' || strchr(name, '/')) return 0;
    snprintf(path, sizeof path, "%s/%s", root, name);
    if (lstat(path, &st) != 0 || (link >= 0 && (S_ISLNK(st.st_mode) != 0) != link)) return 0;
    return realpath(path, dir) && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

static void point_at_device(Address *a, const char *dir)
{
    char *ip = read_line(dir, "ip");
    snprintf(a->dir, sizeof a->dir, "%s", dir);
    snprintf(a->ip, sizeof a->ip, "%s", ip ? ip : "");
    free(ip);
}

static Address *device_address(const uint16_t *name16, int link)
{
    char *name = utf8(name16), dir[PATH_MAX];
    Address *a = NULL;
    if (device_dir(name, link, dir)) point_at_device(a = calloc(1, sizeof *a), dir);
    free(name);
    return a;
}

Address *CreateAddressFromPortName(const uint16_t *name) { return device_address(name, 0); }
Address *CreateAddressFromQueueName(const uint16_t *name) { return device_address(name, 1); }

Address *CreateAddressFromIPAddress(const uint16_t *ip16)
{
    char *ip = utf8(ip16);
    unsigned char bin[sizeof(struct in6_addr)];
    Address *a = NULL;
    if (inet_pton(AF_INET, ip, bin) == 1 || inet_pton(AF_INET6, ip, bin) == 1) {
        a = calloc(1, sizeof *a);
        snprintf(a->ip, sizeof a->ip, "%s", ip);
    }
    free(ip);
    return a;
}

void DisposeAddress(Address *a) { free(a); }

int GetDeviceAttribute(Address *a, int code, char *buf, int size)
{
    char name[16];
    size_t len;
    char *data;
    if (size > 0) buf[0] = 0;
    snprintf(name, sizeof name, "ioctl-%08x", (unsigned)code);
    if (!a || !(data = read_file(a->dir, name, &len))) return -1;
    if (size > 0) {
        if (len >= (size_t)size) len = size - 1;
        memcpy(buf, data, len);
        buf[len] = 0;
    }
    free(data);
    return 0;
}

int GetDeviceAttributeExt(Address *a, int code, const unsigned char *in, int inSize, char *out, int outSize)
{
    char name[NAME_MAX + 1];
    size_t len;
    char *data;
    int i, n = snprintf(name, sizeof name, "ioctl-%08x-", (unsigned)code);
    if (outSize > 0) memset(out, 0, outSize);
    if (inSize < 0 || n + 2 * inSize >= (int)sizeof name) return -1;
    for (i = 0; i < inSize; i++) n += sprintf(name + n, "%02x", in[i]);
    if (!a || !(data = read_file(a->dir, name, &len))) return -1;
    memcpy(out, data, len < (size_t)outSize ? len : (size_t)outSize);
    free(data);
    return 0;
}

int ResolveWSDPortToIPAddress(const uint16_t *name16, char *buf, int size)
{
    char *name = utf8(name16), dir[PATH_MAX], *ip = NULL;
    if (size > 0) buf[0] = 0;
    if (device_dir(name, -1, dir)) ip = read_line(dir, "ip");
    free(name);
    if (!ip) return -1;
    snprintf(buf, size, "%s", ip);
    free(ip);
    return 0;
}

int GetDeviceLocaleStrings(Address *a, const uint16_t *lang16, char **buffer)
{
    char *lang = utf8(lang16), name[NAME_MAX + 1];
    size_t len;
    snprintf(name, sizeof name, "strings-%s", lang);
    *buffer = a && !strchr(lang, '/') ? read_file(a->dir, name, &len) : NULL;
    free(lang);
    return *buffer ? 0 : -1;
}

int DisposeStringBuffer(char *buffer)
{
    free(buffer);
    return 0;
}

/* HTTP */

int CreateHTTPRequest(Address *a, Request **out, int type)
{
    /* The network stream types are their own TCP port; the channel types have none. */
    if (!a || !a->ip[0] || (type != 80 && type != 443 && type != 631 && type != 7627 && type != 8080 && type != 9100))
        return -1;
    Request *r = calloc(1, sizeof *r);
    snprintf(r->host, sizeof r->host, strchr(a->ip, ':') ? "[%s]" : "%s", a->ip);
    r->port = type;
    r->uri = strdup("/");
    strcpy(r->method, "GET");
    *out = r;
    return 0;
}

int CreateHTTPRequestEx(Address *a, Request **out, int type) { return CreateHTTPRequest(a, out, type); }

static void set_string(char **field, const uint16_t *value)
{
    free(*field);
    *field = utf8(value);
}

void SetURI(Request *r, const uint16_t *uri) { set_string(&r->uri, uri); }
void SetUserName(Request *r, const uint16_t *user) { set_string(&r->user, user); }
void SetPassword(Request *r, const uint16_t *pass) { set_string(&r->pass, pass); }
void SetAuthScheme(Request *r, int scheme) { r->auth = scheme; }

int SetMethod(Request *r, const uint16_t *method16)
{
    static const char *known[] = { "GET", "HEAD", "POST", "PUT", "DELETE" };
    char *method = utf8(method16);
    int i, rc = -1;
    for (i = 0; i < 5; i++)
        if (strcmp(method, known[i]) == 0) { strcpy(r->method, method); rc = 0; }
    free(method);
    return rc;
}

void SetHeader(Request *r, const uint16_t *name16, const uint16_t *value16)
{
    char *name = utf8(name16), *value = utf8(value16), line[4096];
    snprintf(line, sizeof line, "%s: %s", name, value);
    r->headers = curl_slist_append(r->headers, line);
    free(name);
    free(value);
}

void SetContentType(Request *r, const uint16_t *type)
{
    static const uint16_t name[] = { 'C', 'o', 'n', 't', 'e', 'n', 't', '-', 'T', 'y', 'p', 'e', 0 };
    SetHeader(r, name, type);
}

void SetContent(Request *r, const char *buffer, int64_t size)
{
    free(r->body);
    r->body = malloc(size > 0 ? size : 1);
    memcpy(r->body, buffer, size);
    r->bodylen = size;
}

static size_t collect(char *data, size_t size, size_t n, void *user)
{
    Response *resp = user;
    resp->data = realloc(resp->data, resp->len + size * n + 1);
    memcpy(resp->data + resp->len, data, size * n);
    resp->len += size * n;
    resp->data[resp->len] = 0;
    return size * n;
}

static void clear_response(Response *resp)
{
    free(resp->type);
    free(resp->data);
    memset(resp, 0, sizeof *resp);
}

int GetResponse(Request *r, Response **out)
{
    char url[PATH_MAX + 128], *type;
    CURL *c = curl_easy_init();
    Response *resp = &r->response;
    int rc;
    clear_response(resp);
    snprintf(url, sizeof url, "%s://%s:%d%s%s", r->port == 443 ? "https" : "http", r->host, r->port,
             r->uri[0] == '/' ? "" : "/", r->uri);
    curl_easy_setopt(c, CURLOPT_URL, url);
    if (strcmp(r->method, "HEAD") == 0) curl_easy_setopt(c, CURLOPT_NOBODY, 1L);
    else curl_easy_setopt(c, CURLOPT_CUSTOMREQUEST, r->method);
    if (r->body) {
        curl_easy_setopt(c, CURLOPT_POSTFIELDSIZE_LARGE, (curl_off_t)r->bodylen);
        curl_easy_setopt(c, CURLOPT_POSTFIELDS, r->body);
    }
    curl_easy_setopt(c, CURLOPT_HTTPHEADER, r->headers);
    switch (r->auth) {
    case 1: curl_easy_setopt(c, CURLOPT_HTTPAUTH, CURLAUTH_BASIC); break;
    case 2: case 3: case 4: curl_easy_setopt(c, CURLOPT_HTTPAUTH, CURLAUTH_DIGEST); break;
    case 5:
        curl_easy_setopt(c, CURLOPT_HTTPAUTH, CURLAUTH_BEARER);
        curl_easy_setopt(c, CURLOPT_XOAUTH2_BEARER, r->pass);
        break;
    }
    if (r->auth >= 1 && r->auth <= 4) {
        curl_easy_setopt(c, CURLOPT_USERNAME, r->user ? r->user : "");
        curl_easy_setopt(c, CURLOPT_PASSWORD, r->pass ? r->pass : "");
    }
    curl_easy_setopt(c, CURLOPT_WRITEFUNCTION, collect);
    curl_easy_setopt(c, CURLOPT_WRITEDATA, resp);
    rc = curl_easy_perform(c);
    if (rc == CURLE_OK) {
        curl_easy_getinfo(c, CURLINFO_RESPONSE_CODE, &resp->status);
        curl_easy_getinfo(c, CURLINFO_CONTENT_TYPE, &type);
        if (!type) type = "";
        resp->type = malloc((strlen(type) + 1) * sizeof(uint16_t));
        widen(type, resp->type, strlen(type) + 1);
        *out = resp;
    }
    curl_easy_cleanup(c);
    return rc == CURLE_OK ? 0 : -1;
}

int GetStatusCode(Response *resp) { return (int)resp->status; }
uint16_t *GetContentType(Response *resp) { return resp->type; }
int GetContentAvailable(Response *resp) { return (int)resp->len; }
char *GetContent(Response *resp) { return resp->data ? resp->data : ""; }

void DisposeHTTPRequest(Request *r)
{
    clear_response(&r->response);
    curl_slist_free_all(r->headers);
    free(r->uri);
    free(r->user);
    free(r->pass);
    free(r->body);
    free(r);
}

/* USB firmware update: the device is found by its serial number. */

Provider *CreateFWUpdateProvider(void) { return calloc(1, sizeof(Provider)); }

int GetDeviceConnection(Provider *p, const uint16_t *serial16, Address *a)
{
    const char *root = getenv("HPBUIO_DEVICES");
    char *serial = utf8(serial16), *found;
    DIR *d = root ? opendir(root) : NULL;
    struct dirent *e;
    p->connected = 0;
    while (d && !p->connected && (e = readdir(d))) {
        if (!device_dir(e->d_name, 0, p->dir) || !(found = read_line(p->dir, "serial"))) continue;
        p->connected = strcmp(found, serial) == 0;
        free(found);
    }
    if (d) closedir(d);
    free(serial);
    if (p->connected && a) point_at_device(a, p->dir);
    return p->connected;
}

int WriteFirmwareUpdateData(Provider *p, const char *buffer, int length)
{
    char path[PATH_MAX + 16];
    if (!p->connected) return -1;
    snprintf(path, sizeof path, "%s/firmware", p->dir);
    FILE *f = fopen(path, "ab");
    if (!f) return -1;
    int written = (int)fwrite(buffer, 1, length, f);
    fclose(f);
    return written;
}

void CloseDeviceConnection(Provider *p) { p->connected = 0; }

/* SNMP v2c, community public, on UDP 161 of the device. Values travel in a 24-byte VARIANT. */

enum { S_OK = 0, E_FAIL = -1, INVALIDARG = -2 };
enum { VT_EMPTY = 0, VT_I2 = 2, VT_I4 = 3, VT_BSTR = 8, VT_I1 = 16, VT_UI1 = 17, VT_UI2 = 18, VT_UI4 = 19, VT_INT = 22, VT_UINT = 23 };

typedef struct {
    uint16_t vt, reserved[3];
    union { int8_t i1; int16_t i2; int32_t i4; uint8_t ui1; uint16_t ui2; uint32_t ui4; uint16_t *bstr; void *record[2]; } u;
} VARIANT;

/* A BSTR: the byte length, then the UTF-16 characters, each widened from a byte of s. */
static uint16_t *make_bstr(const unsigned char *s, size_t n)
{
    uint32_t *p = malloc(4 + 2 * n + 2);
    uint16_t *w = (uint16_t *)(p + 1);
    size_t i;
    p[0] = 2 * n;
    for (i = 0; i < n; i++) w[i] = s[i];
    w[n] = 0;
    return w;
}

static void oid_text(const oid *name, size_t len, char *text, size_t size)
{
    size_t i, n = 0;
    text[0] = 0;
    for (i = 0; i < len && n < size; i++) n += snprintf(text + n, size - n, i ? ".%lu" : "%lu", (unsigned long)name[i]);
}

static void to_variant(const netsnmp_variable_list *var, VARIANT *v)
{
    char text[MAX_OID_LEN * 11];
    const unsigned char *ip = var->val.string;
    switch (var->type) {
    case ASN_INTEGER: v->vt = VT_I4; v->u.i4 = (int32_t)*var->val.integer; break;
    case ASN_COUNTER: case ASN_GAUGE: case ASN_TIMETICKS: v->vt = VT_UI4; v->u.ui4 = (uint32_t)*var->val.integer; break;
    case ASN_OCTET_STR: v->vt = VT_BSTR; v->u.bstr = make_bstr(var->val.string, var->val_len); break;
    case ASN_IPADDRESS:
        snprintf(text, sizeof text, "%u.%u.%u.%u", ip[0], ip[1], ip[2], ip[3]);
        v->vt = VT_BSTR; v->u.bstr = make_bstr((unsigned char *)text, strlen(text));
        break;
    case ASN_OBJECT_ID:
        oid_text(var->val.objid, var->val_len / sizeof(oid), text, sizeof text);
        v->vt = VT_BSTR; v->u.bstr = make_bstr((unsigned char *)text, strlen(text));
        break;
    }
}

int CreateMIBConnection(Address *a, void **out)
{
    static int ready;
    char peer[INET6_ADDRSTRLEN + 16];
    netsnmp_session s;
    if (!a || !a->ip[0]) return E_FAIL;
    if (!ready) {
        /* OIDs are numeric: load no MIB files and no configuration, so net-snmp prints nothing. */
        setenv("MIBS", "", 1);
        netsnmp_ds_set_boolean(NETSNMP_DS_LIBRARY_ID, NETSNMP_DS_LIB_DONT_READ_CONFIGS, 1);
        init_snmp("hpbuio");
        ready = 1;
    }
    snmp_sess_init(&s);
    snprintf(peer, sizeof peer, strchr(a->ip, ':') ? "udp6:[%s]:161" : "udp:%s:161", a->ip);
    s.peername = peer;
    s.version = SNMP_VERSION_2c;
    s.community = (u_char *)"public";
    s.community_len = 6;
    *out = snmp_sess_open(&s);
    return *out ? S_OK : E_FAIL;
}

/* Sends one GET, GETNEXT or SET of oid16; S_OK leaves the answer in *response for the caller to free. */
static int exchange(void *sess, int command, const uint16_t *oid16, const VARIANT *v, netsnmp_pdu **response)
{
    oid name[MAX_OID_LEN];
    size_t len = MAX_OID_LEN;
    char *text = utf8(oid16);
    netsnmp_pdu *pdu = snmp_pdu_create(command);
    long number;
    int ok = read_objid(text, name, &len), type;
    free(text);
    *response = NULL;
    if (!ok) { snmp_free_pdu(pdu); return E_FAIL; }
    if (command != SNMP_MSG_SET) snmp_add_null_var(pdu, name, len);
    else if (v->vt == VT_BSTR) {
        text = utf8(v->u.bstr);
        snmp_pdu_add_variable(pdu, name, len, ASN_OCTET_STR, text, strlen(text));
        free(text);
    } else {
        switch (v->vt) {
        case VT_I1: number = v->u.i1; break;
        case VT_I2: number = v->u.i2; break;
        case VT_I4: case VT_INT: number = v->u.i4; break;
        case VT_UI1: number = v->u.ui1; break;
        case VT_UI2: number = v->u.ui2; break;
        case VT_UI4: case VT_UINT: number = v->u.ui4; break;
        default: snmp_free_pdu(pdu); return INVALIDARG;
        }
        snmp_pdu_add_variable(pdu, name, len, ASN_INTEGER, &number, sizeof number);
    }
    if (snmp_sess_synch_response(sess, pdu, response) != STAT_SUCCESS || (*response)->errstat != SNMP_ERR_NOERROR)
        return E_FAIL;
    type = (*response)->variables->type;
    return type == SNMP_NOSUCHOBJECT || type == SNMP_NOSUCHINSTANCE || type == SNMP_ENDOFMIBVIEW ? E_FAIL : S_OK;
}

int GetValue(void *sess, const uint16_t *oid16, VARIANT *value)
{
    netsnmp_pdu *response;
    int rc = exchange(sess, SNMP_MSG_GET, oid16, NULL, &response);
    if (rc == S_OK) to_variant(response->variables, value);
    if (response) snmp_free_pdu(response);
    return rc;
}

int GetNextValue(void *sess, const uint16_t *oid16, uint16_t *nextOid, int maxLength, VARIANT *value)
{
    char text[MAX_OID_LEN * 11];
    netsnmp_pdu *response;
    int rc = exchange(sess, SNMP_MSG_GETNEXT, oid16, NULL, &response);
    if (maxLength > 0) nextOid[0] = 0;
    if (rc == S_OK) {
        oid_text(response->variables->name, response->variables->name_length, text, sizeof text);
        widen(text, nextOid, maxLength > 0 ? maxLength : 0);
        to_variant(response->variables, value);
    }
    if (response) snmp_free_pdu(response);
    return rc;
}

int SetValue(void *sess, const uint16_t *oid16, const VARIANT *value)
{
    netsnmp_pdu *response;
    int rc = exchange(sess, SNMP_MSG_SET, oid16, value, &response);
    if (response) snmp_free_pdu(response);
    return rc;
}

void SetTimeOut(void *sess, int timeOut) { snmp_sess_session(sess)->timeout = timeOut * 1000L; }
int GetTimeOut(void *sess) { return (int)(snmp_sess_session(sess)->timeout / 1000); }
void DisposeMIBConnection(void *sess) { snmp_sess_close(sess); }
