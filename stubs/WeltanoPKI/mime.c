/*
 * Stand-in for the native WeltanoPKI library, which cannot be had here: memory, last error,
 * MIME entities (RFC 2045/2046), quoted-printable, RFC 2047 encoded words and header comment
 * trimming, as the Weltano.Pki helpers call them. Success is 1; results are returned in
 * memory that WeltanoPKICryptoFreeMemory frees.
 */
#include "weltano_pki.h"

#include <ctype.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#include <openssl/evp.h>
#include <openssl/rand.h>

static __thread int last_error;

int set_error(int code)
{
    last_error = code;
    return code;
}

int WeltanoPKIGetLastError(void)
{
    return last_error;
}

void *WeltanoPKICryptoAllocMemory(int length)
{
    return malloc(length > 0 ? (size_t)length : 1);
}

void WeltanoPKICryptoFreeMemory(void *data)
{
    free(data);
}

/* ---- growable buffers ---- */

void buf_add(buf_t *b, const void *p, size_t n)
{
    if (b->n + n + 1 > b->cap) {
        size_t cap = b->cap ? b->cap : 256;
        while (cap < b->n + n + 1)
            cap *= 2;
        b->p = realloc(b->p, cap);
        b->cap = cap;
    }
    memcpy(b->p + b->n, p, n);
    b->n += n;
    b->p[b->n] = 0;
}

void buf_adds(buf_t *b, const char *s)
{
    buf_add(b, s, strlen(s));
}

/* Hands the buffer's bytes to the caller (never NULL), zero-terminated. */
unsigned char *buf_out(buf_t *b, int *len)
{
    if (!b->p)
        buf_add(b, "", 0);
    if (len)
        *len = (int)b->n;
    return b->p;
}

static char *dupn(const char *p, size_t n)
{
    char *s = malloc(n + 1);
    memcpy(s, p, n);
    s[n] = 0;
    return s;
}

static char *trim_dup(const char *p, const char *e)
{
    while (p < e && isspace((unsigned char)*p))
        p++;
    while (e > p && isspace((unsigned char)e[-1]))
        e--;
    return dupn(p, e - p);
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9')
        return c - '0';
    c = toupper(c);
    return (c >= 'A' && c <= 'F') ? c - 'A' + 10 : -1;
}

/* ---- base64 ---- */

void base64_encode_lines(const unsigned char *p, int len, buf_t *out)
{
    unsigned char line[80];
    for (int i = 0; i < len; i += 57) {
        int n = EVP_EncodeBlock(line, p + i, len - i < 57 ? len - i : 57);
        buf_add(out, line, n);
        buf_adds(out, "\r\n");
    }
}

static int b64val(int c)
{
    if (c >= 'A' && c <= 'Z') return c - 'A';
    if (c >= 'a' && c <= 'z') return c - 'a' + 26;
    if (c >= '0' && c <= '9') return c - '0' + 52;
    if (c == '+') return 62;
    if (c == '/') return 63;
    return -1;
}

/* Decodes base64, skipping line breaks and other characters outside the alphabet. */
static void base64_decode(const unsigned char *p, int len, buf_t *out)
{
    unsigned int acc = 0;
    int bits = 0;
    for (int i = 0; i < len && p[i] != '='; i++) {
        int v = b64val(p[i]);
        if (v < 0)
            continue;
        acc = (acc << 6) | v;
        bits += 6;
        if (bits >= 8) {
            bits -= 8;
            unsigned char c = (unsigned char)(acc >> bits);
            buf_add(out, &c, 1);
        }
    }
}

/* ---- quoted-printable (RFC 2045 6.7) ---- */

static void qp_encode(const unsigned char *p, int len, buf_t *out)
{
    int col = 0;
    char tok[4];
    for (int i = 0; i < len; i++) {
        unsigned char c = p[i];
        int crlf = c == '\r' && i + 1 < len && p[i + 1] == '\n';
        if (crlf || c == '\n') {
            buf_adds(out, crlf ? "\r\n" : "\n");
            i += crlf;
            col = 0;
            continue;
        }
        int at_end = i + 1 == len || p[i + 1] == '\n' || (p[i + 1] == '\r' && i + 2 < len && p[i + 2] == '\n');
        int n;
        if ((c >= 33 && c <= 126 && c != '=') || ((c == ' ' || c == '\t') && !at_end)) {
            tok[0] = c;
            n = 1;
        }
        else {
            snprintf(tok, sizeof tok, "=%02X", c);
            n = 3;
        }
        /* lines stay within 76 characters, the soft break's '=' included */
        if (col + n > 75 && !(at_end && col + n <= 76)) {
            buf_adds(out, "=\r\n");
            col = 0;
        }
        buf_add(out, tok, n);
        col += n;
    }
}

