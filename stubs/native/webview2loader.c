/* Stand-in for WebView2Loader.dll (the Microsoft Edge WebView2 Runtime's loader) on Linux, loaded by Mono as
   libWebView2Loader.so: reports a runtime version that says it is a stand-in, and refuses to create a browser
   environment, as a machine whose runtime cannot host a browser would. */
#include <stdint.h>
#include <stdlib.h>

/* Mono frees an out LPWStr with g_free, which is free(). */
int32_t GetAvailableCoreWebView2BrowserVersionString(const uint16_t *browserFolder, uint16_t **version)
{
    static const char text[] = "0.0.0.0 stand-in, cannot host a browser";
    if (!version)
        return (int32_t)0x80070057; /* E_INVALIDARG */
    if (!(*version = malloc(sizeof text * 2)))
        return (int32_t)0x8007000E; /* E_OUTOFMEMORY */
    for (size_t i = 0; i < sizeof text; i++)
        (*version)[i] = (uint16_t)text[i];
    return 0;
}

/* HRESULT_FROM_WIN32(ERROR_NOT_SUPPORTED); the completion handler is never called. */
int32_t CreateCoreWebView2EnvironmentWithOptions(const uint16_t *browserFolder, const uint16_t *userDataFolder, void *options, void *handler)
{
    return (int32_t)0x80070032;
}
