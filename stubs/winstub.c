/*
 * winstub.c - stand-in for the Windows DLLs that NORRORIO VPN calls through P/Invoke, for
 * running the net48 build under Mono on Linux. App.config maps user32.dll, shell32.dll,
 * crypt32.dll, kernel32.dll, rasapi32.dll and psapi.dll to this one library with <dllmap>
 * (os="!windows"); the C# declarations stay as they are. See shared/hosts.md section 5.
 *
 * Build (beside the exe):
 *   gcc -shared -fPIC -O2 -Wall -o libwinstub.so stubs/winstub.c -lcrypto
 *
 * Parts:
 *   user32    FindWindowW -> NULL (no other instance is ever found), SetPropW -> 1,
 *             GetPropW -> NULL, GetWindowThreadProcessId -> 0 with pid 0,
 *             PostMessage / PostMessageA -> 0. Nothing crosses processes.
 *   shell32   SetCurrentProcessExplicitAppUserModelID -> S_OK (0); no taskbar here.
 *   crypt32   CryptProtectData / CryptUnprotectData: real per-user protection, not a copy.
 *             Data is sealed with AES-256-GCM (OpenSSL libcrypto) under a random 32-byte key
 *             kept in $XDG_DATA_HOME/NORRORIO-stub/dpapi.key (default
 *             ~/.local/share/NORRORIO-stub/dpapi.key), mode 0600, created on first use. The
 *             description and the optional entropy are authenticated, so a blob opens only for
 *             the same user key and the same entropy; any change is refused (FALSE).
 *             Blob layout: "WSDPAPI\1" | flags u32le | descLen u32le | desc (UTF-16LE) |
 *             nonce[12] | ciphertext | tag[16]. Output buffers come from malloc.
 *             Flags: CRYPTPROTECT_UI_FORBIDDEN (never any UI; a prompt request then fails with
 *             ERROR_PASSWORD_RESTRICTION), AUDIT / NO_RECOVERY / CRED_SYNC / CRED_REGENERATE /
 *             VERIFY_PROTECTION are accepted as no-ops, LOCAL_MACHINE is refused
 *             (ERROR_NOT_SUPPORTED: there is no machine key), unknown bits are
 *             ERROR_INVALID_PARAMETER. Failures set errno to the Windows error code, which Mono
 *             reports as Marshal.GetLastWin32Error for SetLastError=true imports.
 *   kernel32  LocalFree: free()s buffers this library handed out; returns NULL.
 *   rasapi32  RasEnumConnectionsW / RasEnumConnections list "dial-up connections" read from
 *             the file named by $NORRORIO_RAS_FILE (one connection name per line, UTF-8; an
 *             optional TAB and device type may follow, default "vpn"); no variable or no file
 *             means no connections. Entries are RASCONNW with the Pack=4 layout that
 *             VpnSwitch.cs marshals (1388 bytes); handle = line index + 1 (blank lines are
 *             skipped). RasHangUpW / RasHangUp delete that entry from the file (0), or return
 *             ERROR_INVALID_HANDLE (6) when there is none.
 *   psapi     EmptyWorkingSet -> 1.
 *
 * Strings from Unicode imports arrive as UTF-16 (uint16_t *); BOOL is int.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#define EXPORT __attribute__((visibility("default")))

/* Windows error codes used here. */
#define ERROR_INVALID_HANDLE        6
#define ERROR_NOT_ENOUGH_MEMORY     8
#define ERROR_INVALID_DATA          13
#define ERROR_NOT_SUPPORTED         50
#define ERROR_INVALID_PARAMETER     87
#define ERROR_BUFFER_TOO_SMALL      603
#define ERROR_INVALID_SIZE          632
#define ERROR_PASSWORD_RESTRICTION  1325
#define ERROR_FILE_NOT_FOUND        2
#define ERROR_ACCESS_DENIED         5

/* ------------------------------------------------------------------ user32 */

EXPORT void *FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    (void)cls; (void)title;
    return NULL;
}

EXPORT int SetPropW(void *hwnd, const uint16_t *name, void *value)
{
    (void)hwnd; (void)name; (void)value;
    return 1;
}

EXPORT void *GetPropW(void *hwnd, const uint16_t *name)
{
    (void)hwnd; (void)name;
    return NULL;
}

EXPORT uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *process)
{
    (void)hwnd;
    if (process)
        *process = 0;
    return 0;
}

