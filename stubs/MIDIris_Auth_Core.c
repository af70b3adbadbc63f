/*
 * Stand-in for the vendor's native iris SDK (MIDIris_Auth_Core.dll) and for one MIS100V2 iris camera.
 * It is not the vendor's code: it was written from the calls in src/MIDIris_Auth/Dll.cs, so that the library
 * can be built, run and tested where neither the SDK nor the camera can be had.
 * The camera is the binary PGM file (P5, 8-bit grey, any size) that the environment variable MIDIRIS_CAMERA
 * names: the device is plugged in while that file exists, and each frame is that file read anew and scaled
 * to 640x480. The pupil is found as the dark round region of a frame; matching compares the iris rings of two
 * images, unrolled around their pupils.
 */
#include <math.h>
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
#define BMP_HEADER 1078
#define BMP_SIZE (WIDTH * HEIGHT + BMP_HEADER)
#define MIN_QUALITY 40
#define RADII 8
#define ANGLES 64
#define MAX_SHIFT 4
#define FAIL(code) fail(__func__, code)

enum { FORMAT_BMP = 0, FORMAT_RAW = 1 };

enum {
    E_NOT_CONNECTED = -1001,
    E_NOT_SUPPORTED = -1002,
    E_NOT_INITIALIZED = -1003,
    E_LOG_FOLDER = -1004,
    E_CAPTURE_RUNNING = -1005,
    E_NO_CAPTURE = -1006,
    E_TIMEOUT = -1007,
    E_CAPTURE_STOPPED = -1008,
    E_NO_IMAGE = -1009,
    E_UNSUPPORTED_FORMAT = -1010,
    E_NO_PUPIL = -1011
};

static const struct { int code; const char *text; } errors[] = {
    { 0, "Success" },
    { E_NOT_CONNECTED, "Device not connected" },
    { E_NOT_SUPPORTED, "Device not supported" },
    { E_NOT_INITIALIZED, "Device not initialized" },
    { E_LOG_FOLDER, "Log folder not found" },
    { E_CAPTURE_RUNNING, "Capture already running" },
    { E_NO_CAPTURE, "No capture running" },
    { E_TIMEOUT, "Capture timed out" },
    { E_CAPTURE_STOPPED, "Capture stopped" },
    { E_NO_IMAGE, "No image captured" },
    { E_UNSUPPORTED_FORMAT, "Unsupported image format" },
    { E_NO_PUPIL, "No pupil found in image" },
};

typedef struct { char Model[12]; } DEVICE_LIST;
typedef struct {
    char SerialNo[13];
    char Firmware[13];
    char Make[7];
    char Model[12];
    int Width, Height, DPI;
} DEVICE_INFO;
typedef struct { int Quality, X, Y, R; } IMAGE_QUALITY;
typedef struct { unsigned char *BitmapImage; int BitmapImageLen; } IMAGE_DATA;
typedef void (*CAPTURE_CALLBACK)(int ErrorCode, IMAGE_QUALITY *QltyInfo, IMAGE_DATA *ImageData);
typedef void (*DETECTION_CALLBACK)(const char *DeviceName, int Event);