static void qp_decode(const unsigned char *p, int len, buf_t *out)
{
    int i = 0;
    while (i < len) {
        /* trailing white space on an encoded line is dropped */
        int j = i;
        while (j < len && (p[j] == ' ' || p[j] == '\t'))
            j++;
        if (j > i && (j == len || p[j] == '\n' || (p[j] == '\r' && j + 1 < len && p[j + 1] == '\n'))) {
            i = j;
            continue;
        }
        unsigned char c = p[i];
        if (c == '=') {
            if (i + 1 < len && p[i + 1] == '\n') {
                i += 2;
                continue;
            }
            if (i + 2 < len && p[i + 1] == '\r' && p[i + 2] == '\n') {
                i += 3;
                continue;
            }
            if (i + 2 < len && hexval(p[i + 1]) >= 0 && hexval(p[i + 2]) >= 0) {
                c = (unsigned char)(hexval(p[i + 1]) * 16 + hexval(p[i + 2]));
                buf_add(out, &c, 1);
                i += 3;
                continue;
            }
        }
        buf_add(out, &c, 1);
        i++;
    }
}

int WeltanoPKIMsgMimeQuotedPrintableEncode(const unsigned char *data, int len,
    unsigned char **outData, int *outLen)
{
    buf_t b = {0};
    if (!data || len < 0)
        return set_error(WPKI_ERR_PARAM);
    qp_encode(data, len, &b);
    *outData = buf_out(&b, outLen);
    return WPKI_OK;
}

int WeltanoPKIMsgMimeQuotedPrintableDecode(const unsigned char *data, int len,
    unsigned char **outData, int *outLen)
{
    buf_t b = {0};
    if (!data || len < 0)
        return set_error(WPKI_ERR_PARAM);
    qp_decode(data, len, &b);
    *outData = buf_out(&b, outLen);
    return WPKI_OK;
}

/* ---- RFC 2047 encoded words ---- */

static int q_literal(int c)
{
    return isalnum(c) || strchr("!*+-/", c);
}

/* Writes encoded words of at most 75 characters, never splitting a UTF-8 sequence. */
void rfc2047_encode(const char *charset, int q, const unsigned char *p, int len, buf_t *out)
{
    int room = 75 - 7 - (int)strlen(charset);
    int utf8 = !strcasecmp(charset, "UTF-8") || !strcasecmp(charset, "UTF8");
    int i = 0;
    do {
        int n = 0, cost = 0;
        while (i + n < len) {
            int c = p[i + n];
            int add = q ? (q_literal(c) || c == ' ' ? 1 : 3) : 0;
            if (!q && ((n + 1 + 2) / 3) * 4 > room)
                break;
            if (q && cost + add > room)
                break;
            cost += add;
            n++;
        }
        if (utf8 && i + n < len)
            while (n > 1 && (p[i + n] & 0xC0) == 0x80)
                n--;
        if (i > 0)
            buf_adds(out, " ");
        buf_adds(out, "=?");
        buf_adds(out, charset);
        buf_adds(out, q ? "?Q?" : "?B?");
        if (q) {
            for (int k = 0; k < n; k++) {
                char tok[4];
                int c = p[i + k];
                if (c == ' ')
                    buf_adds(out, "_");
                else if (q_literal(c))
                    buf_add(out, &p[i + k], 1);
                else {
                    snprintf(tok, sizeof tok, "=%02X", c);
                    buf_adds(out, tok);
                }
            }
        }
        else {
            unsigned char *enc = malloc(((n + 2) / 3) * 4 + 1);
            buf_add(out, enc, EVP_EncodeBlock(enc, p + i, n));
            free(enc);
        }
        buf_adds(out, "?=");
        i += n;
    } while (i < len);
}