EXPORT int PostMessage(void *hwnd, int message, void *wparam, void *lparam)
{
    (void)hwnd; (void)message; (void)wparam; (void)lparam;
    return 0;
}

EXPORT int PostMessageA(void *hwnd, int message, void *wparam, void *lparam)
    __attribute__((alias("PostMessage")));

/* ----------------------------------------------------------------- shell32 */

EXPORT int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    (void)id;
    return 0; /* S_OK */
}

/* ------------------------------------------------------------------- psapi */

EXPORT int EmptyWorkingSet(void *process)
{
    (void)process;
    return 1;
}

/* ---------------------------------------------------------------- kernel32 */

EXPORT void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

/* ----------------------------------------------------------------- crypt32 */

/* Matches the C# Blob {int Size; nint Data;}: the pointer sits at offset 8 on 64-bit. */
typedef struct {
    uint32_t cbData;
    uint8_t *pbData;
} DATA_BLOB;

typedef struct {
    uint32_t cbSize;
    uint32_t dwPromptFlags;
    void *hwndApp;
    const uint16_t *szPrompt;
} CRYPTPROTECT_PROMPTSTRUCT;

#define CRYPTPROTECT_UI_FORBIDDEN        0x01
#define CRYPTPROTECT_LOCAL_MACHINE       0x04
#define CRYPTPROTECT_CRED_SYNC           0x08
#define CRYPTPROTECT_AUDIT               0x10
#define CRYPTPROTECT_NO_RECOVERY         0x20
#define CRYPTPROTECT_VERIFY_PROTECTION   0x40
#define CRYPTPROTECT_CRED_REGENERATE     0x80
#define CRYPTPROTECT_KNOWN_FLAGS         0xFD

#define CRYPTPROTECT_PROMPT_ON_UNPROTECT 0x1
#define CRYPTPROTECT_PROMPT_ON_PROTECT   0x2

static const uint8_t blob_magic[8] = { 'W', 'S', 'D', 'P', 'A', 'P', 'I', 1 };

#define KEY_LEN    32
#define NONCE_LEN  12
#define TAG_LEN    16
#define HEAD_LEN   16               /* magic + flags + descLen */
#define MAX_PLAIN  0x7FFF0000u      /* C# sizes are int; keep well inside */
#define MAX_DESC   0x10000u         /* description bytes */

static void put_u32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); p[2] = (uint8_t)(v >> 16); p[3] = (uint8_t)(v >> 24);
}

