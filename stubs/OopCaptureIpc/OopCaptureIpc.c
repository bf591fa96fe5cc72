/*
 * Stand-in for the main application's native IPC library, OopCaptureIpc.dll (built here as a
 * shared object under that name, beside FirefoxCapture.exe). Each of the six entry points is
 * forwarded through Mono's embedding API to the managed stand-in OopCaptureIpc.MainApplication in
 * OopCaptureIpcHost.dll, in the same folder. The mono_* symbols come from the running mono.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct MonoObject MonoObject;
void *mono_domain_get(void);
void *mono_domain_assembly_open(void *domain, const char *name);
void *mono_assembly_get_image(void *assembly);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
MonoObject *mono_runtime_invoke(void *method, void *obj, void **params, MonoObject **exc);
void *mono_string_new_utf16(void *domain, const uint16_t *text, int32_t len);
void *mono_object_unbox(MonoObject *obj);

static void *HostClass(void)
{
    static void *klass;
    if (!klass) {
        Dl_info self;
        char path[4096];
        dladdr((void *)HostClass, &self);
        snprintf(path, sizeof path, "%s", self.dli_fname);
        strcpy(strrchr(path, '/') ? strrchr(path, '/') + 1 : path, "OopCaptureIpcHost.dll");
        klass = mono_class_from_name(mono_assembly_get_image(mono_domain_assembly_open(mono_domain_get(), path)), "OopCaptureIpc", "MainApplication");
    }
    return klass;
}

static int Invoke(const char *name, int count, void **params)
{
    MonoObject *exc = NULL;
    MonoObject *result = mono_runtime_invoke(mono_class_get_method_from_name(HostClass(), name, count), NULL, params, &exc);
    return (exc || !result) ? -1 : *(int32_t *)mono_object_unbox(result);
}

static void *String(const uint16_t *text)
{
    int32_t length = 0;
    if (!text)
        return NULL;
    while (text[length])
        length++;
    return mono_string_new_utf16(mono_domain_get(), text, length);
}

int StartOopCaptureServer(int oopCaptureType, void *messageAvailableEventHandle, void *iUnknownCaptureModule, const uint16_t *dllPath)
{
    void *params[] = { &oopCaptureType, &messageAvailableEventHandle, &iUnknownCaptureModule, String(dllPath) };
    return Invoke("StartOopCaptureServer", 4, params);
}

int ProcessOopCaptureServerMessage(void)
{
    return Invoke("ProcessOopCaptureServerMessage", 0, NULL);
}

int StopOopCaptureServer(void)
{
    return Invoke("StopOopCaptureServer", 0, NULL);
}

void LoadTestPostDataCallback(const uint16_t *postData, const uint16_t *actionId)
{
    void *params[] = { String(postData), String(actionId) };
    Invoke("LoadTestPostDataCallback", 2, params);
}

void LoadTestActivityCallback(const uint16_t *activityXML)
{
    void *params[] = { String(activityXML) };
    Invoke("LoadTestActivityCallback", 1, params);
}

void LoadTestErrorCallback(int errorCode)
{
    void *params[] = { &errorCode };
    Invoke("LoadTestErrorCallback", 1, params);
}
