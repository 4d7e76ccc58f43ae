/*
 * stubs/xray.c - stand-in for the libXray VPN core, used when NORRORIO VPN
 * runs under Mono on Linux (see /work/shared/hosts.md section 3).
 *
 * Build (from the repository root), then place libXray.so beside
 * NORRORIO.VPN.exe; Mono resolves the DllImport "libXray.dll" to it:
 *
 *     gcc -shared -fPIC -O2 -pthread -o libXray.so stubs/xray.c
 *
 * Contract (Core.cs, Invoke): two cdecl exports,
 *     char *CGoInvoke(const char *request);   request and reply are UTF-8
 *     void  CGoFree(char *reply);             frees what CGoInvoke returned
 * The request is {"apiVersion":3,"method":M,"payload":{...}}. The reply is a
 * malloc'd NUL-terminated JSON object, {"success":true,"data":...} or
 * {"success":false,"error":"..."}. NULL is returned only when memory runs out.
 *
 * What it does
 *  - convertShareLinksToXrayJson {"text":"<link>"}: accepts exactly one
 *    vless:// link of the kind Core.Validate passes (GUID user, port 1-65535,
 *    security=reality, type=tcp with flow=xtls-rprx-vision or type=xhttp,
 *    non-blank pbk and sni, no repeated query key; IPv6 hosts in brackets)
 *    and answers with data as a JSON object (not a string):
 *      {"outbounds":[{"protocol":"vless",
 *        "settings":{"vnext":[{"address":H,"port":P,
 *          "users":[{"id":UUID,"encryption":"none","flow":F}]}]},
 *        "streamSettings":{"network":T,"security":"reality",
 *          "realitySettings":{"publicKey":PBK,"serverName":SNI,
 *            "fingerprint":FP,"shortId":SID,"spiderX":SPX}
 *          [,"xhttpSettings":{"path":...,"mode":...[,"host":...]}]}}]}
 *    Anything else (other schemes, hysteria2, several links, bad GUID...)
 *    gets success:false.
 *  - runXray {"xrayJson":"<config>"}: stops any running instance, reads the
 *    node (host, port) from the outbound tagged "proxy" (settings.vnext[0],
 *    settings.servers[0], or the flat settings.address/port of the
 *    hysteria2 outbound Core.Outbound builds), binds every inbound whose
 *    protocol is "socks" on its listen address and port, and only then
 *    replies. A failed bind closes everything already bound and replies
 *    success:false. Each socks inbound speaks SOCKS5 without authentication;
 *    a CONNECT (IPv4, domain or IPv6 destination) is answered only after a
 *    TCP connection to the NODE is up, and then bytes are relayed both ways
 *    between the client and the node. The requested destination is read and
 *    ignored: nothing is ever dialled except the node address.
 *  - stopXray {}: closes the listeners and every relay and waits for the
 *    worker threads; always success:true, also when idle, safe to repeat and
 *    to call from any thread.
 *
 * What it does not do
 *  - no VLESS, REALITY, XTLS, XHTTP, TLS or hysteria protocol: the bytes the
 *    client sends through the socks port reach the node unchanged, so the
 *    node must itself serve what the client speaks inside the tunnel (for
 *    NORRORIO that is the stub HTTPS server on 127.0.0.1:443). A hysteria2
 *    node is dialled over TCP, not QUIC;
 *  - no routing, "direct" outbound, DNS, tun, sniffing, env, log, stats or
 *    policy; inbounds other than socks are ignored;
 *  - no SOCKS UDP ASSOCIATE or BIND (answered "command not supported"), no
 *    SOCKS4, no socks authentication, no HTTP proxy on the socks port;
 *  - no other libXray method (they get success:false).
 *
 * Threads: one accept thread per running instance plus one detached thread
 * per connection; a pipe wakes them all on stop. Every fd is close-on-exec,
 * so processes Mono starts do not inherit listeners. An omitted "listen"
 * means 127.0.0.1 (the real core would listen on all addresses).
 *
 * The JSON reader below is a small scanner over the text: it checks the
 * whole document's syntax once and then looks values up by key or index.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define MAX_CONNS 1024          /* concurrent relays per instance */
#define RELAY_BUF 32768         /* per direction */
#define HANDSHAKE_MS 30000      /* whole SOCKS greeting + request */
#define DIAL_MS 10000           /* TCP connect to the node */
#define STOP_WAIT_MS 3000       /* longest stopXray waits for a stuck thread */

/* ------------------------------------------------------------------ */
/* Growing output buffer                                               */
/* ------------------------------------------------------------------ */

typedef struct {
    char *p;
    size_t n, cap;
    int oom;
} sb_t;

static void sb_putn(sb_t *b, const char *s, size_t n)
{
    if (b->oom) return;
    if (b->n + n + 1 > b->cap) {
        size_t cap = b->cap ? b->cap : 256;
        while (cap < b->n + n + 1) cap *= 2;
        char *p = realloc(b->p, cap);
        if (!p) { b->oom = 1; return; }
        b->p = p;
        b->cap = cap;
    }
    memcpy(b->p + b->n, s, n);
    b->n += n;
    b->p[b->n] = 0;
}

static void sb_puts(sb_t *b, const char *s) { sb_putn(b, s, strlen(s)); }

static void sb_printf(sb_t *b, const char *fmt, ...)
{
    char tmp[64];
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(tmp, sizeof tmp, fmt, ap);
    va_end(ap);
    if (n > 0) sb_putn(b, tmp, (size_t)n < sizeof tmp ? (size_t)n : sizeof tmp - 1);
}