/* Parses one encoded word at p; returns its length, 0 when p holds none. */
static int rfc2047_word(const unsigned char *p, int len, char **charset, int *enc, buf_t *out)
{
    if (len < 8 || p[0] != '=' || p[1] != '?')
        return 0;
    int i = 2;
    while (i < len && p[i] != '?' && !isspace(p[i]))
        i++;
    if (i + 3 >= len || i == 2 || p[i] != '?' || p[i + 2] != '?')
        return 0;
    int kind = toupper(p[i + 1]);
    if (kind != 'Q' && kind != 'B')
        return 0;
    int start = i + 3, end = start;
    while (end + 1 < len && !(p[end] == '?' && p[end + 1] == '=') && !isspace(p[end]))
        end++;
    if (end + 1 >= len || p[end] != '?')
        return 0;
    if (!*charset) {
        *charset = dupn((const char *)p + 2, i - 2);
        *enc = kind == 'Q' ? 1 : 2;
    }
    if (kind == 'B')
        base64_decode(p + start, end - start, out);
    else {
        for (int k = start; k < end; k++) {
            unsigned char c = p[k];
            if (c == '_')
                c = ' ';
            else if (c == '=' && k + 2 < end && hexval(p[k + 1]) >= 0 && hexval(p[k + 2]) >= 0) {
                c = (unsigned char)(hexval(p[k + 1]) * 16 + hexval(p[k + 2]));
                k += 2;
            }
            buf_add(out, &c, 1);
        }
    }
    return end + 2;
}

int WeltanoPKIMsgMimeHeaderExtsEncode(const char *charset, int encode, const unsigned char *data,
    int len, unsigned char **outData, int *outLen)
{
    buf_t b = {0};
    if (!charset || !*charset || (encode != 1 && encode != 2) || !data || len < 0)
        return set_error(WPKI_ERR_PARAM);
    rfc2047_encode(charset, encode == 1, data, len, &b);
    *outData = buf_out(&b, outLen);
    return WPKI_OK;
}

/* Decodes the encoded words in a header text; white space between two of them is dropped. */
int WeltanoPKIMsgMimeHeaderExtsDecode(const unsigned char *data, int len, char **charset,
    int *encode, unsigned char **outData, int *outLen)
{
    buf_t b = {0};
    char *cs = NULL;
    int enc = 0, i = 0, after_word = 0;
    if (!data || len < 0)
        return set_error(WPKI_ERR_PARAM);
    while (i < len) {
        int n = rfc2047_word(data + i, len - i, &cs, &enc, &b);
        if (n) {
            i += n;
            after_word = 1;
            continue;
        }
        if (after_word && isspace(data[i])) {
            int j = i;
            while (j < len && isspace(data[j]))
                j++;
            char *probe = cs;
            buf_t skip = {0};
            int next = j < len ? rfc2047_word(data + j, len - j, &probe, &enc, &skip) : 0;
            free(skip.p);
            if (next) {
                i = j;
                continue;
            }
            buf_add(&b, data + i, j - i);
            i = j;
        }
        else {
            buf_add(&b, data + i, 1);
            i++;
        }
        after_word = 0;
    }
    *charset = cs ? cs : dupn("", 0);
    *encode = enc;
    *outData = buf_out(&b, outLen);
    return WPKI_OK;
}

/* Drops RFC 822 comments, nested ones too; quoted strings are kept as they are. */
int WeltanoPKIMsgMimeTrimHeaderComment(const char *header, char **content)
{
    buf_t b = {0};
    int depth = 0, quoted = 0, unmatched = 0;
    if (!header)
        return set_error(WPKI_ERR_PARAM);
    for (const char *p = header; *p; p++) {
        if (*p == '\\' && p[1] && (quoted || depth)) {
            if (!depth)
                buf_add(&b, p, 2);
            p++;
        }
        else if (quoted) {
            buf_add(&b, p, 1);
            quoted = *p != '"';
        }
        else if (*p == '(')
            depth++;
        else if (*p == ')') {
            if (!depth) {
                unmatched = 1;
                break;
            }
            depth--;
        }
        else if (!depth) {
            /* white space left by a comment collapses to one space */
            if (isspace((unsigned char)*p) && (b.n == 0 || isspace(b.p[b.n - 1])))
                continue;
            buf_add(&b, p, 1);
            quoted = *p == '"';
        }
    }
    if (depth || quoted || unmatched) {
        free(b.p);
        return set_error(WPKI_ERR_FORMAT);
    }
    while (b.n && isspace(b.p[b.n - 1]))
        b.p[--b.n] = 0;
    *content = (char *)buf_out(&b, NULL);
    return WPKI_OK;
}

