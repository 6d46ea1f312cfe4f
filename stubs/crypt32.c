/*
 * Stand-in for Windows crypt32.dll (CryptProtectData, CryptUnprotectData) and kernel32.dll
 * (LocalFree), so that Vault runs off Windows. The test build compiles it as libcrypt32.dll.so and
 * libkernel32.dll.so. Protect writes a marker, a checksum of the plain bytes and the bytes masked
 * by a keystream; Unprotect reverses that and returns 0 on bytes it did not make.
 * It is not DPAPI and guards nothing: it only keeps the token unreadable on disk in tests.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t size; unsigned char *data; } Blob;

static const unsigned char marker[4] = { 'S', 'V', 'P', '1' };

static uint32_t checksum(const unsigned char *p, uint32_t n)
{
    uint32_t h = 2166136261u;
    for (uint32_t i = 0; i < n; i++) h = (h ^ p[i]) * 16777619u;
    return h;
}

static void mask(unsigned char *p, uint32_t n)
{
    uint32_t x = 0x9E3779B9u;
    for (uint32_t i = 0; i < n; i++) { x ^= x << 13; x ^= x >> 17; x ^= x << 5; p[i] ^= (unsigned char)x; }
}

int CryptProtectData(Blob *in, const void *description, void *entropy, void *reserved, void *prompt, int flags, Blob *out)
{
    uint32_t sum = checksum(in->data, in->size);
    out->size = in->size + 8;
    out->data = malloc(out->size);
    if (!out->data) return 0;
    memcpy(out->data, marker, 4);
    memcpy(out->data + 4, &sum, 4);
    memcpy(out->data + 8, in->data, in->size);
    mask(out->data + 8, in->size);
    return 1;
}

int CryptUnprotectData(Blob *in, void *description, void *entropy, void *reserved, void *prompt, int flags, Blob *out)
{
    uint32_t sum;
    if (in->size < 8 || memcmp(in->data, marker, 4) != 0) return 0;
    memcpy(&sum, in->data + 4, 4);
    out->size = in->size - 8;
    out->data = malloc(out->size ? out->size : 1);
    if (!out->data) return 0;
    memcpy(out->data, in->data + 8, out->size);
    mask(out->data, out->size);
    if (checksum(out->data, out->size) == sum) return 1;
    free(out->data);
    return 0;
}

void *LocalFree(void *value)
{
    free(value);
    return NULL;
}