/* Length of a valid UTF-8 sequence at s (max n bytes), 0 if invalid. */
static size_t utf8_len(const unsigned char *s, size_t n)
{
    unsigned c = s[0];
    if (c < 0x80) return 1;
    size_t len;
    unsigned min;
    uint32_t cp;
    if ((c & 0xE0) == 0xC0) { len = 2; cp = c & 0x1F; min = 0x80; }
    else if ((c & 0xF0) == 0xE0) { len = 3; cp = c & 0x0F; min = 0x800; }
    else if ((c & 0xF8) == 0xF0) { len = 4; cp = c & 0x07; min = 0x10000; }
    else return 0;
    if (len > n) return 0;
    for (size_t i = 1; i < len; i++) {
        if ((s[i] & 0xC0) != 0x80) return 0;
        cp = (cp << 6) | (s[i] & 0x3F);
    }
    if (cp < min || cp > 0x10FFFF || (cp >= 0xD800 && cp <= 0xDFFF)) return 0;
    return len;
}

/* Appends s as a JSON string literal; invalid UTF-8 becomes U+FFFD. */
static void sb_json_str(sb_t *b, const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = strlen(s);
    sb_putn(b, "\"", 1);
    for (size_t i = 0; i < n;) {
        unsigned c = p[i];
        if (c == '"' || c == '\\') {
            char e[2] = { '\\', (char)c };
            sb_putn(b, e, 2);
            i++;
        } else if (c < 0x20 || c == 0x7F) {
            sb_printf(b, "\\u%04x", c);
            i++;
        } else if (c < 0x80) {
            sb_putn(b, (const char *)p + i, 1);
            i++;
        } else {
            size_t l = utf8_len(p + i, n - i);
            if (l) { sb_putn(b, (const char *)p + i, l); i += l; }
            else { sb_puts(b, "\xEF\xBF\xBD"); i++; }
        }
    }
    sb_putn(b, "\"", 1);
}

static char *sb_take(sb_t *b)
{
    if (b->oom) { free(b->p); return NULL; }
    return b->p;
}

static char *reply_ok(const char *data_json)
{
    sb_t b = {0};
    sb_puts(&b, "{\"success\":true,\"data\":");
    sb_puts(&b, data_json);
    sb_puts(&b, "}");
    return sb_take(&b);
}

static char *reply_err(const char *msg)
{
    sb_t b = {0};
    sb_puts(&b, "{\"success\":false,\"error\":");
    sb_json_str(&b, msg);
    sb_puts(&b, "}");
    return sb_take(&b);
}

/* ------------------------------------------------------------------ */
/* JSON scanner                                                         */
/* ------------------------------------------------------------------ */

#define JS_MAX_DEPTH 200