static uint32_t get_u32(const uint8_t *p)
{
    return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

/* mkdir -p with mode 0700 for components that do not exist yet. */
static int make_dirs(const char *path)
{
    char buf[PATH_MAX];
    size_t len = strlen(path);
    if (len == 0 || len >= sizeof buf)
        return -1;
    memcpy(buf, path, len + 1);
    for (char *p = buf + 1; ; p++) {
        if (*p == '/' || *p == '\0') {
            char saved = *p;
            *p = '\0';
            if (mkdir(buf, 0700) != 0 && errno != EEXIST)
                return -1;
            *p = saved;
            if (saved == '\0')
                break;
        }
    }
    return 0;
}

static int key_dir(char *out, size_t size)
{
    const char *xdg = getenv("XDG_DATA_HOME");
    int n;
    if (xdg && xdg[0] == '/') {
        n = snprintf(out, size, "%s/NORRORIO-stub", xdg);
    } else {
        const char *home = getenv("HOME");
        if (!home || home[0] != '/') {
            struct passwd *pw = getpwuid(geteuid());
            home = pw ? pw->pw_dir : NULL;
        }
        if (!home || home[0] != '/')
            return -1;
        n = snprintf(out, size, "%s/.local/share/NORRORIO-stub", home);
    }
    return (n > 0 && (size_t)n < size) ? 0 : -1;
}

/* Reads the key; 1 = read, 0 = no such file, -1 = unusable (wrong owner, mode, size...). */
static int read_key(const char *path, uint8_t key[KEY_LEN])
{
    int fd = open(path, O_RDONLY | O_NOFOLLOW | O_CLOEXEC);
    if (fd < 0)
        return errno == ENOENT ? 0 : -1;
    struct stat st;
    int ok = fstat(fd, &st) == 0 && S_ISREG(st.st_mode) && st.st_uid == geteuid()
        && (st.st_mode & 077) == 0 && st.st_size == KEY_LEN;
    size_t got = 0;
    while (ok && got < KEY_LEN) {
        ssize_t r = read(fd, key + got, KEY_LEN - got);
        if (r < 0 && errno == EINTR)
            continue;
        if (r <= 0) {
            ok = 0;
            break;
        }
        got += (size_t)r;
    }
    close(fd);
    if (!ok)
        OPENSSL_cleanse(key, KEY_LEN);
    return ok ? 1 : -1;
}

/*
 * Loads this user's key, creating it on first use. A new key is written to a private temp file
 * and then link()ed into place, so a concurrent first use in another process either wins or
 * reads the winner's complete key.
 */
static int load_user_key(uint8_t key[KEY_LEN])
{
    char dir[PATH_MAX], path[PATH_MAX], tmp[PATH_MAX];
    if (key_dir(dir, sizeof dir) != 0)
        return -1;
    if (snprintf(path, sizeof path, "%s/dpapi.key", dir) >= (int)sizeof path)
        return -1;

    int r = read_key(path, key);
    if (r != 0)
        return r > 0 ? 0 : -1;

    if (make_dirs(dir) != 0)
        return -1;
    uint8_t fresh[KEY_LEN];
    uint32_t salt;
    if (RAND_bytes(fresh, KEY_LEN) != 1 || RAND_bytes((uint8_t *)&salt, sizeof salt) != 1)
        return -1;
    if (snprintf(tmp, sizeof tmp, "%s/.dpapi.key.%ld.%08x", dir, (long)getpid(), salt) >= (int)sizeof tmp)
        return -1;

    int fd = open(tmp, O_WRONLY | O_CREAT | O_EXCL | O_NOFOLLOW | O_CLOEXEC, 0600);
    if (fd < 0) {
        OPENSSL_cleanse(fresh, KEY_LEN);
        return -1;
    }
    size_t put = 0;
    int ok = fchmod(fd, 0600) == 0;
    while (ok && put < KEY_LEN) {
        ssize_t w = write(fd, fresh + put, KEY_LEN - put);
        if (w < 0 && errno == EINTR)
            continue;
        if (w <= 0) {
            ok = 0;
            break;
        }
        put += (size_t)w;
    }
    if (ok && fsync(fd) != 0)
        ok = 0;
    close(fd);
    OPENSSL_cleanse(fresh, KEY_LEN);
    if (ok && link(tmp, path) != 0 && errno != EEXIST)
        ok = 0;
    unlink(tmp);
    if (!ok)
        return -1;
    /* Whoever linked first, the file in place is the key. */
    return read_key(path, key) > 0 ? 0 : -1;
}

static size_t wcs16_len(const uint16_t *s)
{
    size_t n = 0;
    if (s)
        while (s[n])
            n++;
    return n;
}

/* Feeds a buffer of any size through EVP update calls in int-sized chunks. */
static int evp_update(EVP_CIPHER_CTX *ctx, int enc, uint8_t *out, const uint8_t *in, size_t len)
{
    const size_t chunk = 1u << 30;
    while (len > 0) {
        int n = (int)(len < chunk ? len : chunk), outl = 0;
        int ok = enc ? EVP_EncryptUpdate(ctx, out, &outl, in, n)
                     : EVP_DecryptUpdate(ctx, out, &outl, in, n);
        if (ok != 1 || (out && outl != n))
            return 0;
        in += n;
        if (out)
            out += n;
        len -= (size_t)n;
    }
    return 1;
}

/* Additional data: the blob header (with description) and the length-prefixed entropy. */
static int feed_aad(EVP_CIPHER_CTX *ctx, int enc, const uint8_t *head, size_t head_len,
                    const DATA_BLOB *entropy)
{
    uint8_t elen[4];
    uint32_t n = (entropy && entropy->pbData) ? entropy->cbData : 0;
    put_u32(elen, n);
    return evp_update(ctx, enc, NULL, head, head_len)
        && evp_update(ctx, enc, NULL, elen, sizeof elen)
        && (n == 0 || evp_update(ctx, enc, NULL, entropy->pbData, n));
}

static int check_common(const DATA_BLOB *in, const DATA_BLOB *entropy, void *reserved,
                        const CRYPTPROTECT_PROMPTSTRUCT *prompt, uint32_t flags,
                        const DATA_BLOB *out)
{
    if (!in || !out || reserved || (in->cbData && !in->pbData))
        return ERROR_INVALID_PARAMETER;
    if (entropy && entropy->cbData && !entropy->pbData)
        return ERROR_INVALID_PARAMETER;
    if (flags & ~(uint32_t)CRYPTPROTECT_KNOWN_FLAGS)
        return ERROR_INVALID_PARAMETER;
    if (flags & CRYPTPROTECT_LOCAL_MACHINE)
        return ERROR_NOT_SUPPORTED;
    if (prompt && (prompt->dwPromptFlags & (CRYPTPROTECT_PROMPT_ON_PROTECT | CRYPTPROTECT_PROMPT_ON_UNPROTECT)))
        return (flags & CRYPTPROTECT_UI_FORBIDDEN) ? ERROR_PASSWORD_RESTRICTION : ERROR_NOT_SUPPORTED;
    return 0;
}

static int fail(int code)
{
    errno = code;
    return 0;
}

EXPORT int CryptProtectData(DATA_BLOB *in, const uint16_t *description, DATA_BLOB *entropy,
                            void *reserved, CRYPTPROTECT_PROMPTSTRUCT *prompt, uint32_t flags,
                            DATA_BLOB *out)
{
    int code = check_common(in, entropy, reserved, prompt, flags, out);
    if (code)
        return fail(code);

    size_t desc_bytes = wcs16_len(description) * 2;
    if (desc_bytes > MAX_DESC || in->cbData > MAX_PLAIN)
        return fail(ERROR_INVALID_PARAMETER);

    size_t head_len = HEAD_LEN + desc_bytes;
    size_t total = head_len + NONCE_LEN + (size_t)in->cbData + TAG_LEN;
    uint8_t *blob = malloc(total);
    if (!blob)
        return fail(ERROR_NOT_ENOUGH_MEMORY);

    memcpy(blob, blob_magic, sizeof blob_magic);
    put_u32(blob + 8, flags);
    put_u32(blob + 12, (uint32_t)desc_bytes);
    if (desc_bytes)
        memcpy(blob + HEAD_LEN, description, desc_bytes);
    uint8_t *nonce = blob + head_len;
    uint8_t *ct = nonce + NONCE_LEN;
    uint8_t *tag = ct + in->cbData;

    uint8_t key[KEY_LEN];
    if (load_user_key(key) != 0) {
        free(blob);
        return fail(ERROR_ACCESS_DENIED);
    }

    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int ok = ctx && RAND_bytes(nonce, NONCE_LEN) == 1
        && EVP_EncryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL) == 1
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, NONCE_LEN, NULL) == 1
        && EVP_EncryptInit_ex(ctx, NULL, NULL, key, nonce) == 1
        && feed_aad(ctx, 1, blob, head_len, entropy)
        && evp_update(ctx, 1, ct, in->pbData, in->cbData);
    if (ok) {
        int outl = 0;
        ok = EVP_EncryptFinal_ex(ctx, tag, &outl) == 1 && outl == 0
            && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, tag) == 1;
    }
    EVP_CIPHER_CTX_free(ctx);
    OPENSSL_cleanse(key, KEY_LEN);
    if (!ok) {
        OPENSSL_cleanse(blob, total);
        free(blob);
        return fail(ERROR_INVALID_DATA);
    }
    out->cbData = (uint32_t)total;
    out->pbData = blob;
    errno = 0;
    return 1;
}

