/*
 * Plain stand-in for TopicReader.dll, the native driver of the clicker answer receiver (a USB
 * device that can't be had here). It presents one receiver, opens only that name, answers each
 * command as done (1) and keeps the callback that is registered. TPEDU_PlayEvent plays a receiver
 * event into that callback, as a student pressing a clicker would.
 * Builds as TopicReader.dll on Windows and as libTopicReader.so with gcc.
 */
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#define CALL __stdcall
#else
#define EXPORT __attribute__((visibility("default")))
#define CALL
#endif

#define DEVICE_NAME "Receiver-1"
#define DEVICE_HANDLE 1

typedef void (*answer_callback)(int device, int msg, int params1, const char *params2);

static answer_callback callback;

EXPORT int CALL TPEDU_Init(void) { return 1; }

EXPORT int CALL TPEDU_Release(void) { return 1; }

EXPORT int CALL TPEDU_EnumDevices(char *devices)
{
    strcpy(devices, DEVICE_NAME ";");
    return 1;
}

EXPORT int CALL TPEDU_OpenDevice(const char *deviceName)
{
    /* -1 is the library's "device open failed". */
    return strcmp(deviceName, DEVICE_NAME) == 0 ? DEVICE_HANDLE : -1;
}

EXPORT int CALL TPEDU_CloseDevice(int device) { return 1; }

EXPORT int CALL TPEDU_SetCallbackAddr(answer_callback cb)
{
    callback = cb;
    return 1;
}

EXPORT int CALL TPEDU_SetWorkMode(int device, int mode, const char *param, int timeout) { return 1; }

EXPORT int CALL TPEDU_Start(int device) { return 1; }

EXPORT int CALL TPEDU_Stop(int device) { return 1; }

EXPORT int CALL TPEDU_EnableWhitelist(int device, int enable, int timeout) { return 1; }

EXPORT int CALL TPEDU_AddtoWhitelist(int device, const char *id, int timeout) { return 1; }

EXPORT int CALL TPEDU_RemovefromWhitelist(int device, const char *id, int timeout) { return 1; }

EXPORT int CALL TPEDU_AutoTest(int device, int status, int interval, int timeout) { return 1; }

EXPORT void CALL TPEDU_PlayEvent(int msg, int count, const char *text)
{
    if (callback) callback(DEVICE_HANDLE, msg, count, text);
}