static const char *js_ws(const char *p)
{
    while (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r') p++;
    return p;
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static int hex4(const char *p, unsigned *out)
{
    unsigned v = 0;
    for (int i = 0; i < 4; i++) {
        int h = hexval((unsigned char)p[i]);
        if (h < 0) return 0;
        v = (v << 4) | (unsigned)h;
    }
    *out = v;
    return 1;
}

/* p at '"'; returns the byte after the closing quote, or NULL. */
static const char *js_skip_string(const char *p)
{
    if (*p != '"') return NULL;
    p++;
    for (;;) {
        unsigned char c = (unsigned char)*p;
        if (c == 0 || c < 0x20) return NULL;
        if (c == '"') return p + 1;
        if (c == '\\') {
            p++;
            switch (*p) {
            case '"': case '\\': case '/': case 'b': case 'f':
            case 'n': case 'r': case 't':
                p++;
                break;
            case 'u': {
                unsigned v;
                if (!hex4(p + 1, &v)) return NULL;
                p += 5;
                break;
            }
            default:
                return NULL;
            }
        } else {
            p++;
        }
    }
}

static const char *js_skip_number(const char *p)
{
    if (*p == '-') p++;
    if (*p == '0') p++;
    else if (*p >= '1' && *p <= '9') { while (*p >= '0' && *p <= '9') p++; }
    else return NULL;
    if (*p == '.') {
        p++;
        if (!(*p >= '0' && *p <= '9')) return NULL;
        while (*p >= '0' && *p <= '9') p++;
    }
    if (*p == 'e' || *p == 'E') {
        p++;
        if (*p == '+' || *p == '-') p++;
        if (!(*p >= '0' && *p <= '9')) return NULL;
        while (*p >= '0' && *p <= '9') p++;
    }
    return p;
}

/* p at the first byte of a value; returns the byte after it, or NULL. */
static const char *js_skip(const char *p, int depth)
{
    if (depth > JS_MAX_DEPTH) return NULL;
    switch (*p) {
    case '"':
        return js_skip_string(p);
    case '{':
        p = js_ws(p + 1);
        if (*p == '}') return p + 1;
        for (;;) {
            p = js_skip_string(p);
            if (!p) return NULL;
            p = js_ws(p);
            if (*p != ':') return NULL;
            p = js_skip(js_ws(p + 1), depth + 1);
            if (!p) return NULL;
            p = js_ws(p);
            if (*p == '}') return p + 1;
            if (*p != ',') return NULL;
            p = js_ws(p + 1);
        }
    case '[':
        p = js_ws(p + 1);
        if (*p == ']') return p + 1;
        for (;;) {
            p = js_skip(p, depth + 1);
            if (!p) return NULL;
            p = js_ws(p);
            if (*p == ']') return p + 1;
            if (*p != ',') return NULL;
            p = js_ws(p + 1);
        }
    case 't':
        return strncmp(p, "true", 4) == 0 ? p + 4 : NULL;
    case 'f':
        return strncmp(p, "false", 5) == 0 ? p + 5 : NULL;
    case 'n':
        return strncmp(p, "null", 4) == 0 ? p + 4 : NULL;
    default:
        return js_skip_number(p);
    }
}

/* Whole-document check: one value, surrounded only by whitespace. */
static const char *js_document(const char *text)
{
    const char *v = js_ws(text);
    const char *e = js_skip(v, 0);
    if (!e || *js_ws(e)) return NULL;
    return v;
}

static void put_utf8(char **o, uint32_t cp)
{
    unsigned char *q = (unsigned char *)*o;
    if (cp < 0x80) *q++ = (unsigned char)cp;
    else if (cp < 0x800) { *q++ = 0xC0 | (cp >> 6); *q++ = 0x80 | (cp & 0x3F); }
    else if (cp < 0x10000) {
        *q++ = 0xE0 | (cp >> 12); *q++ = 0x80 | ((cp >> 6) & 0x3F); *q++ = 0x80 | (cp & 0x3F);
    } else {
        *q++ = 0xF0 | (cp >> 18); *q++ = 0x80 | ((cp >> 12) & 0x3F);
        *q++ = 0x80 | ((cp >> 6) & 0x3F); *q++ = 0x80 | (cp & 0x3F);
    }
    *o = (char *)q;
}

/* Decodes the (already checked) string literal at v into a malloc'd C
 * string. NULL when v is not a string, on \u0000, or out of memory. */
static char *js_str(const char *v)
{
    if (!v || *v != '"') return NULL;
    const char *end = js_skip_string(v);
    if (!end) return NULL;
    char *out = malloc((size_t)(end - v));
    if (!out) return NULL;
    char *o = out;
    const char *p = v + 1;
    while (p < end - 1) {
        if (*p != '\\') { *o++ = *p++; continue; }
        p++;
        char c = *p++;
        switch (c) {
        case 'b': *o++ = '\b'; break;
        case 'f': *o++ = '\f'; break;
        case 'n': *o++ = '\n'; break;
        case 'r': *o++ = '\r'; break;
        case 't': *o++ = '\t'; break;
        case 'u': {
            unsigned u, lo;
            hex4(p, &u);
            p += 4;
            uint32_t cp = u;
            if (u >= 0xD800 && u <= 0xDBFF && p[0] == '\\' && p[1] == 'u' &&
                hex4(p + 2, &lo) && lo >= 0xDC00 && lo <= 0xDFFF) {
                cp = 0x10000 + ((u - 0xD800) << 10) + (lo - 0xDC00);
                p += 6;
            } else if (u >= 0xD800 && u <= 0xDFFF) {
                cp = 0xFFFD; /* lone surrogate */
            }
            if (cp == 0) { free(out); return NULL; }
            put_utf8(&o, cp);
            break;
        }
        default: *o++ = c; break; /* " \ / */
        }
    }
    *o = 0;
    return out;
}

/* Value of key in the object at obj (the last one if repeated), or NULL. */
static const char *js_get(const char *obj, const char *key)
{
    if (!obj || *obj != '{') return NULL;
    const char *found = NULL;
    const char *p = js_ws(obj + 1);
    if (*p == '}') return NULL;
    for (;;) {
        char *k = js_str(p);
        p = js_skip_string(p);
        if (!p) { free(k); return found; }
        p = js_ws(p);
        if (*p != ':') { free(k); return found; }
        p = js_ws(p + 1);
        if (k && strcmp(k, key) == 0) found = p;
        free(k);
        p = js_skip(p, 0);
        if (!p) return found;
        p = js_ws(p);
        if (*p != ',') return found;
        p = js_ws(p + 1);
    }
}

static const char *js_first(const char *arr)
{
    if (!arr || *arr != '[') return NULL;
    const char *p = js_ws(arr + 1);
    return *p == ']' ? NULL : p;
}

static const char *js_next(const char *item)
{
    const char *p = js_skip(item, 0);
    if (!p) return NULL;
    p = js_ws(p);
    return *p == ',' ? js_ws(p + 1) : NULL;
}

static int js_is_str(const char *v, const char *s)
{
    char *t = js_str(v);
    int r = t && strcmp(t, s) == 0;
    free(t);
    return r;
}

/* A port given as an integer (443, 443.0) or as a decimal string ("443"). */
static int js_port(const char *v, int *out)
{
    if (!v) return 0;
    long n = 0;
    if (*v == '"') {
        char *s = js_str(v);
        if (!s) return 0;
        int ok = s[0] != 0 && strlen(s) <= 5;
        for (char *c = s; ok && *c; c++) ok = *c >= '0' && *c <= '9';
        if (ok) n = strtol(s, NULL, 10);
        free(s);
        if (!ok) return 0;
    } else {
        const char *e = js_skip_number(v);
        if (!e || e - v > 24) return 0;
        char tmp[32];
        memcpy(tmp, v, (size_t)(e - v));
        tmp[e - v] = 0;
        char *end;
        double d = strtod(tmp, &end);
        if (!(d >= 1 && d <= 65535) || d != (double)(long)d) return 0;
        n = (long)d;
    }
    if (n < 1 || n > 65535) return 0;
    *out = (int)n;
    return 1;
}

/* ------------------------------------------------------------------ */
/* convertShareLinksToXrayJson                                          */
/* ------------------------------------------------------------------ */

typedef struct { char *k, *v; } kv_t;

typedef struct {
    char uuid[37];
    char *host;           /* without brackets */
    int port;
    kv_t *q;
    size_t nq;
} vless_t;

static void vless_free(vless_t *l)
{
    free(l->host);
    for (size_t i = 0; i < l->nq; i++) { free(l->q[i].k); free(l->q[i].v); }
    free(l->q);
    memset(l, 0, sizeof *l);
}

static const char *vless_get(const vless_t *l, const char *k)
{
    for (size_t i = 0; i < l->nq; i++)
        if (strcmp(l->q[i].k, k) == 0) return l->q[i].v;
    return NULL;
}

static int blank(const char *s)
{
    if (!s) return 1;
    for (; *s; s++)
        if (!(*s == ' ' || (*s >= '\t' && *s <= '\r'))) return 0;
    return 1;
}

/* Percent-decoding like Uri.UnescapeDataString ('+' stays '+'; a broken
 * escape and %00 are kept literally). */
static char *pct_decode(const char *s, size_t n)
{
    char *out = malloc(n + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        int h1, h2;
        if (s[i] == '%' && i + 2 < n &&
            (h1 = hexval((unsigned char)s[i + 1])) >= 0 &&
            (h2 = hexval((unsigned char)s[i + 2])) >= 0 && (h1 | h2)) {
            *o++ = (char)(h1 * 16 + h2);
            i += 2;
        } else {
            *o++ = s[i];
        }
    }
    *o = 0;
    return out;
}

/* Guid.TryParse formats D, N, B and P; writes the lowercase D form. */
static int parse_guid(const char *s, size_t n, char out[37])
{
    char hex[32];
    size_t h = 0;
    if (n == 38 && ((s[0] == '{' && s[37] == '}') || (s[0] == '(' && s[37] == ')'))) { s++; n = 36; }
    if (n == 36) {
        for (size_t i = 0; i < 36; i++) {
            if (i == 8 || i == 13 || i == 18 || i == 23) { if (s[i] != '-') return 0; continue; }
            if (hexval((unsigned char)s[i]) < 0) return 0;
            hex[h++] = s[i];
        }
    } else if (n == 32) {
        for (size_t i = 0; i < 32; i++) {
            if (hexval((unsigned char)s[i]) < 0) return 0;
            hex[h++] = s[i];
        }
    } else {
        return 0;
    }
    static const char digits[] = "0123456789abcdef";
    size_t o = 0;
    for (size_t i = 0; i < 32; i++) {
        if (i == 8 || i == 12 || i == 16 || i == 20) out[o++] = '-';
        out[o++] = digits[hexval((unsigned char)hex[i])];
    }
    out[36] = 0;
    return 1;
}

static int host_char(unsigned char c)
{
    return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
           c == '-' || c == '.' || c == '_' || c == '~' || c >= 0x80;
}

/* Parses one vless:// link the way Core.Validate sees it. Returns NULL on
 * success, else a short reason. */
static const char *parse_vless(const char *text, vless_t *l)
{
    memset(l, 0, sizeof *l);
    size_t n = strlen(text);
    while (n && (text[n - 1] == ' ' || text[n - 1] == '\t')) n--;
    while (n && (*text == ' ' || *text == '\t')) { text++; n--; }
    if (n == 0 || n > 8192) return "invalid_link";
    for (size_t i = 0; i < n; i++) {
        unsigned char c = (unsigned char)text[i];
        if (c < 0x20 || c == 0x7F) return "invalid_link"; /* also \r \n */
    }
    if (n < 8 || strncasecmp(text, "vless://", 8) != 0) return "unsupported_scheme";
    const char *a = text + 8, *end = text + n;
    const char *ae = a;
    while (ae < end && *ae != '/' && *ae != '?' && *ae != '#') ae++;
    const char *at = memchr(a, '@', (size_t)(ae - a));
    if (!at || memchr(at + 1, '@', (size_t)(ae - at - 1))) return "invalid_link";
    if (!parse_guid(a, (size_t)(at - a), l->uuid)) return "invalid_link";

    const char *h = at + 1, *he, *pp;
    if (h < ae && *h == '[') {
        const char *rb = memchr(h, ']', (size_t)(ae - h));
        if (!rb || rb + 1 >= ae || rb[1] != ':') return "invalid_link";
        size_t hl = (size_t)(rb - h - 1);
        if (hl == 0 || hl >= 64) return "invalid_link";
        char tmp[64];
        memcpy(tmp, h + 1, hl);
        tmp[hl] = 0;
        struct in6_addr a6;
        if (inet_pton(AF_INET6, tmp, &a6) != 1) return "invalid_link";
        l->host = strdup(tmp);
        pp = rb + 2;
    } else {
        const char *colon = NULL;
        for (const char *c = h; c < ae; c++) if (*c == ':') colon = c;
        if (!colon || colon == h) return "invalid_link";
        he = colon;
        for (const char *c = h; c < he; c++)
            if (!host_char((unsigned char)*c)) return "invalid_link";
        l->host = strndup(h, (size_t)(he - h));
        if (l->host)
            for (char *c = l->host; *c; c++)
                if (*c >= 'A' && *c <= 'Z') *c = (char)(*c - 'A' + 'a');
        pp = colon + 1;
    }
    if (!l->host) return "out_of_memory";
    if (pp >= ae || ae - pp > 10) return "invalid_link";
    long port = 0;
    for (const char *c = pp; c < ae; c++) {
        if (*c < '0' || *c > '9') return "invalid_link";
        port = port * 10 + (*c - '0');
    }
    if (port < 1 || port > 65535) return "invalid_link";
    l->port = (int)port;

    const char *q = memchr(ae, '?', (size_t)(end - ae));
    const char *frag = memchr(ae, '#', (size_t)(end - ae));
    if (q && frag && frag < q) q = NULL;            /* '?' inside the fragment */
    if (q) {
        const char *qe = frag ? frag : end;
        const char *s = q + 1;
        while (s < qe) {
            const char *amp = memchr(s, '&', (size_t)(qe - s));
            const char *pe = amp ? amp : qe;
            if (pe > s) {
                const char *eq = memchr(s, '=', (size_t)(pe - s));
                kv_t kv;
                kv.k = pct_decode(s, (size_t)((eq ? eq : pe) - s));
                kv.v = eq ? pct_decode(eq + 1, (size_t)(pe - eq - 1)) : strdup("");
                kv_t *nq = realloc(l->q, (l->nq + 1) * sizeof *nq);
                if (!kv.k || !kv.v || !nq) {
                    free(kv.k); free(kv.v);
                    if (nq) l->q = nq;
                    return "out_of_memory";
                }
                l->q = nq;
                if (vless_get(l, kv.k)) { free(kv.k); free(kv.v); return "invalid_link"; } /* repeated key */
                l->q[l->nq++] = kv;
            }
            s = pe + 1;
        }
    }

    const char *sec = vless_get(l, "security"), *type = vless_get(l, "type");
    const char *flow = vless_get(l, "flow");
    if (!sec || strcmp(sec, "reality") != 0) return "unsupported_protocol";
    if (!type || (strcmp(type, "tcp") != 0 && strcmp(type, "xhttp") != 0)) return "unsupported_protocol";
    if (strcmp(type, "tcp") == 0 && (!flow || strcmp(flow, "xtls-rprx-vision") != 0)) return "unsupported_protocol";
    if (blank(vless_get(l, "pbk")) || blank(vless_get(l, "sni"))) return "unsupported_protocol";
    return NULL;
}

static const char *or_default(const char *v, const char *d) { return v && *v ? v : d; }

static char *do_convert(const char *payload)
{
    char *text = js_str(js_get(payload, "text"));
    if (!text) return reply_err("payload.text must be a string");
    vless_t l;
    const char *why = parse_vless(text, &l);
    free(text);
    if (why) { vless_free(&l); return reply_err(why); }

    const char *type = vless_get(&l, "type");
    sb_t b = {0};
    sb_puts(&b, "{\"outbounds\":[{\"protocol\":\"vless\",\"settings\":{\"vnext\":[{\"address\":");
    sb_json_str(&b, l.host);
    sb_printf(&b, ",\"port\":%d,\"users\":[{\"id\":", l.port);
    sb_json_str(&b, l.uuid);
    sb_puts(&b, ",\"encryption\":");
    sb_json_str(&b, or_default(vless_get(&l, "encryption"), "none"));
    sb_puts(&b, ",\"flow\":");
    sb_json_str(&b, or_default(vless_get(&l, "flow"), ""));
    sb_puts(&b, "}]}]},\"streamSettings\":{\"network\":");
    sb_json_str(&b, type);
    sb_puts(&b, ",\"security\":\"reality\",\"realitySettings\":{\"publicKey\":");
    sb_json_str(&b, vless_get(&l, "pbk"));
    sb_puts(&b, ",\"serverName\":");
    sb_json_str(&b, vless_get(&l, "sni"));
    sb_puts(&b, ",\"fingerprint\":");
    sb_json_str(&b, or_default(vless_get(&l, "fp"), "chrome"));
    sb_puts(&b, ",\"shortId\":");
    sb_json_str(&b, or_default(vless_get(&l, "sid"), ""));
    sb_puts(&b, ",\"spiderX\":");
    sb_json_str(&b, or_default(vless_get(&l, "spx"), ""));
    sb_puts(&b, "}");
    if (strcmp(type, "xhttp") == 0) {
        sb_puts(&b, ",\"xhttpSettings\":{\"path\":");
        sb_json_str(&b, or_default(vless_get(&l, "path"), "/"));
        sb_puts(&b, ",\"mode\":");
        sb_json_str(&b, or_default(vless_get(&l, "mode"), "auto"));
        if (vless_get(&l, "host") && *vless_get(&l, "host")) {
            sb_puts(&b, ",\"host\":");
            sb_json_str(&b, vless_get(&l, "host"));
        }
        sb_puts(&b, "}");
    }
    sb_puts(&b, "}}]}");
    vless_free(&l);
    char *data = sb_take(&b);
    if (!data) return NULL;
    char *r = reply_ok(data);
    free(data);
    return r;
}

/* ------------------------------------------------------------------ */
/* Running core: listeners, SOCKS5, relays                             */
/* ------------------------------------------------------------------ */

typedef struct inst {
    pthread_mutex_t mu;
    pthread_cond_t cv;
    int refs;           /* the owner (g_cur) + one per connection thread */
    int nconns;
    int stop_r, stop_w; /* readable once stopping */
    int *lfd;
    int nl;
    pthread_t acceptor;
    int acceptor_started;
    char host[256];     /* node */
    char port[8];
} inst_t;

static pthread_mutex_t g_ctl = PTHREAD_MUTEX_INITIALIZER; /* serialises run/stop */
static inst_t *g_cur;

static void inst_release(inst_t *in)
{
    pthread_mutex_lock(&in->mu);
    int left = --in->refs;
    pthread_mutex_unlock(&in->mu);
    if (left) return;
    if (in->stop_r >= 0) close(in->stop_r);
    if (in->stop_w >= 0) close(in->stop_w);
    for (int i = 0; i < in->nl; i++) if (in->lfd[i] >= 0) close(in->lfd[i]);
    free(in->lfd);
    pthread_cond_destroy(&in->cv);
    pthread_mutex_destroy(&in->mu);
    free(in);
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* Waits for ev on fd. 1 ready, 0 timed out, -1 stopping or poll error. */
static int wait_fd(inst_t *in, int fd, short ev, long long deadline)
{
    for (;;) {
        long long left = deadline - now_ms();
        if (left <= 0) return 0;
        struct pollfd pf[2] = { { fd, ev, 0 }, { in->stop_r, POLLIN, 0 } };
        int r = poll(pf, 2, left > 1000000 ? 1000000 : (int)left);
        if (r < 0) { if (errno == EINTR) continue; return -1; }
        if (pf[1].revents) return -1;
        if (r > 0) return 1;
    }
}

static int read_full(inst_t *in, int fd, void *buf, size_t n, long long deadline)
{
    size_t got = 0;
    while (got < n) {
        ssize_t r = recv(fd, (char *)buf + got, n - got, 0);
        if (r > 0) { got += (size_t)r; continue; }
        if (r == 0) return -1;
        if (errno == EINTR) continue;
        if (errno != EAGAIN && errno != EWOULDBLOCK) return -1;
        if (wait_fd(in, fd, POLLIN, deadline) <= 0) return -1;
    }
    return 0;
}

static int write_full(inst_t *in, int fd, const void *buf, size_t n, long long deadline)
{
    size_t put = 0;
    while (put < n) {
        ssize_t r = send(fd, (const char *)buf + put, n - put, MSG_NOSIGNAL);
        if (r > 0) { put += (size_t)r; continue; }
        if (r < 0 && errno == EINTR) continue;
        if (r < 0 && errno != EAGAIN && errno != EWOULDBLOCK) return -1;
        if (wait_fd(in, fd, POLLOUT, deadline) <= 0) return -1;
    }
    return 0;
}

static void socks_reply(inst_t *in, int fd, unsigned char rep, long long deadline)
{
    unsigned char r[10] = { 5, rep, 0, 1, 0, 0, 0, 0, 0, 0 };
    write_full(in, fd, r, sizeof r, deadline);
}

/* Connects to the node. Returns an fd, or -1 with *rep set to a SOCKS code. */
static int dial_node(inst_t *in, unsigned char *rep)
{
    struct addrinfo hints, *res = NULL;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_flags = AI_NUMERICSERV;
    *rep = 4; /* host unreachable */
    if (getaddrinfo(in->host, in->port, &hints, &res) != 0 || !res) return -1;
    int fd = -1;
    long long deadline = now_ms() + DIAL_MS;
    for (struct addrinfo *ai = res; ai; ai = ai->ai_next) {
        fd = socket(ai->ai_family, ai->ai_socktype | SOCK_NONBLOCK | SOCK_CLOEXEC, ai->ai_protocol);
        if (fd < 0) { *rep = 1; continue; }
        int r = connect(fd, ai->ai_addr, ai->ai_addrlen);
        if (r < 0 && errno == EINPROGRESS) {
            int w = wait_fd(in, fd, POLLOUT, deadline);
            if (w > 0) {
                int err = 0;
                socklen_t el = sizeof err;
                if (getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &el) < 0) err = errno;
                if (err == 0) r = 0;
                else errno = err;
            } else {
                errno = w == 0 ? ETIMEDOUT : ECANCELED;
            }
        }
        if (r == 0) break;
        *rep = errno == ECONNREFUSED ? 5 : errno == ENETUNREACH ? 3 : 4;
        close(fd);
        fd = -1;
        if (errno == ECANCELED) break;
    }
    freeaddrinfo(res);
    return fd;
}

typedef struct {
    int from, to;
    char buf[RELAY_BUF];
    size_t len, off;
    int eof;   /* read side saw EOF */
    int shut;  /* write side shut down after EOF was flushed */
} pipe_t;

/* Copies both ways until both sides are done, an error, or stop. */
static void relay(inst_t *in, int a, int b)
{
    pipe_t *d = malloc(2 * sizeof *d);
    if (!d) return;
    d[0].from = a; d[0].to = b;
    d[1].from = b; d[1].to = a;
    for (int i = 0; i < 2; i++) d[i].len = d[i].off = 0, d[i].eof = d[i].shut = 0;
    for (;;) {
        if (d[0].shut && d[1].shut) break;
        struct pollfd pf[3] = { { a, 0, 0 }, { b, 0, 0 }, { in->stop_r, POLLIN, 0 } };
        for (int i = 0; i < 2; i++) {
            struct pollfd *src = &pf[i], *dst = &pf[1 - i];
            if (!d[i].eof && d[i].len == 0) src->events |= POLLIN;
            if (d[i].len > 0) dst->events |= POLLOUT;
        }
        int r = poll(pf, 3, -1);
        if (r < 0) { if (errno == EINTR) continue; break; }
        if (pf[2].revents) break;
        int dead = 0;
        for (int i = 0; i < 2 && !dead; i++) {
            /* An error, or a hang-up on a socket we neither read nor write. */
            if (pf[i].revents & POLLERR) dead = 1;
            else if ((pf[i].revents & POLLHUP) && !pf[i].events) dead = 1;
        }
        if (dead) break;
        for (int i = 0; i < 2 && !dead; i++) {
            pipe_t *p = &d[i];
            struct pollfd *src = &pf[i], *dst = &pf[1 - i];
            if ((src->events & POLLIN) && (src->revents & (POLLIN | POLLHUP))) {
                ssize_t n = recv(p->from, p->buf, sizeof p->buf, 0);
                if (n > 0) { p->len = (size_t)n; p->off = 0; }
                else if (n == 0) p->eof = 1;
                else if (errno != EAGAIN && errno != EWOULDBLOCK && errno != EINTR) dead = 1;
            }
            if (!dead && p->len > 0 && ((dst->events & POLLOUT) ? (dst->revents & (POLLOUT | POLLHUP)) : 1)) {
                ssize_t n = send(p->to, p->buf + p->off, p->len, MSG_NOSIGNAL);
                if (n > 0) { p->off += (size_t)n; p->len -= (size_t)n; }
                else if (n < 0 && errno != EAGAIN && errno != EWOULDBLOCK && errno != EINTR) dead = 1;
            }
            if (!dead && p->eof && p->len == 0 && !p->shut) {
                shutdown(p->to, SHUT_WR);
                p->shut = 1;
            }
        }
        if (dead) break;
    }
    free(d);
}

static void set_nodelay(int fd)
{
    int one = 1;
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
}

static void serve_client(inst_t *in, int c)
{
    long long deadline = now_ms() + HANDSHAKE_MS;
    unsigned char h[262];
    /* Greeting: VER NMETHODS METHODS... ; only "no authentication". */
    if (read_full(in, c, h, 2, deadline) < 0 || h[0] != 5 || h[1] == 0) return;
    if (read_full(in, c, h + 2, h[1], deadline) < 0) return;
    int noauth = 0;
    for (int i = 0; i < h[1]; i++) if (h[2 + i] == 0) noauth = 1;
    if (!noauth) {
        unsigned char r[2] = { 5, 0xFF };
        write_full(in, c, r, 2, deadline);
        return;
    }
    unsigned char ok[2] = { 5, 0 };
    if (write_full(in, c, ok, 2, deadline) < 0) return;
    /* Request: VER CMD RSV ATYP DST.ADDR DST.PORT; the destination is
     * consumed and ignored. */
    if (read_full(in, c, h, 4, deadline) < 0 || h[0] != 5) return;
    unsigned char cmd = h[1];
    size_t alen;
    switch (h[3]) {
    case 1: alen = 4; break;
    case 4: alen = 16; break;
    case 3:
        if (read_full(in, c, h + 4, 1, deadline) < 0) return;
        alen = h[4];
        if (alen == 0) { socks_reply(in, c, 1, deadline); return; }
        break;
    default:
        socks_reply(in, c, 8, deadline); /* address type not supported */
        return;
    }
    if (read_full(in, c, h + 5, alen + 2, deadline) < 0) return;
    if (cmd != 1) { socks_reply(in, c, 7, deadline); return; } /* only CONNECT */

    unsigned char rep;
    int u = dial_node(in, &rep);
    if (u < 0) { socks_reply(in, c, rep, deadline); return; }
    set_nodelay(u);
    socks_reply(in, c, 0, deadline);
    relay(in, c, u);
    close(u);
}

typedef struct { inst_t *in; int fd; } conn_arg;

static void *conn_main(void *p)
{
    conn_arg *a = p;
    inst_t *in = a->in;
    int fd = a->fd;
    free(a);
    set_nodelay(fd);
    serve_client(in, fd);
    close(fd);
    pthread_mutex_lock(&in->mu);
    in->nconns--;
    pthread_cond_broadcast(&in->cv);
    pthread_mutex_unlock(&in->mu);
    inst_release(in);
    return NULL;
}

static void spawn_conn(inst_t *in, int fd, pthread_attr_t *attr)
{
    pthread_mutex_lock(&in->mu);
    if (in->nconns >= MAX_CONNS) { pthread_mutex_unlock(&in->mu); close(fd); return; }
    in->nconns++;
    in->refs++;
    pthread_mutex_unlock(&in->mu);
    conn_arg *a = malloc(sizeof *a);
    pthread_t t;
    if (a) { a->in = in; a->fd = fd; }
    if (!a || pthread_create(&t, attr, conn_main, a) != 0) {
        free(a);
        close(fd);
        pthread_mutex_lock(&in->mu);
        in->nconns--;
        in->refs--;   /* the owner still holds a reference */
        pthread_cond_broadcast(&in->cv);
        pthread_mutex_unlock(&in->mu);
    }
}

static void *acceptor_main(void *p)
{
    inst_t *in = p;
    struct pollfd *pf = calloc((size_t)in->nl + 1, sizeof *pf);
    if (!pf) return NULL;
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    pthread_attr_setstacksize(&attr, 256 * 1024);
    for (int i = 0; i < in->nl; i++) { pf[i].fd = in->lfd[i]; pf[i].events = POLLIN; }
    pf[in->nl].fd = in->stop_r;
    pf[in->nl].events = POLLIN;
    for (;;) {
        int r = poll(pf, (nfds_t)in->nl + 1, -1);
        if (r < 0) { if (errno == EINTR) continue; break; }
        if (pf[in->nl].revents) break;
        int starved = 0;
        for (int i = 0; i < in->nl; i++) {
            if (!pf[i].revents) continue;
            for (;;) {
                int fd = accept4(in->lfd[i], NULL, NULL, SOCK_NONBLOCK | SOCK_CLOEXEC);
                if (fd >= 0) { spawn_conn(in, fd, &attr); continue; }
                if (errno == EINTR || errno == ECONNABORTED) continue;
                if (errno == EMFILE || errno == ENFILE || errno == ENOBUFS || errno == ENOMEM) starved = 1;
                break;
            }
        }
        if (starved) {
            /* Out of descriptors: back off instead of spinning. */
            struct pollfd s = { in->stop_r, POLLIN, 0 };
            if (poll(&s, 1, 100) > 0) break;
        }
    }
    pthread_attr_destroy(&attr);
    free(pf);
    return NULL;
}

/* Stops and releases the owner's reference. Called with g_ctl held. */
static void inst_stop(inst_t *in)
{
    ssize_t w;
    do w = write(in->stop_w, "x", 1); while (w < 0 && errno == EINTR);
    if (in->acceptor_started) pthread_join(in->acceptor, NULL);
    for (int i = 0; i < in->nl; i++) { close(in->lfd[i]); in->lfd[i] = -1; }
    /* Relays leave at once; a thread inside getaddrinfo may lag, so the wait
     * is bounded and that thread frees the instance when it leaves. */
    struct timespec until;
    clock_gettime(CLOCK_MONOTONIC, &until);
    until.tv_sec += STOP_WAIT_MS / 1000;
    pthread_mutex_lock(&in->mu);
    while (in->nconns > 0)
        if (pthread_cond_timedwait(&in->cv, &in->mu, &until) == ETIMEDOUT) break;
    pthread_mutex_unlock(&in->mu);
    inst_release(in);
}

static inst_t *inst_new(void)
{
    inst_t *in = calloc(1, sizeof *in);
    if (!in) return NULL;
    int pfd[2];
    if (pipe2(pfd, O_CLOEXEC | O_NONBLOCK) < 0) { free(in); return NULL; }
    in->stop_r = pfd[0];
    in->stop_w = pfd[1];
    in->refs = 1;
    pthread_mutex_init(&in->mu, NULL);
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&in->cv, &ca);
    pthread_condattr_destroy(&ca);
    return in;
}

/* Reads the node from the outbound tagged "proxy". */
static const char *find_node(const char *cfg, char *host, size_t hostsz, int *port)
{
    const char *proxy = NULL;
    for (const char *o = js_first(js_get(cfg, "outbounds")); o; o = js_next(o))
        if (*o == '{' && js_is_str(js_get(o, "tag"), "proxy")) proxy = o;
    if (!proxy) return "config has no outbound tagged \"proxy\"";
    const char *s = js_get(proxy, "settings");
    const char *srv = js_first(js_get(s, "vnext"));          /* vless, vmess */
    if (!srv) srv = js_first(js_get(s, "servers"));          /* trojan, shadowsocks, socks */
    if (!srv) srv = s;                                       /* hysteria2 as built by Core.Outbound */
    char *addr = js_str(js_get(srv, "address"));
    if (!addr || !*addr) { free(addr); return "proxy outbound has no server address"; }
    if (!js_port(js_get(srv, "port"), port)) { free(addr); return "proxy outbound has no valid server port"; }
    char *a = addr;
    size_t n = strlen(a);
    if (n >= 2 && a[0] == '[' && a[n - 1] == ']') { a++; n -= 2; }
    if (n == 0 || n >= hostsz) { free(addr); return "proxy outbound server address is invalid"; }
    memcpy(host, a, n);
    host[n] = 0;
    free(addr);
    return NULL;
}

static int bind_listener(const char *listen_addr, int port, char *err, size_t errsz)
{
    struct addrinfo hints, *res = NULL;
    char ps[8];
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_flags = AI_PASSIVE | AI_NUMERICSERV;
    snprintf(ps, sizeof ps, "%d", port);
    int g = getaddrinfo(listen_addr, ps, &hints, &res);
    if (g != 0 || !res) {
        snprintf(err, errsz, "listen %s:%d: %s", listen_addr, port, gai_strerror(g));
        return -1;
    }
    int fd = socket(res->ai_family, res->ai_socktype | SOCK_NONBLOCK | SOCK_CLOEXEC, res->ai_protocol);
    int e = errno;
    if (fd >= 0) {
        int one = 1;
        setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one); /* only skips TIME_WAIT */
        if (bind(fd, res->ai_addr, res->ai_addrlen) < 0 || listen(fd, 128) < 0) {
            e = errno;
            close(fd);
            fd = -1;
        }
    }
    freeaddrinfo(res);
    if (fd < 0) snprintf(err, errsz, "listen %s:%d: %s", listen_addr, port, strerror(e));
    return fd;
}