EXPORT int CryptUnprotectData(DATA_BLOB *in, uint16_t **description, DATA_BLOB *entropy,
                              void *reserved, CRYPTPROTECT_PROMPTSTRUCT *prompt, uint32_t flags,
                              DATA_BLOB *out)
{
    int code = check_common(in, entropy, reserved, prompt, flags, out);
    if (code)
        return fail(code);

    const uint8_t *blob = in->pbData;
    size_t total = in->cbData;
    if (total < HEAD_LEN + NONCE_LEN + TAG_LEN || memcmp(blob, blob_magic, sizeof blob_magic) != 0)
        return fail(ERROR_INVALID_DATA);
    size_t desc_bytes = get_u32(blob + 12);
    if (desc_bytes > MAX_DESC || (desc_bytes & 1)
        || desc_bytes > total - (HEAD_LEN + NONCE_LEN + TAG_LEN))
        return fail(ERROR_INVALID_DATA);

    size_t head_len = HEAD_LEN + desc_bytes;
    const uint8_t *nonce = blob + head_len;
    const uint8_t *ct = nonce + NONCE_LEN;
    size_t ct_len = total - head_len - NONCE_LEN - TAG_LEN;
    const uint8_t *tag_in = ct + ct_len;

    uint8_t *plain = malloc(ct_len ? ct_len : 1);
    uint16_t *desc_out = NULL;
    if (!plain)
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    if (description) {
        desc_out = malloc(desc_bytes + 2);
        if (!desc_out) {
            free(plain);
            return fail(ERROR_NOT_ENOUGH_MEMORY);
        }
        memcpy(desc_out, blob + HEAD_LEN, desc_bytes);
        desc_out[desc_bytes / 2] = 0;
    }

    uint8_t key[KEY_LEN], tag[TAG_LEN];
    memcpy(tag, tag_in, TAG_LEN);
    if (load_user_key(key) != 0) {
        free(plain);
        free(desc_out);
        return fail(ERROR_ACCESS_DENIED);
    }

    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int ok = ctx
        && EVP_DecryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL) == 1
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, NONCE_LEN, NULL) == 1
        && EVP_DecryptInit_ex(ctx, NULL, NULL, key, nonce) == 1
        && feed_aad(ctx, 0, blob, head_len, entropy)
        && evp_update(ctx, 0, plain, ct, ct_len)
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, tag) == 1;
    if (ok) {
        int outl = 0;
        ok = EVP_DecryptFinal_ex(ctx, plain + ct_len, &outl) == 1 && outl == 0;
    }
    EVP_CIPHER_CTX_free(ctx);
    OPENSSL_cleanse(key, KEY_LEN);
    if (!ok) {
        /* Foreign key, wrong entropy or a changed byte: nothing of the plaintext leaves. */
        OPENSSL_cleanse(plain, ct_len ? ct_len : 1);
        free(plain);
        free(desc_out);
        return fail(ERROR_INVALID_DATA);
    }
    if (description)
        *description = desc_out;
    out->cbData = (uint32_t)ct_len;
    out->pbData = plain;
    errno = 0;
    return 1;
}