/* ---- MIME entities ---- */

mime_t *mime_new(int type)
{
    mime_t *m = calloc(1, sizeof *m);
    m->type = type;
    return m;
}

static void header_free(header_t *h)
{
    free(h->name);
    free(h->value);
    for (int i = 0; i < h->nparams; i++)
        free(h->params[i]);
    free(h->params);
}

void mime_free(mime_t *m)
{
    if (!m)
        return;
    for (int i = 0; i < m->nheaders; i++)
        header_free(&m->headers[i]);
    free(m->headers);
    for (int i = 0; i < m->nsubs; i++)
        mime_free(m->subs[i]);
    free(m->subs);
    free(m->body);
    free(m->boundary);
    free(m->raw);
    free(m);
}

static void mime_changed(mime_t *m)
{
    free(m->raw);
    m->raw = NULL;
    m->rawlen = 0;
}

static unsigned char *memdup(const unsigned char *p, int n)
{
    unsigned char *d = malloc(n > 0 ? n : 1);
    if (n > 0)
        memcpy(d, p, n);
    return d;
}

mime_t *mime_copy(const mime_t *m)
{
    mime_t *c = mime_new(m->type);
    for (int i = 0; i < m->nheaders; i++)
        mime_add_header(c, INT_MAX, m->headers[i].name, m->headers[i].value,
            m->headers[i].params, m->headers[i].nparams);
    if (m->body)
        mime_set_body(c, m->body, m->bodylen);
    c->boundary = m->boundary ? strdup(m->boundary) : NULL;
    for (int i = 0; i < m->nsubs; i++)
        mime_add_sub(c, m->subs[i]);
    if (m->raw) {
        c->raw = memdup(m->raw, m->rawlen);
        c->rawlen = m->rawlen;
    }
    return c;
}

int mime_add_header(mime_t *m, int pos, const char *name, const char *value,
    char **params, int nparams)
{
    if (pos < 0 || !name || !*name || !value || nparams < 0)
        return set_error(WPKI_ERR_PARAM);
    if (pos > m->nheaders)
        pos = m->nheaders;
    m->headers = realloc(m->headers, (m->nheaders + 1) * sizeof *m->headers);
    memmove(&m->headers[pos + 1], &m->headers[pos], (m->nheaders - pos) * sizeof *m->headers);
    header_t *h = &m->headers[pos];
    h->name = strdup(name);
    h->value = strdup(value);
    h->nparams = nparams;
    h->params = nparams ? malloc(nparams * sizeof(char *)) : NULL;
    for (int i = 0; i < nparams; i++)
        h->params[i] = strdup(params[i]);
    m->nheaders++;
    mime_changed(m);
    return WPKI_OK;
}

int mime_add_sub(mime_t *m, const mime_t *sub)
{
    if (m->type == MIME_BASIC || (m->type == MIME_MESSAGE && m->nsubs))
        return set_error(WPKI_ERR_PARAM);
    m->subs = realloc(m->subs, (m->nsubs + 1) * sizeof *m->subs);
    m->subs[m->nsubs++] = mime_copy(sub);
    mime_changed(m);
    return WPKI_OK;
}

void mime_set_body(mime_t *m, const unsigned char *p, int len)
{
    free(m->body);
    m->body = memdup(p, len);
    m->bodylen = len;
    mime_changed(m);
}

const char *mime_header(const mime_t *m, const char *name)
{
    for (int i = 0; i < m->nheaders; i++)
        if (!strcasecmp(m->headers[i].name, name))
            return m->headers[i].value;
    return NULL;
}

