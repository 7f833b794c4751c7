/*
 * Stand-in for Windows DPAPI under Mono on Linux: CryptProtectData and CryptUnprotectData of
 * crypt32.dll, and LocalFree of kernel32.dll (App.config maps it here). Built as libcrypt32.so
 * beside Syncer.exe. It is not DPAPI's cipher: Protect binds the bytes to the current user with a
 * header holding the uid and a checksum, and mixes the bytes with a per-user secret kept in
 * $HOME/.syncer-dpapi-key. Unprotect refuses bytes that are not its own or are another user's.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* DATA_BLOB as LoginSession's Blob lays it out: size first, then the data pointer. */
typedef struct { int size; unsigned char *data; } Blob;

enum { KEY = 32, HEAD = 16 };
static const char magic[8] = "SYDPAPI1";

static int secret(unsigned char key[KEY])
{
    const char *home = getenv("HOME");
    char path[4096];
    if (!home || strlen(home) > sizeof path - 32) return 0;
    strcpy(path, home);
    strcat(path, "/.syncer-dpapi-key");
    int fd = open(path, O_RDONLY);
    if (fd >= 0) { int n = read(fd, key, KEY); close(fd); return n == KEY; }
    /* First use: KEY random bytes, readable by this user alone. */
    int rnd = open("/dev/urandom", O_RDONLY);
    if (rnd < 0) return 0;
    int n = read(rnd, key, KEY);
    close(rnd);
    fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (n != KEY || fd < 0) return 0;
    n = write(fd, key, KEY);
    close(fd);
    return n == KEY;
}

static uint32_t checksum(const unsigned char key[KEY], const unsigned char *data, int size)
{
    uint32_t h = 2166136261u;
    for (int i = 0; i < KEY; i++) h = (h ^ key[i]) * 16777619u;
    for (int i = 0; i < size; i++) h = (h ^ data[i]) * 16777619u;
    return h;
}

static void mix(const unsigned char key[KEY], const unsigned char *in, unsigned char *out, int size)
{
    for (int i = 0; i < size; i++) out[i] = in[i] ^ key[i % KEY] ^ (unsigned char)(i * 131);
}

int CryptProtectData(Blob *in, const void *description, void *entropy, void *reserved, void *prompt, int flags, Blob *out)
{
    unsigned char key[KEY];
    uint32_t uid = (uint32_t)getuid(), sum;
    if (!secret(key)) { errno = EACCES; return 0; }
    out->data = malloc(HEAD + in->size);
    if (!out->data) { errno = ENOMEM; return 0; }
    sum = checksum(key, in->data, in->size);
    memcpy(out->data, magic, 8);
    memcpy(out->data + 8, &uid, 4);
    memcpy(out->data + 12, &sum, 4);
    mix(key, in->data, out->data + HEAD, in->size);
    out->size = HEAD + in->size;
    return 1;
}

int CryptUnprotectData(Blob *in, void *description, void *entropy, void *reserved, void *prompt, int flags, Blob *out)
{
    unsigned char key[KEY];
    uint32_t uid, sum;
    if (in->size < HEAD || memcmp(in->data, magic, 8) != 0) { errno = EINVAL; return 0; }
    memcpy(&uid, in->data + 8, 4);
    memcpy(&sum, in->data + 12, 4);
    if (uid != (uint32_t)getuid() || !secret(key)) { errno = EACCES; return 0; }
    out->size = in->size - HEAD;
    out->data = malloc(out->size ? out->size : 1);
    if (!out->data) { errno = ENOMEM; return 0; }
    mix(key, in->data + HEAD, out->data, out->size);
    if (checksum(key, out->data, out->size) != sum) { free(out->data); out->data = NULL; errno = EINVAL; return 0; }
    return 1;
}

void *LocalFree(void *data) { free(data); return NULL; }
