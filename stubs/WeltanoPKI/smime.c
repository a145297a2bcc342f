/*
 * Stand-in for the native WeltanoPKI library, which cannot be had here: certificates, devices,
 * signed and enveloped data and S/MIME (RFC 8551) on OpenSSL CMS. A device is a PEM file
 * <serial>.pem holding a CERTIFICATE and its PKCS#8 PRIVATE KEY (encrypted with the PIN when it
 * has one), in the folder named by WELTANO_PKI_DEVICES, else devices/ beside this library.
 * Signer chains are not checked: there is no trust store.
 */
#define _GNU_SOURCE
#include "weltano_pki.h"

#include <dirent.h>
#include <dlfcn.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#include <openssl/cms.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/x509.h>

typedef struct {
    char *path;
    X509 *cert;
} device_t;

typedef struct {
    int isSign;
    X509 *cert;
    EVP_PKEY *key;
} signed_t;

typedef struct {
    int isEncrypt;
    STACK_OF(X509) *certs;
    X509 *cert;
    EVP_PKEY *key;
} enveloped_t;

enum { NOT_SMIME, SIGNED_DETACHED, SIGNED_OPAQUE, ENVELOPED };

/* Most natives here return 1 or a negative code; Verify and Decrypt report failure as 0. */
static int fail(int code)
{
    ERR_clear_error();
    return set_error(code);
}

/* ---- certificates ---- */

X509 *WeltanoPKICertNewCertificate(const unsigned char *data, int len)
{
    const unsigned char *p = data;
    X509 *cert = data && len > 0 ? d2i_X509(NULL, &p, len) : NULL;
    if (!cert && data && len > 0) {
        BIO *bio = BIO_new_mem_buf(data, len);
        cert = PEM_read_bio_X509(bio, NULL, NULL, NULL);
        BIO_free(bio);
    }
    if (!cert)
        fail(WPKI_ERR_FORMAT);
    return cert;
}

void WeltanoPKICertFreeCert(X509 *cert)
{
    X509_free(cert);
}

/* ---- devices ---- */

static void devices_dir(char *dir, size_t size)
{
    const char *env = getenv("WELTANO_PKI_DEVICES");
    Dl_info info;
    if (env && *env) {
        snprintf(dir, size, "%s", env);
        return;
    }
    if (dladdr((void *)devices_dir, &info) && info.dli_fname && strrchr(info.dli_fname, '/'))
        snprintf(dir, size, "%.*s/devices", (int)(strrchr(info.dli_fname, '/') - info.dli_fname),
            info.dli_fname);
    else
        snprintf(dir, size, "devices");
}

static int cmp_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The device files' paths, sorted by serial number; *count receives how many. */
static char **list_devices(int *count)
{
    char dir[PATH_MAX];
    char **paths = NULL;
    struct dirent *ent;
    *count = 0;
    devices_dir(dir, sizeof dir);
    DIR *d = opendir(dir);
    if (!d)
        return NULL;
    while ((ent = readdir(d)) != NULL) {
        size_t n = strlen(ent->d_name);
        if (n <= 4 || strcmp(ent->d_name + n - 4, ".pem"))
            continue;
        paths = realloc(paths, (*count + 1) * sizeof(char *));
        paths[*count] = malloc(strlen(dir) + n + 2);
        sprintf(paths[(*count)++], "%s/%s", dir, ent->d_name);
    }
    closedir(d);
    if (paths)
        qsort(paths, *count, sizeof(char *), cmp_names);
    return paths;
}

static void free_list(char **paths, int count)
{
    for (int i = 0; i < count; i++)
        free(paths[i]);
    free(paths);
}

static device_t *open_device(const char *path)
{
    BIO *bio = BIO_new_file(path, "r");
    X509 *cert = bio ? PEM_read_bio_X509(bio, NULL, NULL, NULL) : NULL;
    BIO_free(bio);
    if (!cert)
        return NULL;
    device_t *dev = calloc(1, sizeof *dev);
    dev->path = strdup(path);
    dev->cert = cert;
    return dev;
}