/* The named parameter of the first header called name, unquoted, or NULL. */
char *mime_param(const mime_t *m, const char *name, const char *param)
{
    size_t pl = strlen(param);
    for (int i = 0; i < m->nheaders; i++) {
        if (strcasecmp(m->headers[i].name, name))
            continue;
        for (int k = 0; k < m->headers[i].nparams; k++) {
            const char *p = m->headers[i].params[k];
            if (strncasecmp(p, param, pl) || p[pl] != '=')
                continue;
            p += pl + 1;
            size_t n = strlen(p);
            if (n >= 2 && p[0] == '"' && p[n - 1] == '"')
                return dupn(p + 1, n - 2);
            return strdup(p);
        }
        return NULL;
    }
    return NULL;
}

/* Splits "value; a=1; b="x;y"" at semicolons outside quotes, for Content-* headers. */
static int split_header(mime_t *m, int pos, const char *name, const char *text)
{
    int nparams = 0, ret;
    char **params = NULL;
    const char *e = text + strlen(text), *seg = text, *value_end = e;
    if (!strncasecmp(name, "Content-", 8)) {
        int quoted = 0;
        for (const char *p = text; p <= e; p++) {
            if (p < e && *p == '"')
                quoted = !quoted;
            if (p < e && (*p != ';' || quoted))
                continue;
            if (seg == text)
                value_end = p;
            else {
                char *s = trim_dup(seg, p);
                if (*s) {
                    params = realloc(params, (nparams + 1) * sizeof(char *));
                    params[nparams++] = s;
                }
                else
                    free(s);
            }
            seg = p + 1;
        }
    }
    char *value = trim_dup(text, value_end);
    ret = mime_add_header(m, pos, name, value, params, nparams);
    free(value);
    for (int i = 0; i < nparams; i++)
        free(params[i]);
    free(params);
    return ret;
}

static int add_header_line(mime_t *m, int pos, const char *line, size_t len)
{
    const char *colon = memchr(line, ':', len);
    if (!colon || colon == line)
        return set_error(WPKI_ERR_FORMAT);
    char *name = trim_dup(line, colon);
    char *text = dupn(colon + 1, line + len - colon - 1);
    int ret = *name ? split_header(m, pos, name, text) : set_error(WPKI_ERR_FORMAT);
    free(name);
    free(text);
    return ret;
}

static int content_type_is(const mime_t *m, const char *prefix)
{
    const char *ct = mime_header(m, "Content-Type");
    return ct && !strncasecmp(ct, prefix, strlen(prefix));
}

/* Length of the line break at p (CRLF or LF), 0 when there is none. */
static int eol(const unsigned char *p, const unsigned char *e)
{
    if (p < e && *p == '\n')
        return 1;
    if (p + 1 < e && p[0] == '\r' && p[1] == '\n')
        return 2;
    return 0;
}

static int decode_multipart(mime_t *m, const unsigned char *p, const unsigned char *e)
{
    char *boundary = mime_param(m, "Content-Type", "boundary");
    if (!boundary)
        return set_error(WPKI_ERR_FORMAT);
    size_t bl = strlen(boundary);
    const unsigned char *part = NULL, *line = p;
    int ret = WPKI_ERR_FORMAT, closed = 0;
    while (line < e && !closed) {
        const unsigned char *next = line;
        while (next < e && *next != '\n')
            next++;
        next += next < e;
        if (e - line >= (long)bl + 2 && line[0] == '-' && line[1] == '-' && !memcmp(line + 2, boundary, bl)) {
            closed = e - line >= (long)bl + 4 && line[bl + 2] == '-' && line[bl + 3] == '-';
            if (part) {
                /* the line break before the delimiter belongs to the delimiter */
                const unsigned char *end = line;
                if (end > part && end[-1] == '\n')
                    end--;
                if (end > part && end[-1] == '\r')
                    end--;
                mime_t *sub = mime_decode(part, (int)(end - part));
                if (!sub)
                    goto done;
                m->subs = realloc(m->subs, (m->nsubs + 1) * sizeof *m->subs);
                m->subs[m->nsubs++] = sub;
            }
            part = next;
        }
        line = next;
    }
    ret = part ? WPKI_OK : set_error(WPKI_ERR_FORMAT);
done:
    m->boundary = boundary;
    return ret;
}