/* ---------------------------------------------------------------- rasapi32 */

/*
 * RASCONNW as VpnSwitch.cs declares it: LayoutKind.Sequential, Pack = 4, Unicode.
 *   dwSize 0, hrasconn 4 (8 bytes), szEntryName 12 (257 WCHAR), szDeviceType 526 (17),
 *   szDeviceName 560 (129), szPhonebook 818 (260), dwSubEntry 1340, guidEntry 1344,
 *   dwFlags 1360, luid 1364, guidCorrelationId 1372; 1388 bytes in all.
 * Shorter callers' versions (without guidCorrelationId: 1372; without dwFlags and luid: 1360)
 * are accepted too; any other dwSize is ERROR_INVALID_SIZE, as on Windows.
 */
#define RAS_OFF_HANDLE      4
#define RAS_OFF_ENTRY       12
#define RAS_LEN_ENTRY       257
#define RAS_OFF_DEVTYPE     526
#define RAS_LEN_DEVTYPE     17
#define RAS_OFF_DEVNAME     560
#define RAS_LEN_DEVNAME     129
#define RAS_OFF_PHONEBOOK   818
#define RAS_OFF_SUBENTRY    1340
#define RAS_OFF_GUID        1344
#define RAS_OFF_FLAGS       1360
#define RAS_OFF_LUID        1364
#define RAS_OFF_CORR        1372
#define RAS_SIZE_FULL       1388

typedef struct {
    char *name;     /* UTF-8 */
    char *devtype;  /* UTF-8, "vpn" unless the line says otherwise */
} ras_entry;

typedef struct {
    char *data;             /* whole file, NUL-terminated */
    size_t len;
    ras_entry *items;
    size_t count;
} ras_list;

static void ras_list_free(ras_list *l)
{
    free(l->data);
    free(l->items);
    memset(l, 0, sizeof *l);
}

static int read_all(int fd, char **data, size_t *len)
{
    size_t cap = 4096, n = 0;
    char *buf = malloc(cap + 1);
    if (!buf)
        return -1;
    for (;;) {
        if (n == cap) {
            char *bigger = realloc(buf, cap * 2 + 1);
            if (!bigger) {
                free(buf);
                return -1;
            }
            buf = bigger;
            cap *= 2;
        }
        ssize_t r = pread(fd, buf + n, cap - n, (off_t)n);
        if (r < 0 && errno == EINTR)
            continue;
        if (r < 0) {
            free(buf);
            return -1;
        }
        if (r == 0)
            break;
        n += (size_t)r;
    }
    buf[n] = '\0';
    *data = buf;
    *len = n;
    return 0;
}