/* Called with g_ctl held and nothing running. */
static char *do_run(const char *payload)
{
    const char *xj = js_get(payload, "xrayJson");
    char *owned = NULL;
    const char *cfg;
    if (xj && *xj == '"') {
        owned = js_str(xj);
        if (!owned) return reply_err("payload.xrayJson is not a valid string");
        cfg = js_document(owned);
    } else {
        cfg = xj; /* also accept the config as an embedded object */
    }
    if (!cfg || *cfg != '{') { free(owned); return reply_err("xrayJson is not a JSON object"); }

    char host[256];
    int nport;
    const char *why = find_node(cfg, host, sizeof host, &nport);
    if (why) { free(owned); return reply_err(why); }

    inst_t *in = inst_new();
    if (!in) { free(owned); return reply_err("out of resources"); }
    snprintf(in->host, sizeof in->host, "%s", host);
    snprintf(in->port, sizeof in->port, "%d", nport);

    char err[256] = "";
    for (const char *ib = js_first(js_get(cfg, "inbounds")); ib && !err[0]; ib = js_next(ib)) {
        if (*ib != '{' || !js_is_str(js_get(ib, "protocol"), "socks")) continue;
        int port;
        if (!js_port(js_get(ib, "port"), &port)) { snprintf(err, sizeof err, "socks inbound has no valid port"); break; }
        const char *lv = js_get(ib, "listen");
        char *la = lv ? js_str(lv) : strdup("127.0.0.1");
        if (!la || !*la || la[0] == '/' || la[0] == '@') {
            snprintf(err, sizeof err, "socks inbound has an unsupported listen address");
            free(la);
            break;
        }
        char *a = la;
        size_t n = strlen(a);
        if (n >= 2 && a[0] == '[' && a[n - 1] == ']') { a[n - 1] = 0; a++; }
        int fd = bind_listener(a, port, err, sizeof err);
        free(la);
        if (fd < 0) break;
        int *nl = realloc(in->lfd, (size_t)(in->nl + 1) * sizeof *nl);
        if (!nl) { close(fd); snprintf(err, sizeof err, "out of memory"); break; }
        in->lfd = nl;
        in->lfd[in->nl++] = fd;
    }
    free(owned);
    if (!err[0]) {
        if (pthread_create(&in->acceptor, NULL, acceptor_main, in) == 0) in->acceptor_started = 1;
        else snprintf(err, sizeof err, "cannot start the accept thread");
    }
    if (err[0]) {
        inst_release(in); /* closes every listener already bound */
        return reply_err(err);
    }
    g_cur = in;
    return reply_ok("{}");
}