mime_t *mime_decode(const unsigned char *p, int len)
{
    const unsigned char *e = p + len, *line = p;
    buf_t field = {0};
    int ret = WPKI_OK;
    if (!p || len <= 0) {
        set_error(WPKI_ERR_PARAM);
        return NULL;
    }
    mime_t *m = mime_new(MIME_BASIC);
    /* header lines, unfolded, up to the first empty line */
    while (line < e && ret == WPKI_OK) {
        int n = eol(line, e);
        if (n) {
            line += n;
            break;
        }
        const unsigned char *end = line;
        while (end < e && !eol(end, e))
            end++;
        if ((*line == ' ' || *line == '\t') && field.n)
            buf_add(&field, line, end - line);
        else {
            if (field.n)
                ret = add_header_line(m, INT_MAX, (char *)field.p, field.n);
            field.n = 0;
            buf_add(&field, line, end - line);
        }
        line = end + eol(end, e);
    }
    if (field.n && ret == WPKI_OK)
        ret = add_header_line(m, INT_MAX, (char *)field.p, field.n);
    free(field.p);

    const char *cte = mime_header(m, "Content-Transfer-Encoding");
    buf_t body = {0};
    if (ret == WPKI_OK && content_type_is(m, "multipart/")) {
        m->type = MIME_MULTIPART;
        ret = decode_multipart(m, line, e);
    }
    else if (ret == WPKI_OK && content_type_is(m, "message/rfc822")) {
        m->type = MIME_MESSAGE;
        mime_t *sub = mime_decode(line, (int)(e - line));
        if (sub) {
            m->subs = malloc(sizeof *m->subs);
            m->subs[m->nsubs++] = sub;
        }
        else
            ret = WPKI_ERR_FORMAT;
    }
    else if (cte && !strcasecmp(cte, "base64"))
        base64_decode(line, (int)(e - line), &body);
    else if (cte && !strcasecmp(cte, "quoted-printable"))
        qp_decode(line, (int)(e - line), &body);
    else
        buf_add(&body, line, e - line);
    if (ret != WPKI_OK) {
        free(body.p);
        mime_free(m);
        set_error(ret);
        return NULL;
    }
    m->body = buf_out(&body, &m->bodylen);
    m->raw = memdup(p, len);
    m->rawlen = len;
    return m;
}

static void header_line(const header_t *h, buf_t *out)
{
    buf_adds(out, h->name);
    buf_adds(out, ": ");
    buf_adds(out, h->value);
    for (int i = 0; i < h->nparams; i++) {
        buf_adds(out, "; ");
        buf_adds(out, h->params[i]);
    }
}

/* Makes sure a multipart entity has a boundary, and that Content-Type names it. */
static void ensure_boundary(mime_t *m)
{
    char *named = mime_param(m, "Content-Type", "boundary");
    if (!m->boundary && named)
        m->boundary = strdup(named);
    if (!m->boundary) {
        unsigned char rnd[12];
        char b[64];
        RAND_bytes(rnd, sizeof rnd);
        int n = snprintf(b, sizeof b, "----=_Part_");
        for (size_t i = 0; i < sizeof rnd; i++)
            n += snprintf(b + n, sizeof b - n, "%02x", rnd[i]);
        m->boundary = strdup(b);
    }
    if (named && !strcmp(named, m->boundary)) {
        free(named);
        return;
    }
    free(named);
    char *param = malloc(strlen(m->boundary) + 12);
    sprintf(param, "boundary=\"%s\"", m->boundary);
    header_t *ct = NULL;
    for (int i = 0; i < m->nheaders && !ct; i++)
        if (!strcasecmp(m->headers[i].name, "Content-Type"))
            ct = &m->headers[i];
    if (!ct)
        mime_add_header(m, m->nheaders, "Content-Type", "multipart/mixed", &param, 1);
    else {
        int k = 0;
        while (k < ct->nparams && strncasecmp(ct->params[k], "boundary=", 9))
            k++;
        if (k == ct->nparams)
            ct->params = realloc(ct->params, ++ct->nparams * sizeof(char *));
        else
            free(ct->params[k]);
        ct->params[k] = strdup(param);
    }
    free(param);
    mime_changed(m);
}