/* Splits the file into entries in place; blank lines are skipped. */
static int ras_parse(ras_list *l)
{
    size_t cap = 0;
    char *p = l->data, *end = l->data + l->len;
    while (p < end) {
        char *nl = memchr(p, '\n', (size_t)(end - p));
        char *line_end = nl ? nl : end;
        char *next = nl ? nl + 1 : end;
        *line_end = '\0';
        if (line_end > p && line_end[-1] == '\r')
            *--line_end = '\0';
        if (line_end > p) {
            if (l->count == cap) {
                size_t ncap = cap ? cap * 2 : 8;
                ras_entry *bigger = realloc(l->items, ncap * sizeof *bigger);
                if (!bigger)
                    return -1;
                l->items = bigger;
                cap = ncap;
            }
            char *tab = strchr(p, '\t');
            if (tab)
                *tab = '\0';
            l->items[l->count].name = p;
            l->items[l->count].devtype = (tab && tab[1]) ? tab + 1 : "vpn";
            l->count++;
        }
        p = next;
    }
    return 0;
}

/* Opens and locks the connection file. Returns fd, -2 when there is no list, -1 on error. */
static int ras_open(int writing)
{
    const char *path = getenv("NORRORIO_RAS_FILE");
    if (!path || !*path)
        return -2;
    int fd = open(path, (writing ? O_RDWR : O_RDONLY) | O_CLOEXEC);
    if (fd < 0)
        return errno == ENOENT ? -2 : -1;
    while (flock(fd, writing ? LOCK_EX : LOCK_SH) != 0) {
        if (errno != EINTR) {
            close(fd);
            return -1;
        }
    }
    return fd;
}