struct capture_args { int quality, timeout; CAPTURE_CALLBACK preview, complete; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int device_open, capture_running, stop_requested, have_image, watching, reported;
static unsigned char last_image[BMP_SIZE];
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

/* Reads what the camera sees, scaled (nearest neighbour) to WIDTH x HEIGHT. Returns 0 when it can't. */
static int read_frame(unsigned char *gray)
{
    const char *path = getenv("MIDIRIS_CAMERA");
    FILE *f = path ? fopen(path, "rb") : NULL;
    unsigned char *pixels = NULL;
    int w, h, max, ok;
    if (!f) return 0;
    ok = fscanf(f, "P5 %d %d %d", &w, &h, &max) == 3 && fgetc(f) != EOF && w > 0 && h > 0 && max < 256;
    if (ok) pixels = malloc((size_t)w * h);
    ok = pixels && fread(pixels, 1, (size_t)w * h, f) == (size_t)w * h;
    fclose(f);
    for (int y = 0; ok && y < HEIGHT; y++)
        for (int x = 0; x < WIDTH; x++)
            gray[y * WIDTH + x] = pixels[(y * h / HEIGHT) * w + x * w / WIDTH];
    free(pixels);
    return ok;
}

static void put32(unsigned char *p, unsigned int v)
{
    for (int i = 0; i < 4; i++) p[i] = (unsigned char)(v >> (8 * i));
}

/* 8-bit grey BMP: file and info headers, a 256-grey palette, then the rows bottom-up. */
static void to_bmp(const unsigned char *gray, unsigned char *bmp)
{
    memset(bmp, 0, BMP_HEADER);
    bmp[0] = 'B';
    bmp[1] = 'M';
    put32(bmp + 2, BMP_SIZE);
    put32(bmp + 10, BMP_HEADER);
    put32(bmp + 14, 40);
    put32(bmp + 18, WIDTH);
    put32(bmp + 22, HEIGHT);
    bmp[26] = 1;
    bmp[28] = 8;
    put32(bmp + 34, WIDTH * HEIGHT);
    put32(bmp + 46, 256);
    for (int i = 0; i < 256; i++) bmp[54 + 4 * i] = bmp[55 + 4 * i] = bmp[56 + 4 * i] = (unsigned char)i;
    for (int y = 0; y < HEIGHT; y++) memcpy(bmp + BMP_HEADER + (HEIGHT - 1 - y) * WIDTH, gray + y * WIDTH, WIDTH);
}

/*
 * Finds the pupil, the dark round region: its centre and radius, and a quality from the contrast between it
 * and the iris ring around it (1.2 to 2 radii). Returns 0, with Quality 0, where there is no pupil or the
 * ring does not fit in the frame.
 */
static int find_pupil(const unsigned char *gray, IMAGE_QUALITY *q)
{
    long sum = 0, n = 0, sx = 0, sy = 0, inside = 0, pupil = 0, np = 0, iris = 0, ni = 0;
    int min = 255, threshold;
    memset(q, 0, sizeof *q);
    for (int i = 0; i < WIDTH * HEIGHT; i++) {
        sum += gray[i];
        if (gray[i] < min) min = gray[i];
    }
    threshold = min + (int)(sum / (WIDTH * HEIGHT) - min) / 4;
    for (int y = 0; y < HEIGHT; y++)
        for (int x = 0; x < WIDTH; x++)
            if (gray[y * WIDTH + x] < threshold) n++, sx += x, sy += y;
    if (n == 0) return 0;
    int X = (int)(sx / n), Y = (int)(sy / n), R = (int)sqrt(n / M_PI);
    if (R < 4 || X < 2 * R || Y < 2 * R || X + 2 * R >= WIDTH || Y + 2 * R >= HEIGHT) return 0;
    for (int y = Y - 2 * R; y <= Y + 2 * R; y++)
        for (int x = X - 2 * R; x <= X + 2 * R; x++) {
            long d2 = (long)(x - X) * (x - X) + (long)(y - Y) * (y - Y), r2 = (long)R * R;
            int v = gray[y * WIDTH + x];
            if (v < threshold && d2 <= (long)(R + 2) * (R + 2)) inside++;
            if (d2 * 100 <= r2 * 64) pupil += v, np++;
            else if (d2 * 100 >= r2 * 144 && d2 <= 4 * r2) iris += v, ni++;
        }
    if (inside * 10 < n * 9) return 0;
    int contrast = (int)((iris / ni - pupil / np) * 100 / 128);
    q->Quality = contrast < 0 ? 0 : contrast > 100 ? 100 : contrast;
    q->X = X;
    q->Y = Y;
    q->R = R;
    return 1;
}

static long elapsed_ms(const struct timespec *start)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (now.tv_sec - start->tv_sec) * 1000 + (now.tv_nsec - start->tv_nsec) / 1000000;
}

/* Marks a capture as running, where a device is open and no capture runs yet. */
static int begin_capture(const char *function)
{
    int ret = 0;
    pthread_mutex_lock(&lock);
    if (!device_open) ret = E_NOT_INITIALIZED;
    else if (capture_running) ret = E_CAPTURE_RUNNING;
    else capture_running = 1, stop_requested = 0;
    pthread_mutex_unlock(&lock);
    return ret ? fail(function, ret) : 0;
}

/* Takes a frame about every 100 ms into bmp until one reaches quality; that one becomes the last image. */
static int capture(const char *function, int quality, int timeout, CAPTURE_CALLBACK preview, IMAGE_QUALITY *q,
                   unsigned char *bmp)
{
    unsigned char *gray = malloc(WIDTH * HEIGHT);
    struct timespec start;
    int ret;
    memset(q, 0, sizeof *q);
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        if (stop_requested) { ret = E_CAPTURE_STOPPED; break; }
        if (!read_frame(gray)) { ret = E_NOT_CONNECTED; break; }
        find_pupil(gray, q);
        to_bmp(gray, bmp);
        if (preview) {
            IMAGE_DATA frame = { bmp, BMP_SIZE };
            preview(0, q, &frame);
        }
        if (q->Quality >= quality) {
            pthread_mutex_lock(&lock);
            memcpy(last_image, bmp, BMP_SIZE);
            have_image = 1;
            pthread_mutex_unlock(&lock);
            ret = 0;
            break;
        }
        if (elapsed_ms(&start) >= timeout) { ret = E_TIMEOUT; break; }
        usleep(100000);
    }
    free(gray);
    pthread_mutex_lock(&lock);
    capture_running = 0;
    pthread_mutex_unlock(&lock);
    return ret ? fail(function, ret) : 0;
}