/* An unchanged parsed entity is written back as it was read; otherwise it is built anew. */
void mime_encode(mime_t *m, buf_t *out)
{
    if (m->raw) {
        buf_add(out, m->raw, m->rawlen);
        return;
    }
    if (m->type == MIME_MULTIPART)
        ensure_boundary(m);
    for (int i = 0; i < m->nheaders; i++) {
        header_line(&m->headers[i], out);
        buf_adds(out, "\r\n");
    }
    buf_adds(out, "\r\n");
    if (m->type == MIME_MULTIPART) {
        for (int i = 0; i < m->nsubs; i++) {
            buf_adds(out, "--");
            buf_adds(out, m->boundary);
            buf_adds(out, "\r\n");
            mime_encode(m->subs[i], out);
            buf_adds(out, "\r\n");
        }
        buf_adds(out, "--");
        buf_adds(out, m->boundary);
        buf_adds(out, "--\r\n");
        return;
    }
    if (m->type == MIME_MESSAGE && m->nsubs) {
        mime_encode(m->subs[0], out);
        return;
    }
    const char *cte = mime_header(m, "Content-Transfer-Encoding");
    if (cte && !strcasecmp(cte, "base64"))
        base64_encode_lines(m->body, m->bodylen, out);
    else if (cte && !strcasecmp(cte, "quoted-printable"))
        qp_encode(m->body, m->bodylen, out);
    else if (m->body)
        buf_add(out, m->body, m->bodylen);
}

/* ---- exported MIME natives ---- */

mime_t *WeltanoPKIMsgNewMime(int type)
{
    if (type < MIME_BASIC || type > MIME_MESSAGE) {
        set_error(WPKI_ERR_PARAM);
        return NULL;
    }
    return mime_new(type);
}

void WeltanoPKIMsgFreeMime(mime_t *m)
{
    mime_free(m);
}

mime_t *WeltanoPKIMsgDecodeMime(const unsigned char *data, int len)
{
    return mime_decode(data, len);
}

int WeltanoPKIMsgMimeGetType(mime_t *m)
{
    return m ? m->type : set_error(WPKI_ERR_PARAM);
}

int WeltanoPKIMsgMimeAddHeaderString(mime_t *m, int pos, const char *header)
{
    if (!m || !header || pos < 0)
        return set_error(WPKI_ERR_PARAM);
    return add_header_line(m, pos, header, strlen(header));
}

int WeltanoPKIMsgMimeAddHeader(mime_t *m, int pos, const char *name, const char *value,
    char **params, int paramLen)
{
    if (!m || (paramLen && !params))
        return set_error(WPKI_ERR_PARAM);
    return mime_add_header(m, pos, name, value, params, paramLen);
}

int WeltanoPKIMsgMimeGetHeaderCount(mime_t *m)
{
    return m ? m->nheaders : set_error(WPKI_ERR_PARAM);
}

char *WeltanoPKIMsgMimeGetHeaderString(mime_t *m, int i)
{
    buf_t b = {0};
    if (!m || i < 0 || i >= m->nheaders) {
        set_error(WPKI_ERR_PARAM);
        return NULL;
    }
    header_line(&m->headers[i], &b);
    return (char *)buf_out(&b, NULL);
}

int WeltanoPKIMsgMimeGetHeader(mime_t *m, int index, char **name, char **value,
    char ***params, int *paramNum)
{
    if (!m || index < 0 || index >= m->nheaders)
        return set_error(WPKI_ERR_PARAM);
    header_t *h = &m->headers[index];
    *name = strdup(h->name);
    *value = strdup(h->value);
    *params = h->nparams ? malloc(h->nparams * sizeof(char *)) : NULL;
    for (int i = 0; i < h->nparams; i++)
        (*params)[i] = strdup(h->params[i]);
    *paramNum = h->nparams;
    return WPKI_OK;
}

int WeltanoPKIMsgMimeDeleteHeader(mime_t *m, int index)
{
    if (!m || index < 0 || index >= m->nheaders)
        return set_error(WPKI_ERR_PARAM);
    header_free(&m->headers[index]);
    memmove(&m->headers[index], &m->headers[index + 1], (m->nheaders - index - 1) * sizeof *m->headers);
    m->nheaders--;
    mime_changed(m);
    return WPKI_OK;
}

int WeltanoPKIMsgMimeSetBody(mime_t *m, const unsigned char *body, int length)
{
    if (!m || !body || length < 0)
        return set_error(WPKI_ERR_PARAM);
    mime_set_body(m, body, length);
    return WPKI_OK;
}

