/*
 * Stand-in for the vendor's native iris SDK (MIDIris_Auth_Core.dll) and for one MIS100V2 iris camera.
 * It is not the vendor's code: it was written from the calls in src/MIDIris_Auth/Dll.cs, so that the library
 * can be built, run and tested where neither the SDK nor the camera can be had.
 * The camera is the binary PGM file (P5, 8-bit grey, any size) that the environment variable MIDIRIS_CAMERA
 * names: the device is plugged in while that file exists.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MODEL "MIS100V2"
#define WIDTH 640
#define HEIGHT 480
#define FAIL(code) fail(__func__, code)

enum {
    E_NOT_CONNECTED = -1001,
    E_NOT_SUPPORTED = -1002,
    E_NOT_INITIALIZED = -1003,
    E_LOG_FOLDER = -1004
};

static const struct { int code; const char *text; } errors[] = {
    { 0, "Success" },
    { E_NOT_CONNECTED, "Device not connected" },
    { E_NOT_SUPPORTED, "Device not supported" },
    { E_NOT_INITIALIZED, "Device not initialized" },
    { E_LOG_FOLDER, "Log folder not found" },
};

typedef struct { char Model[12]; } DEVICE_LIST;
typedef struct {
    char SerialNo[13];
    char Firmware[13];
    char Make[7];
    char Model[12];
    int Width, Height, DPI;
} DEVICE_INFO;
typedef void (*DETECTION_CALLBACK)(const char *DeviceName, int Event);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int device_open, watching, reported;
static char log_file[4096];
static DETECTION_CALLBACK detection;

const char *MIDIRIS_Auth_GetErrDescription(int code)
{
    for (size_t i = 0; i < sizeof errors / sizeof errors[0]; i++)
        if (errors[i].code == code) return errors[i].text;
    return "Unknown error code";
}

/* Returns code, after appending a line for it to the log file while logs are on. */
static int fail(const char *function, int code)
{
    pthread_mutex_lock(&lock);
    FILE *f = log_file[0] ? fopen(log_file, "a") : NULL;
    if (f) {
        char stamp[32];
        time_t now = time(NULL);
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
        fprintf(f, "%s\t%s\t%d\t%s\n", stamp, function, code, MIDIRIS_Auth_GetErrDescription(code));
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
    return code;
}

static int plugged(void)
{
    const char *path = getenv("MIDIRIS_CAMERA");
    return path && access(path, F_OK) == 0;
}

static int check_device(const char *function, const unsigned char *name, int len)
{
    if (len != (int)strlen(MODEL) || memcmp(name, MODEL, len) != 0) return fail(function, E_NOT_SUPPORTED);
    return plugged() ? 0 : fail(function, E_NOT_CONNECTED);
}

int MIDIRIS_Auth_GetVersion(char *ver)
{
    strcpy(ver, "1.0.0 (stand-in)");
    return 0;
}

static int device_list(DEVICE_LIST *list, int *count, int n)
{
    *count = n;
    if (list && n) strcpy(list[0].Model, MODEL);
    return 0;
}

int MIDIRIS_Auth_GetSupportedDeviceList(DEVICE_LIST *list, int *count) { return device_list(list, count, 1); }

int MIDIRIS_Auth_GetDeviceList(DEVICE_LIST *list, int *count) { return device_list(list, count, plugged()); }

int MIDIRIS_Auth_IsDeviceConnected(int fd, const unsigned char *name, int len)
{
    return check_device(__func__, name, len);
}

int MIDIRIS_Auth_InitDevice(int fd, const unsigned char *name, int len, DEVICE_INFO *info)
{
    int ret = check_device(__func__, name, len);
    if (ret) return ret;
    memset(info, 0, sizeof *info);
    strcpy(info->SerialNo, "STUB00000001");
    strcpy(info->Firmware, "1.0.0");
    strcpy(info->Make, "Stub");
    strcpy(info->Model, MODEL);
    info->Width = WIDTH;
    info->Height = HEIGHT;
    info->DPI = 500;
    pthread_mutex_lock(&lock);
    device_open = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

int MIDIRIS_Auth_UninitDevice(void)
{
    pthread_mutex_lock(&lock);
    int was_open = device_open;
    device_open = 0;
    pthread_mutex_unlock(&lock);
    return was_open ? 0 : FAIL(E_NOT_INITIALIZED);
}

int MIDIRIS_Auth_EnableLogs(int level, const char *folder)
{
    struct stat st;
    if (level != 0 && (!folder || stat(folder, &st) != 0 || !S_ISDIR(st.st_mode))) return FAIL(E_LOG_FOLDER);
    pthread_mutex_lock(&lock);
    if (level == 0) log_file[0] = 0;
    else snprintf(log_file, sizeof log_file, "%s/MIDIris_Auth_Core.log", folder);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Each report runs in a thread of its own that ends with it: at exit, Mono waits for a native thread that
 * has called into it and is still alive. */
static void *notify(void *connected)
{
    pthread_mutex_lock(&lock);
    DETECTION_CALLBACK callback = detection;
    pthread_mutex_unlock(&lock);
    if (callback) callback(MODEL, (int)(intptr_t)connected);
    return NULL;
}

/* Watches the camera file a few times a second and reports each change to the registered callback. */
static void *watch(void *unused)
{
    pthread_t thread;
    for (;;) {
        int now = plugged();
        pthread_mutex_lock(&lock);
        int changed = now != reported && detection;
        reported = now;
        pthread_mutex_unlock(&lock);
        if (changed && pthread_create(&thread, NULL, notify, (void *)(intptr_t)now) == 0) pthread_detach(thread);
        usleep(200000);
    }
    return NULL;
}

int MIDIRIS_Auth_RegisterDetectionCallback(DETECTION_CALLBACK callback)
{
    pthread_t thread;
    pthread_mutex_lock(&lock);
    int start = !watching;
    detection = callback;
    reported = 0;
    watching = 1;
    pthread_mutex_unlock(&lock);
    if (start && pthread_create(&thread, NULL, watch, NULL) == 0) pthread_detach(thread);
    return 0;
}
