/* Stand-in for Windows' kernel32: the three calls that RennetorMain imports, done with
   dlopen, dlsym and dlclose. Mono finds it as libkernel32.so beside Rennetor.exe. */
#include <dlfcn.h>

void *LoadLibrary(const char *dllName)
{
    return dlopen(dllName, RTLD_NOW);
}

void *GetProcAddress(void *hModule, const char *functionName)
{
    return dlsym(hModule, functionName);
}

int FreeLibrary(void *hModule)
{
    return dlclose(hModule) == 0;
}
