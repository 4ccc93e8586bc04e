/* Stand-in for Windows DPAPI, built as crypt32.dll.so and kernel32.dll.so (see build.sh) so that
   RepairTransaction.Protection runs off Windows. It does not encrypt: CryptProtectData returns a new
   buffer holding the entropy with the data, and CryptUnprotectData gives the data back only when the
   entropy matches. LocalFree frees what they allocated. */
#include <stdlib.h>
#include <string.h>

typedef struct { int Length; unsigned char *Data; } Blob;

int CryptProtectData(Blob *data, const void *description, Blob *entropy, void *reserved, void *prompt, int flags, Blob *output)
{
    int length = 4 + entropy->Length + data->Length;
    unsigned char *buffer = malloc(length);
    if (!buffer) return 0;
    memcpy(buffer, &entropy->Length, 4);
    memcpy(buffer + 4, entropy->Data, entropy->Length);
    memcpy(buffer + 4 + entropy->Length, data->Data, data->Length);
    output->Length = length;
    output->Data = buffer;
    return 1;
}

int CryptUnprotectData(Blob *data, void *description, Blob *entropy, void *reserved, void *prompt, int flags, Blob *output)
{
    int stored;
    if (data->Length < 4) return 0;
    memcpy(&stored, data->Data, 4);
    if (stored != entropy->Length || stored > data->Length - 4 || memcmp(data->Data + 4, entropy->Data, stored) != 0) return 0;
    output->Length = data->Length - 4 - stored;
    output->Data = malloc(output->Length ? output->Length : 1);
    if (!output->Data) return 0;
    memcpy(output->Data, data->Data + 4 + stored, output->Length);
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
