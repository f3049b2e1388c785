/* Stand-in for the NVIDIA driver's nvapi64.dll, a device: nvapi_QueryInterface resolves only
   the ID that NvAPI.Initialize asks for, to a function that returns OK (0). Mono finds it as
   libnvapi64.so beside Rennetor.exe. */
#include <stddef.h>

static int NvAPI_Initialize(void)
{
    return 0;
}

void *nvapi_QueryInterface(unsigned int id)
{
    return id == 0x0150E828 ? (void *)NvAPI_Initialize : NULL;
}