static void *capture_thread(void *p)
{
    struct capture_args *args = p;
    IMAGE_QUALITY q;
    unsigned char *bmp = malloc(BMP_SIZE);
    int ret = capture("MIDIRIS_Auth_StartCapture", args->quality, args->timeout, args->preview, &q, bmp);
    IMAGE_DATA image = { bmp, ret ? 0 : BMP_SIZE };
    if (args->complete) args->complete(ret, &q, &image);
    free(bmp);
    free(args);
    return NULL;
}

int MIDIRIS_Auth_StartCapture(int Quality, int TimeOut, CAPTURE_CALLBACK preview, CAPTURE_CALLBACK complete)
{
    pthread_t thread;
    struct capture_args *args;
    int ret = begin_capture(__func__);
    if (ret) return ret;
    args = malloc(sizeof *args);
    *args = (struct capture_args){ Quality, TimeOut, preview, complete };
    if (pthread_create(&thread, NULL, capture_thread, args) == 0) pthread_detach(thread);
    return 0;
}

int MIDIRIS_Auth_AutoCapture(int TimeOut, int *Quality, CAPTURE_CALLBACK preview, IMAGE_DATA *image)
{
    IMAGE_QUALITY q;
    int ret = begin_capture(__func__);
    *Quality = 0;
    if (ret) return ret;
    ret = capture(__func__, MIN_QUALITY, TimeOut, preview, &q, image->BitmapImage);
    *Quality = q.Quality;
    if (ret == 0) image->BitmapImageLen = BMP_SIZE;
    return ret;
}

int MIDIRIS_Auth_StopCapture(void)
{
    pthread_mutex_lock(&lock);
    int running = capture_running;
    if (running) stop_requested = 1;
    pthread_mutex_unlock(&lock);
    return running ? 0 : FAIL(E_NO_CAPTURE);
}

int MIDIRIS_Auth_GetImage(unsigned char *out, int *len, int format, int compression)
{
    int ret = 0;
    pthread_mutex_lock(&lock);
    if (!device_open) ret = E_NOT_INITIALIZED;
    else if (!have_image) ret = E_NO_IMAGE;
    else if (format == FORMAT_BMP) {
        memcpy(out, last_image, BMP_SIZE);
        *len = BMP_SIZE;
    } else if (format == FORMAT_RAW) {
        for (int y = 0; y < HEIGHT; y++)
            memcpy(out + y * WIDTH, last_image + BMP_HEADER + (HEIGHT - 1 - y) * WIDTH, WIDTH);
        *len = WIDTH * HEIGHT;
    } else ret = E_UNSUPPORTED_FORMAT;
    pthread_mutex_unlock(&lock);
    return ret ? FAIL(ret) : 0;
}

/* Unrolls the iris ring into RADII x ANGLES samples, each turned into a bit: above its circle's mean or not. */
static void iris_code(const unsigned char *gray, const IMAGE_QUALITY *q, unsigned char bits[RADII][ANGLES])
{
    for (int r = 0; r < RADII; r++) {
        double radius = q->R * (1.2 + 0.8 * (r + 0.5) / RADII);
        int samples[ANGLES];
        long total = 0;
        for (int a = 0; a < ANGLES; a++) {
            double t = 2 * M_PI * a / ANGLES;
            samples[a] = gray[(int)(q->Y + radius * sin(t)) * WIDTH + (int)(q->X + radius * cos(t))];
            total += samples[a];
        }
        for (int a = 0; a < ANGLES; a++) bits[r][a] = (long)samples[a] * ANGLES > total;
    }
}

/* Scores 0 to 100 from the share of bits that agree, at the best of a few rotations. */
int MIDIRIS_Auth_MatchIrisData(const unsigned char *gallery, const unsigned char *probe, int *score)
{
    IMAGE_QUALITY qg, qp;
    unsigned char bg[RADII][ANGLES], bp[RADII][ANGLES];
    int best = 0, total = RADII * ANGLES;
    if (!find_pupil(gallery, &qg) || !find_pupil(probe, &qp)) return FAIL(E_NO_PUPIL);
    iris_code(gallery, &qg, bg);
    iris_code(probe, &qp, bp);
    for (int shift = -MAX_SHIFT; shift <= MAX_SHIFT; shift++) {
        int agree = 0;
        for (int r = 0; r < RADII; r++)
            for (int a = 0; a < ANGLES; a++) agree += bg[r][a] == bp[r][(a + shift + ANGLES) % ANGLES];
        if (agree > best) best = agree;
    }
    *score = best * 2 > total ? (best * 2 - total) * 100 / total : 0;
    return 0;
}