int WeltanoPKIMsgMimeGetBody(mime_t *m, unsigned char **buf, int *bufLen)
{
    if (!m)
        return set_error(WPKI_ERR_PARAM);
    *buf = memdup(m->body, m->body ? m->bodylen : 0);
    *bufLen = m->body ? m->bodylen : 0;
    return WPKI_OK;
}

int WeltanoPKIMsgMimeSetBoundary(mime_t *m, const char *boundary)
{
    if (!m || !boundary || !*boundary)
        return set_error(WPKI_ERR_PARAM);
    free(m->boundary);
    m->boundary = strdup(boundary);
    mime_changed(m);
    return WPKI_OK;
}

char *WeltanoPKIMsgMimeGetBoundary(mime_t *m)
{
    char *b = m ? (m->boundary ? strdup(m->boundary) : mime_param(m, "Content-Type", "boundary")) : NULL;
    if (!b)
        set_error(WPKI_ERR_PARAM);
    return b;
}

int WeltanoPKIMsgMimeAddSubEntity(mime_t *m, mime_t *sub)
{
    if (!m || !sub)
        return set_error(WPKI_ERR_PARAM);
    return mime_add_sub(m, sub);
}

int WeltanoPKIMsgMimeGetSubEntityCount(mime_t *m)
{
    return m ? m->nsubs : set_error(WPKI_ERR_PARAM);
}

mime_t *WeltanoPKIMsgMimeGetSubEntity(mime_t *m, int i)
{
    if (!m || i < 0 || i >= m->nsubs) {
        set_error(WPKI_ERR_PARAM);
        return NULL;
    }
    return mime_copy(m->subs[i]);
}

int WeltanoPKIMsgMimeEncode(mime_t *m, unsigned char **outData, int *outDataLen)
{
    buf_t b = {0};
    if (!m)
        return set_error(WPKI_ERR_PARAM);
    mime_encode(m, &b);
    *outData = buf_out(&b, outDataLen);
    return WPKI_OK;
}

static char *read_file(const char *path, int *len)
{
    FILE *f = fopen(path, "rb");
    buf_t b = {0};
    char chunk[4096];
    size_t n;
    if (!f)
        return NULL;
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0)
        buf_add(&b, chunk, n);
    fclose(f);
    return (char *)buf_out(&b, len);
}

/* An attachment: binary gives base64, text quoted-printable; the file is read when no
   content is given. */
mime_t *WeltanoPKIMsgNewAttachMime(int isBinary, const char *contentType, const char *charset,
    const char *fileName, const unsigned char *content, int length)
{
    char *data = NULL;
    if (!fileName || !*fileName || (content && length < 0)) {
        set_error(WPKI_ERR_PARAM);
        return NULL;
    }
    if (!content) {
        data = read_file(fileName, &length);
        if (!data) {
            set_error(WPKI_ERR_FILE);
            return NULL;
        }
        content = (unsigned char *)data;
    }
    mime_t *m = mime_new(MIME_BASIC);
    char *param = NULL;
    if (charset) {
        param = malloc(strlen(charset) + 9);
        sprintf(param, "charset=%s", charset);
    }
    if (!contentType)
        contentType = isBinary ? "application/octet-stream" : "text/plain";
    mime_add_header(m, INT_MAX, "Content-Type", contentType, &param, param ? 1 : 0);
    mime_add_header(m, INT_MAX, "Content-Transfer-Encoding",
        isBinary ? "base64" : "quoted-printable", NULL, 0);
    const char *base = strrchr(fileName, '/');
    base = base ? base + 1 : fileName;
    buf_t fn = {0};
    buf_adds(&fn, "filename=\"");
    const char *c = base;
    while (*c && (unsigned char)*c < 0x80)
        c++;
    if (*c)
        rfc2047_encode("UTF-8", 0, (const unsigned char *)base, (int)strlen(base), &fn);
    else
        buf_adds(&fn, base);
    buf_adds(&fn, "\"");
    char *fp = (char *)fn.p;
    mime_add_header(m, INT_MAX, "Content-Disposition", "attachment", &fp, 1);
    mime_set_body(m, content, length);
    free(fn.p);
    free(param);
    free(data);
    return m;
}
