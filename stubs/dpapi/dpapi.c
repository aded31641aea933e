/* Stand-in for Windows' DPAPI (CryptProtectData and CryptUnprotectData in crypt32.dll, LocalFree in
   kernel32.dll), which SeltetixDpapi calls through DllImport: not the real thing and no real protection.
   Protect puts a fixed header before the bytes and mixes the whole with a key taken from the user id, so the
   cache is not readable as text; Unprotect returns 0 for data it did not make (no header once unmixed).
   Built by dpapi.targets into crypt32.dll.so and kernel32.dll.so, where .NET on Linux looks for those names. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct
{
    uint32_t cbData;
    unsigned char *pbData;
} DATA_BLOB;

static const unsigned char header[4] = { 'S', 'D', 'P', '1' };

static void mix(unsigned char *bytes, uint32_t length)
{
    uint32_t key = 2166136261u ^ (uint32_t)getuid();
    for (uint32_t i = 0; i < length; i++)
    {
        key = key * 1664525u + 1013904223u;
        bytes[i] ^= (unsigned char)(key >> 24);
    }
}

int CryptProtectData(DATA_BLOB *in, const void *description, void *entropy, void *reserved, void *prompt,
                     int flags, DATA_BLOB *out)
{
    uint32_t length = sizeof header + in->cbData;
    unsigned char *bytes = malloc(length);
    if (bytes == NULL)
    {
        return 0;
    }

    memcpy(bytes, header, sizeof header);
    memcpy(bytes + sizeof header, in->pbData, in->cbData);
    mix(bytes, length);
    out->cbData = length;
    out->pbData = bytes;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *description, void *entropy, void *reserved, void *prompt,
                       int flags, DATA_BLOB *out)
{
    if (in->cbData < sizeof header)
    {
        return 0;
    }

    unsigned char *bytes = malloc(in->cbData);
    if (bytes == NULL)
    {
        return 0;
    }

    memcpy(bytes, in->pbData, in->cbData);
    mix(bytes, in->cbData);
    if (memcmp(bytes, header, sizeof header) != 0)
    {
        free(bytes);
        return 0;
    }

    out->cbData = in->cbData - sizeof header;
    memmove(bytes, bytes + sizeof header, out->cbData);
    out->pbData = bytes;
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
