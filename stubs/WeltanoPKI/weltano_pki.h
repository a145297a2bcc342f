/*
 * Stand-in for the native WeltanoPKI library, which cannot be had here: shared declarations
 * of the small replacement built on OpenSSL's libcrypto. It holds only what the MIME and
 * S/MIME jobs of Weltano.Pki reach.
 */
#ifndef WELTANO_PKI_H
#define WELTANO_PKI_H

#include <stddef.h>

/* Error codes: success is 1, failures are negative and kept as the last error. */
#define WPKI_OK 1
#define WPKI_ERR_PARAM (-1)
#define WPKI_ERR_MEMORY (-3)
#define WPKI_ERR_PWD (-8)
#define WPKI_ERR_FORMAT (-10)
#define WPKI_ERR_FILE (-11)
#define WPKI_ERR_CRYPTO (-20)
#define WPKI_ERR_NO_DEVICE (-25)
#define WPKI_ERR_NO_KEYPAIR (-26)

#define MIME_BASIC 0
#define MIME_MULTIPART 1
#define MIME_MESSAGE 2

typedef struct {
    unsigned char *p;
    size_t n, cap;
} buf_t;

typedef struct {
    char *name;
    char *value;
    char **params;
    int nparams;
} header_t;

typedef struct mime {
    int type;
    header_t *headers;
    int nheaders;
    unsigned char *body;
    int bodylen;
    char *boundary;
    struct mime **subs;
    int nsubs;
    /* exact source bytes of a parsed entity; dropped when the entity changes */
    unsigned char *raw;
    int rawlen;
} mime_t;

int set_error(int code);
void buf_add(buf_t *b, const void *p, size_t n);
void buf_adds(buf_t *b, const char *s);
unsigned char *buf_out(buf_t *b, int *len);

mime_t *mime_new(int type);
void mime_free(mime_t *m);
mime_t *mime_copy(const mime_t *m);
mime_t *mime_decode(const unsigned char *p, int len);
void mime_encode(mime_t *m, buf_t *out);
int mime_add_header(mime_t *m, int pos, const char *name, const char *value,
    char **params, int nparams);
int mime_add_sub(mime_t *m, const mime_t *sub);
void mime_set_body(mime_t *m, const unsigned char *p, int len);
const char *mime_header(const mime_t *m, const char *name);
char *mime_param(const mime_t *m, const char *name, const char *param);
void base64_encode_lines(const unsigned char *p, int len, buf_t *out);
void rfc2047_encode(const char *charset, int q, const unsigned char *p, int len, buf_t *out);

#endif
