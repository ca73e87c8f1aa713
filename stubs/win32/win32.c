/* Stand-in for the few Windows functions that run on this machine: EncodePointer and DecodePointer
   of KERNEL32.dll, _aligned_malloc and _aligned_free of MSVCR100.dll. The plugin's build compiles
   this file into both libraries, named as on Windows, beside the plugin assembly. */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* A pointer is stored XORed with a secret of this process. */
static uintptr_t cookie(void)
{
    static uintptr_t secret;
    if (secret == 0)
        secret = ((uintptr_t)getpid() * (uintptr_t)0x9E3779B97F4A7C15u) | 1;
    return secret;
}

void *EncodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ cookie());
}

void *DecodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ cookie());
}

void *_aligned_malloc(size_t size, size_t alignment)
{
    void *ptr = NULL;
    return posix_memalign(&ptr, alignment, size) == 0 ? ptr : NULL;
}

void _aligned_free(void *ptr)
{
    free(ptr);
}