void WeltanoPKICryptoFreeDevice(device_t *dev)
{
    if (!dev)
        return;
    X509_free(dev->cert);
    free(dev->path);
    free(dev);
}

int WeltanoPKICryptoFindDevice(int type, const char *sn, int flag, device_t **hDevice)
{
    int count;
    char **paths = list_devices(&count);
    device_t *dev = NULL;
    (void)type;
    (void)flag;
    for (int i = 0; i < count && !dev; i++) {
        const char *base = strrchr(paths[i], '/') + 1;
        if (!sn || !*sn || (strlen(base) == strlen(sn) + 4 && !strncmp(base, sn, strlen(sn))))
            dev = open_device(paths[i]);
    }
    free_list(paths, count);
    if (!dev)
        return fail(WPKI_ERR_NO_DEVICE);
    *hDevice = dev;
    return WPKI_OK;
}

static int key_needs_pin(const char *path)
{
    char line[256];
    int enc = 0;
    FILE *f = fopen(path, "r");
    while (f && !enc && fgets(line, sizeof line, f))
        enc = strstr(line, "BEGIN ENCRYPTED PRIVATE KEY") != NULL;
    if (f)
        fclose(f);
    return enc;
}

static int pin_callback(char *buf, int size, int rwflag, void *u)
{
    (void)rwflag;
    if (!u)
        return 0;
    int n = (int)strlen(u);
    if (n > size)
        return 0;
    memcpy(buf, u, n);
    return n;
}

/* The device's private key, opened with pwd; NULL when it needs a PIN that is missing or wrong. */
static EVP_PKEY *device_key(const device_t *dev, const char *pwd)
{
    BIO *bio = BIO_new_file(dev->path, "r");
    EVP_PKEY *key = bio ? PEM_read_bio_PrivateKey(bio, NULL, pin_callback, (void *)pwd) : NULL;
    BIO_free(bio);
    if (key && !X509_check_private_key(dev->cert, key)) {
        EVP_PKEY_free(key);
        key = NULL;
    }
    ERR_clear_error();
    return key;
}

/* Finds the device that holds cert and opens its key. */
static int find_key(X509 *cert, const char *pwd, EVP_PKEY **key)
{
    int count, ret = WPKI_ERR_NO_KEYPAIR;
    char **paths = list_devices(&count);
    for (int i = 0; i < count && ret == WPKI_ERR_NO_KEYPAIR; i++) {
        device_t *dev = open_device(paths[i]);
        if (dev && !X509_cmp(dev->cert, cert)) {
            *key = device_key(dev, pwd);
            ret = *key ? WPKI_OK : WPKI_ERR_PWD;
        }
        WeltanoPKICryptoFreeDevice(dev);
    }
    free_list(paths, count);
    return ret;
}

/* ---- signed and enveloped data ---- */

signed_t *WeltanoPKIMsgNewSignedData(int isSign)
{
    signed_t *sd = calloc(1, sizeof *sd);
    sd->isSign = isSign;
    return sd;
}

void WeltanoPKIMsgFreeSignedData(signed_t *sd)
{
    if (!sd)
        return;
    X509_free(sd->cert);
    EVP_PKEY_free(sd->key);
    free(sd);
}

int WeltanoPKIMsgSignedDataSetSignCert(signed_t *sd, X509 *cert, const char *pwd)
{
    EVP_PKEY *key = NULL;
    if (!sd || !cert)
        return fail(WPKI_ERR_PARAM);
    int ret = find_key(cert, pwd, &key);
    if (ret != WPKI_OK)
        return fail(ret);
    X509_free(sd->cert);
    EVP_PKEY_free(sd->key);
    X509_up_ref(cert);
    sd->cert = cert;
    sd->key = key;
    return WPKI_OK;
}