static void stop_current(void)
{
    if (g_cur) {
        inst_t *in = g_cur;
        g_cur = NULL;
        inst_stop(in);
    }
}

/* ------------------------------------------------------------------ */
/* Exports                                                              */
/* ------------------------------------------------------------------ */

EXPORT char *CGoInvoke(const char *req)
{
    if (!req) return reply_err("empty request");
    const char *root = js_document(req);
    if (!root || *root != '{') return reply_err("request is not a JSON object");
    char *method = js_str(js_get(root, "method"));
    if (!method) return reply_err("request has no method");
    const char *payload = js_get(root, "payload");
    if (payload && *payload != '{' && strncmp(payload, "null", 4) != 0) {
        free(method);
        return reply_err("payload is not a JSON object");
    }
    char *r;
    if (strcmp(method, "convertShareLinksToXrayJson") == 0) {
        r = do_convert(payload);
    } else if (strcmp(method, "runXray") == 0) {
        pthread_mutex_lock(&g_ctl);
        stop_current();
        r = do_run(payload);
        pthread_mutex_unlock(&g_ctl);
    } else if (strcmp(method, "stopXray") == 0) {
        pthread_mutex_lock(&g_ctl);
        stop_current();
        pthread_mutex_unlock(&g_ctl);
        r = reply_ok("{}");
    } else {
        r = reply_err("method not supported by the libXray stand-in");
    }
    free(method);
    return r;
}

EXPORT void CGoFree(char *p)
{
    free(p);
}
