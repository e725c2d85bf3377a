/* Stand-in for api-ms-win-crt-runtime-l1-1-0.dll, Windows' C runtime, which Linux lacks.
   Only the three functions that xmlDocsA32 calls. Its csproj builds this with gcc into a
   shared library of exactly that file name beside xmlDocsA32.dll. */
#include <stdint.h>
#include <stdio.h>

static const uintptr_t cookie = (uintptr_t)0x5bd1e9952b992ddfULL;

void *_encode_pointer(void *ptr)
{
	return (void *)((uintptr_t)ptr ^ cookie);
}

void *_decode_pointer(void *ptr)
{
	return (void *)((uintptr_t)ptr ^ cookie);
}

void _cexit(void)
{
	fflush(NULL);
}