int WeltanoPKIMsgSignedDataSetSignCertWithoutPwd(signed_t *sd, X509 *cert, const char *pwd)
{
    return WeltanoPKIMsgSignedDataSetSignCert(sd, cert, pwd);
}

enveloped_t *WeltanoPKIMsgNewEnvelopedData(int isEncrypt)
{
    enveloped_t *env = calloc(1, sizeof *env);
    env->isEncrypt = isEncrypt;
    env->certs = sk_X509_new_null();
    return env;
}

void WeltanoPKIMsgFreeEnvelopedData(enveloped_t *env)
{
    if (!env)
        return;
    sk_X509_pop_free(env->certs, X509_free);
    X509_free(env->cert);
    EVP_PKEY_free(env->key);
    free(env);
}

int WeltanoPKIMsgEnvelopedDataAddCert(enveloped_t *env, X509 *cert)
{
    if (!env || !cert)
        return fail(WPKI_ERR_PARAM);
    X509_up_ref(cert);
    sk_X509_push(env->certs, cert);
    return WPKI_OK;
}

/* ---- S/MIME ---- */

static int smime_kind(const mime_t *m)
{
    const char *ct = mime_header(m, "Content-Type");
    if (!ct)
        return NOT_SMIME;
    if (!strcasecmp(ct, "multipart/signed"))
        return m->nsubs == 2 ? SIGNED_DETACHED : NOT_SMIME;
    if (strcasecmp(ct, "application/pkcs7-mime") && strcasecmp(ct, "application/x-pkcs7-mime"))
        return NOT_SMIME;
    char *type = mime_param(m, "Content-Type", "smime-type");
    int kind = NOT_SMIME;
    if (type && !strcasecmp(type, "signed-data"))
        kind = SIGNED_OPAQUE;
    else if (type && !strcasecmp(type, "enveloped-data"))
        kind = ENVELOPED;
    free(type);
    return kind;
}

static CMS_ContentInfo *body_cms(const mime_t *m)
{
    const unsigned char *p = m->body;
    return p ? d2i_CMS_ContentInfo(NULL, &p, m->bodylen) : NULL;
}

/* Copies a memory BIO's bytes into a block that WeltanoPKICryptoFreeMemory frees. */
static void bio_copy(BIO *bio, unsigned char **buf, int *len)
{
    char *data;
    long n = BIO_get_mem_data(bio, &data);
    *buf = malloc(n > 0 ? n : 1);
    memcpy(*buf, data, n);
    *len = (int)n;
}

/* A basic entity carrying DER in base64, as an S/MIME part. */
static mime_t *cms_part(const char *type, const char *smimeType, const char *file,
    CMS_ContentInfo *cms)
{
    unsigned char *der = NULL;
    int len = i2d_CMS_ContentInfo(cms, &der);
    char st[64], name[64], fn[64];
    char *ctp[] = {st, name};
    char *cdp[] = {fn};
    if (len <= 0)
        return NULL;
    snprintf(st, sizeof st, "smime-type=%s", smimeType ? smimeType : "");
    snprintf(name, sizeof name, "name=\"%s\"", file);
    snprintf(fn, sizeof fn, "filename=\"%s\"", file);
    mime_t *m = mime_new(MIME_BASIC);
    mime_add_header(m, INT_MAX, "Content-Type", type, smimeType ? ctp : ctp + 1, smimeType ? 2 : 1);
    mime_add_header(m, INT_MAX, "Content-Transfer-Encoding", "base64", NULL, 0);
    mime_add_header(m, INT_MAX, "Content-Disposition", "attachment", cdp, 1);
    mime_set_body(m, der, len);
    OPENSSL_free(der);
    return m;
}