/* UTF-8 to UTF-16 into a fixed field of cap units (NUL included); invalid bytes become U+FFFD. */
static void put_utf16(uint8_t *field, size_t cap, const char *s)
{
    const uint8_t *p = (const uint8_t *)s;
    size_t n = 0;
    uint16_t unit;
    while (*p && n + 1 < cap) {
        uint32_t c = *p, need = 0, min = 0;
        if (c < 0x80) { need = 0; }
        else if ((c & 0xE0) == 0xC0) { c &= 0x1F; need = 1; min = 0x80; }
        else if ((c & 0xF0) == 0xE0) { c &= 0x0F; need = 2; min = 0x800; }
        else if ((c & 0xF8) == 0xF0) { c &= 0x07; need = 3; min = 0x10000; }
        else { c = 0xFFFD; p++; goto emit; }
        p++;
        for (uint32_t i = 0; i < need; i++) {
            if ((*p & 0xC0) != 0x80) { c = 0xFFFD; goto emit; }
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (c < min || c > 0x10FFFF || (c >= 0xD800 && c <= 0xDFFF))
            c = 0xFFFD;
    emit:
        if (c >= 0x10000) {
            if (n + 2 >= cap)
                break;
            c -= 0x10000;
            unit = (uint16_t)(0xD800 | (c >> 10));
            memcpy(field + 2 * n++, &unit, 2);
            unit = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            unit = (uint16_t)c;
        }
        memcpy(field + 2 * n++, &unit, 2);
    }
    unit = 0;
    memcpy(field + 2 * n, &unit, 2);
}

EXPORT uint32_t RasEnumConnectionsW(uint8_t *connections, uint32_t *bytes, uint32_t *count)
{
    if (!bytes || !count)
        return ERROR_INVALID_PARAMETER;

    uint32_t size = RAS_SIZE_FULL;
    if (connections) {
        memcpy(&size, connections, sizeof size);
        if (size != RAS_SIZE_FULL && size != RAS_OFF_CORR && size != RAS_OFF_FLAGS)
            return ERROR_INVALID_SIZE;
    }

    ras_list l = { 0 };
    int fd = ras_open(0);
    if (fd == -1)
        return ERROR_FILE_NOT_FOUND;
    if (fd >= 0) {
        int bad = read_all(fd, &l.data, &l.len) != 0 || ras_parse(&l) != 0;
        close(fd);
        if (bad) {
            ras_list_free(&l);
            return ERROR_NOT_ENOUGH_MEMORY;
        }
    }

    uint64_t need = (uint64_t)l.count * size;
    if (need > UINT32_MAX) {
        ras_list_free(&l);
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    if (l.count > 0 && (!connections || *bytes < need)) {
        *bytes = (uint32_t)need;
        *count = (uint32_t)l.count;
        ras_list_free(&l);
        return ERROR_BUFFER_TOO_SMALL;
    }
    if (connections && *bytes < size) {
        /* Even an empty answer needs room for one structure, as on Windows. */
        *bytes = size;
        *count = 0;
        ras_list_free(&l);
        return ERROR_BUFFER_TOO_SMALL;
    }

    for (size_t i = 0; i < l.count; i++) {
        uint8_t *rec = connections + i * size;
        uint64_t handle = (uint64_t)i + 1;
        memset(rec, 0, size);
        memcpy(rec, &size, sizeof size);
        memcpy(rec + RAS_OFF_HANDLE, &handle, sizeof handle);
        put_utf16(rec + RAS_OFF_ENTRY, RAS_LEN_ENTRY, l.items[i].name);
        put_utf16(rec + RAS_OFF_DEVTYPE, RAS_LEN_DEVTYPE, l.items[i].devtype);
        put_utf16(rec + RAS_OFF_DEVNAME, RAS_LEN_DEVNAME, "WAN Miniport (winstub)");
        /* szPhonebook stays empty; dwSubEntry 0; guidEntry carries the handle. */
        memcpy(rec + RAS_OFF_GUID, &handle, sizeof handle);
        if (size >= RAS_OFF_CORR) {
            uint32_t flags = 0;
            memcpy(rec + RAS_OFF_FLAGS, &flags, sizeof flags);
            memcpy(rec + RAS_OFF_LUID, &handle, sizeof handle);
        }
    }
    *bytes = (uint32_t)need;
    *count = (uint32_t)l.count;
    ras_list_free(&l);
    return 0;
}

EXPORT uint32_t RasEnumConnections(uint8_t *connections, uint32_t *bytes, uint32_t *count)
    __attribute__((alias("RasEnumConnectionsW")));

EXPORT uint32_t RasHangUpW(void *connection)
{
    uintptr_t handle = (uintptr_t)connection;
    if (handle == 0)
        return ERROR_INVALID_HANDLE;
    int fd = ras_open(1);
    if (fd == -2)
        return ERROR_INVALID_HANDLE;
    if (fd < 0)
        return ERROR_FILE_NOT_FOUND;

    ras_list l = { 0 };
    uint32_t result = 0;
    if (read_all(fd, &l.data, &l.len) != 0) {
        result = ERROR_NOT_ENOUGH_MEMORY;
        goto done;
    }
    /* Keep an untouched copy: parsing writes NULs into l.data. */
    char *orig = malloc(l.len + 1);
    if (!orig) {
        result = ERROR_NOT_ENOUGH_MEMORY;
        goto done;
    }
    memcpy(orig, l.data, l.len + 1);
    if (ras_parse(&l) != 0) {
        free(orig);
        result = ERROR_NOT_ENOUGH_MEMORY;
        goto done;
    }
    if (handle > l.count) {
        free(orig);
        result = ERROR_INVALID_HANDLE;
        goto done;
    }

    /* Remove the whole line (including its newline) that holds the entry, in place. */
    size_t start = (size_t)(l.items[handle - 1].name - l.data);
    char *nl = memchr(orig + start, '\n', l.len - start);
    size_t stop = nl ? (size_t)(nl - orig) + 1 : l.len;
    size_t rest = l.len - stop;
    memmove(orig + start, orig + stop, rest);
    size_t new_len = start + rest;
    size_t off = 0;
    while (off < new_len) {
        ssize_t w = pwrite(fd, orig + off, new_len - off, (off_t)off);
        if (w < 0 && errno == EINTR)
            continue;
        if (w <= 0)
            break;
        off += (size_t)w;
    }
    if (off != new_len || ftruncate(fd, (off_t)new_len) != 0)
        result = ERROR_ACCESS_DENIED;
    free(orig);

done:
    ras_list_free(&l);
    close(fd);
    return result;
}

EXPORT uint32_t RasHangUp(void *connection) __attribute__((alias("RasHangUpW")));