int WeltanoPKIMsgMimeSign(mime_t *m, signed_t *sd, int detached, mime_t **hOutData)
{
    buf_t tbs = {0};
    if (!m || !sd || !sd->key)
        return fail(WPKI_ERR_PARAM);
    mime_encode(m, &tbs);
    BIO *in = BIO_new_mem_buf(tbs.p, (int)tbs.n);
    CMS_ContentInfo *cms = CMS_sign(sd->cert, sd->key, NULL, in,
        CMS_BINARY | (detached ? CMS_DETACHED : 0));
    BIO_free(in);
    free(tbs.p);
    if (!cms)
        return fail(WPKI_ERR_CRYPTO);
    mime_t *out;
    if (detached) {
        char *params[] = {"protocol=\"application/pkcs7-signature\"", "micalg=sha-256"};
        mime_t *sig = cms_part("application/pkcs7-signature", NULL, "smime.p7s", cms);
        out = mime_new(MIME_MULTIPART);
        mime_add_header(out, INT_MAX, "Content-Type", "multipart/signed", params, 2);
        mime_add_sub(out, m);
        mime_add_sub(out, sig);
        mime_free(sig);
    }
    else
        out = cms_part("application/pkcs7-mime", "signed-data", "smime.p7m", cms);
    CMS_ContentInfo_free(cms);
    *hOutData = out;
    return WPKI_OK;
}

int WeltanoPKIMsgMimeIsSign(mime_t *m, int *isDetached)
{
    int kind = m ? smime_kind(m) : NOT_SMIME;
    *isDetached = kind == SIGNED_DETACHED;
    return kind == SIGNED_DETACHED || kind == SIGNED_OPAQUE;
}

/* Checks the signature over the signed bytes; the signer must be want when one is given. */
static int smime_verify(mime_t *m, X509 *want, int *detached, unsigned char **tbs, int *tbsLen,
    X509 **signer)
{
    int kind = m ? smime_kind(m) : NOT_SMIME;
    if (kind != SIGNED_DETACHED && kind != SIGNED_OPAQUE)
        return fail(WPKI_ERR_FORMAT);
    CMS_ContentInfo *cms = body_cms(kind == SIGNED_DETACHED ? m->subs[1] : m);
    if (!cms)
        return fail(WPKI_ERR_FORMAT);
    buf_t content = {0};
    BIO *in = NULL, *out = BIO_new(BIO_s_mem());
    if (kind == SIGNED_DETACHED) {
        mime_encode(m->subs[0], &content);
        in = BIO_new_mem_buf(content.p, (int)content.n);
    }
    int ok = CMS_verify(cms, NULL, NULL, in, out, CMS_BINARY | CMS_NO_SIGNER_CERT_VERIFY);
    STACK_OF(X509) *signers = ok ? CMS_get0_signers(cms) : NULL;
    X509 *first = signers && sk_X509_num(signers) > 0 ? sk_X509_value(signers, 0) : NULL;
    int ret = first && (!want || !X509_cmp(first, want)) ? WPKI_OK : WPKI_ERR_CRYPTO;
    if (ret == WPKI_OK) {
        bio_copy(out, tbs, tbsLen);
        *detached = kind == SIGNED_DETACHED;
        X509_up_ref(first);
        *signer = first;
    }
    sk_X509_free(signers);
    BIO_free(in);
    BIO_free(out);
    free(content.p);
    CMS_ContentInfo_free(cms);
    return ret == WPKI_OK ? ret : fail(ret);
}

int WeltanoPKIMsgMimeVerify(mime_t *m, X509 *cert, int *isDetached, unsigned char **tbsBuf,
    int *tbsLength, signed_t **hSignedData)
{
    X509 *signer;
    if (smime_verify(m, cert, isDetached, tbsBuf, tbsLength, &signer) != WPKI_OK)
        return 0;
    *hSignedData = WeltanoPKIMsgNewSignedData(0);
    (*hSignedData)->cert = signer;
    return WPKI_OK;
}

int WeltanoPKIMsgMimeVerifyBySignedDataHandle(mime_t *m, signed_t *sd, int *isDetached,
    unsigned char **tbsBuf, int *tbsLength)
{
    X509 *signer;
    if (!sd || !sd->cert)
        return fail(WPKI_ERR_PARAM);
    int ret = smime_verify(m, sd->cert, isDetached, tbsBuf, tbsLength, &signer);
    if (ret == WPKI_OK)
        X509_free(signer);
    return ret;
}

int WeltanoPKIMsgMimeEncrypt(mime_t *m, enveloped_t *env, mime_t **hOutData)
{
    buf_t clear = {0};
    if (!m || !env || sk_X509_num(env->certs) == 0)
        return fail(WPKI_ERR_PARAM);
    mime_encode(m, &clear);
    BIO *in = BIO_new_mem_buf(clear.p, (int)clear.n);
    CMS_ContentInfo *cms = CMS_encrypt(env->certs, in, EVP_aes_256_cbc(), CMS_BINARY);
    BIO_free(in);
    free(clear.p);
    if (!cms)
        return fail(WPKI_ERR_CRYPTO);
    *hOutData = cms_part("application/pkcs7-mime", "enveloped-data", "smime.p7m", cms);
    CMS_ContentInfo_free(cms);
    return WPKI_OK;
}

int WeltanoPKIMsgMimeIsEncrypt(mime_t *m)
{
    return m && smime_kind(m) == ENVELOPED;
}

static int cms_decrypt(mime_t *m, EVP_PKEY *key, X509 *cert, unsigned char **buf, int *bufLen)
{
    CMS_ContentInfo *cms = body_cms(m);
    BIO *out = BIO_new(BIO_s_mem());
    int ok = cms && CMS_decrypt(cms, key, cert, NULL, out, CMS_BINARY);
    if (ok)
        bio_copy(out, buf, bufLen);
    BIO_free(out);
    CMS_ContentInfo_free(cms);
    ERR_clear_error();
    return ok;
}

/* Tries the keys of the given device, or of every device, limited to cert's key when given;
   keys that need a PIN are skipped. */
int WeltanoPKIMsgMimeDecrypt(mime_t *m, device_t *hDevice, X509 *cert, unsigned char **buf,
    int *bufLen, enveloped_t **hEnvelopedData)
{
    int count = 0, ok = 0;
    char **paths = NULL;
    if (!m || smime_kind(m) != ENVELOPED) {
        fail(WPKI_ERR_FORMAT);
        return 0;
    }
    if (!hDevice)
        paths = list_devices(&count);
    for (int i = 0; i < (hDevice ? 1 : count) && !ok; i++) {
        device_t *dev = hDevice ? hDevice : open_device(paths[i]);
        if (dev && (!cert || !X509_cmp(dev->cert, cert)) && !key_needs_pin(dev->path)) {
            EVP_PKEY *key = device_key(dev, NULL);
            ok = key && cms_decrypt(m, key, dev->cert, buf, bufLen);
            if (ok) {
                *hEnvelopedData = WeltanoPKIMsgNewEnvelopedData(0);
                X509_up_ref(dev->cert);
                (*hEnvelopedData)->cert = dev->cert;
                (*hEnvelopedData)->key = key;
            }
            else
                EVP_PKEY_free(key);
        }
        if (dev != hDevice)
            WeltanoPKICryptoFreeDevice(dev);
    }
    free_list(paths, count);
    if (!ok)
        fail(WPKI_ERR_NO_KEYPAIR);
    return ok;
}

int WeltanoPKIMsgMimeDecryptByEnvelopedDataHandle(mime_t *m, enveloped_t *env, unsigned char **buf,
    int *bufLen)
{
    if (!m || !env || !env->key || smime_kind(m) != ENVELOPED)
        return fail(WPKI_ERR_PARAM);
    return cms_decrypt(m, env->key, env->cert, buf, bufLen) ? WPKI_OK : fail(WPKI_ERR_CRYPTO);
}
