/*
 * Stand-in for the microphone part of Windows' winmm.dll, loaded by Mono as libwinmm.so: the
 * waveIn functions that NAudio's WaveInEvent calls.
 *
 * The input devices are the WAV files listed, separated by ':', in WAVEIN_DEVICES; each is named
 * after its file name without folder and extension, and gives 16-bit PCM in the file's own rate
 * and channel count. With the variable unset there is one device, "Microphone", that records
 * silence in any 16-bit PCM format. A started device fills each queued buffer in real time, one
 * buffer length after another, with the file's samples and then silence.
 *
 * WaveInEvent waits on a .NET AutoResetEvent whose handle it passes as the callback; a native
 * thread sets it by calling corlib's NativeEventCalls.SetEvent_internal through Mono's
 * embedding API, which the mono executable exports.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#include "mmsystem.h"

#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WAVE_MAPPER 0xFFFFFFFFu
#define CALLBACK_TYPEMASK 0x70000u
#define CALLBACK_EVENT 0x50000u

#define WHDR_DONE 0x01u
#define WHDR_PREPARED 0x02u
#define WHDR_INQUEUE 0x10u

#define MAX_DEVICES 32
#define MAX_QUEUE 64
#define SILENCE_DEVICE "Microphone"

#pragma pack(push, 1)
typedef struct
{
    uint16_t wMid;
    uint16_t wPid;
    uint32_t vDriverVersion;
    char szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels;
    uint16_t wReserved1;
} WAVEINCAPSA;
#pragma pack(pop)

typedef struct wavehdr_tag
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr_tag *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct
{
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    int threadRunning;
    int started;
    void *event;
    unsigned char *data;
    size_t length;
    size_t position;
    uint32_t bytesPerSec;
    WAVEHDR *queue[MAX_QUEUE];
    int queued;
} WaveIn;

extern void *mono_get_root_domain(void);
extern void *mono_thread_attach(void *domain);
extern void mono_thread_detach(void *thread);
extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *nameSpace, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int paramCount);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

/* Splits WAVEIN_DEVICES into paths; NULL paths[0] with count 1 stands for the silence device. */
static int list_devices(char *buffer, size_t size, char **paths)
{
    const char *list = getenv("WAVEIN_DEVICES");
    if (list == NULL)
    {
        paths[0] = NULL;
        return 1;
    }
    snprintf(buffer, size, "%s", list);
    int count = 0;
    for (char *save = NULL, *path = strtok_r(buffer, ":", &save); path != NULL && count < MAX_DEVICES;
         path = strtok_r(NULL, ":", &save))
    {
        paths[count++] = path;
    }
    return count;
}

/* The device's path for an id (WAVE_MAPPER is the first device), or -1 for no such device. */
static int find_device(uintptr_t id, char *buffer, size_t size, char **path)
{
    char *paths[MAX_DEVICES];
    int count = list_devices(buffer, size, paths);
    uint32_t index = (uint32_t)id == WAVE_MAPPER ? 0 : (uint32_t)id;
    if (index >= (uint32_t)count)
        return -1;
    *path = paths[index];
    return 0;
}

static uint32_t read_u32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* Reads a 16-bit PCM WAV file: its format into format, its samples into a new buffer. */
static int load_wav(const char *path, WAVEFORMATEX *format, unsigned char **data, size_t *length)
{
    FILE *file = fopen(path, "rb");
    if (file == NULL)
        return MMSYSERR_ERROR;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    unsigned char *bytes = size > 12 ? malloc(size) : NULL;
    int ok = bytes != NULL && fread(bytes, 1, size, file) == (size_t)size
        && memcmp(bytes, "RIFF", 4) == 0 && memcmp(bytes + 8, "WAVE", 4) == 0;
    fclose(file);
    int haveFormat = 0;
    for (long at = 12; ok && at + 8 <= size;)
    {
        uint32_t chunk = read_u32(bytes + at + 4);
        if (memcmp(bytes + at, "fmt ", 4) == 0 && chunk >= 16 && at + 24 <= size)
        {
            memcpy(format, bytes + at + 8, 16);
            haveFormat = 1;
        }
        else if (memcmp(bytes + at, "data", 4) == 0 && haveFormat)
        {
            *length = chunk < (uint64_t)(size - at - 8) ? chunk : (size_t)(size - at - 8);
            *data = malloc(*length + 1);
            memcpy(*data, bytes + at + 8, *length);
            free(bytes);
            return format->wFormatTag == WAVE_FORMAT_PCM && format->wBitsPerSample == 16 ? MMSYSERR_NOERROR : WAVERR_BADFORMAT;
        }
        at += 8 + chunk + (chunk & 1);
    }
    free(bytes);
    return MMSYSERR_ERROR;
}

static void set_event(void *event)
{
    static void *method;
    if (method == NULL)
    {
        void *klass = mono_class_from_name(mono_get_corlib(), "System.Threading", "NativeEventCalls");
        method = mono_class_get_method_from_name(klass, "SetEvent_internal", 1);
    }
    void *args[] = { &event };
    mono_runtime_invoke(method, NULL, args, NULL);
}

/* Feeds the queued buffers in real time until the device is stopped. */
static void *record_thread(void *arg)
{
    WaveIn *wave = arg;
    void *thread = mono_thread_attach(mono_get_root_domain());
    struct timespec due;
    clock_gettime(CLOCK_MONOTONIC, &due);
    pthread_mutex_lock(&wave->lock);
    while (wave->started)
    {
        WAVEHDR *header = wave->queued > 0 ? wave->queue[0] : NULL;
        uint64_t nanoseconds = header != NULL
            ? (uint64_t)header->dwBufferLength * 1000000000u / wave->bytesPerSec
            : 10000000u;
        due.tv_sec += (due.tv_nsec + nanoseconds) / 1000000000u;
        due.tv_nsec = (due.tv_nsec + nanoseconds) % 1000000000u;
        while (wave->started && pthread_cond_timedwait(&wave->wake, &wave->lock, &due) == 0)
        {
        }
        if (!wave->started || header == NULL || wave->queued == 0 || wave->queue[0] != header)
            continue;
        size_t left = wave->length - wave->position;
        size_t copied = left < header->dwBufferLength ? left : header->dwBufferLength;
        memcpy(header->lpData, wave->data + wave->position, copied);
        memset(header->lpData + copied, 0, header->dwBufferLength - copied);
        wave->position += copied;
        header->dwBytesRecorded = header->dwBufferLength;
        header->dwFlags = (header->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        memmove(wave->queue, wave->queue + 1, --wave->queued * sizeof(WAVEHDR *));
        pthread_mutex_unlock(&wave->lock);
        set_event(wave->event);
        pthread_mutex_lock(&wave->lock);
    }
    pthread_mutex_unlock(&wave->lock);
    mono_thread_detach(thread);
    return NULL;
}

/* Stops the feeding thread; with returnAll, every queued buffer comes back done. */
static void stop(WaveIn *wave, int returnAll)
{
    pthread_mutex_lock(&wave->lock);
    wave->started = 0;
    pthread_cond_signal(&wave->wake);
    int running = wave->threadRunning;
    wave->threadRunning = 0;
    pthread_mutex_unlock(&wave->lock);
    if (running)
        pthread_join(wave->thread, NULL);
    if (!returnAll)
        return;
    pthread_mutex_lock(&wave->lock);
    int returned = wave->queued;
    for (int i = 0; i < wave->queued; i++)
    {
        wave->queue[i]->dwBytesRecorded = 0;
        wave->queue[i]->dwFlags = (wave->queue[i]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    wave->queued = 0;
    pthread_mutex_unlock(&wave->lock);
    /* The caller came through P/Invoke, so its thread is already known to Mono. */
    if (returned > 0)
        set_event(wave->event);
}

uint32_t waveInGetNumDevs(void)
{
    char buffer[4096];
    char *paths[MAX_DEVICES];
    return list_devices(buffer, sizeof(buffer), paths);
}

int waveInGetDevCaps(uintptr_t id, WAVEINCAPSA *caps, uint32_t size)
{
    char buffer[4096];
    char *path;
    if (caps == NULL || size < sizeof(WAVEINCAPSA))
        return MMSYSERR_INVALPARAM;
    if (find_device(id, buffer, sizeof(buffer), &path) != 0)
        return MMSYSERR_BADDEVICEID;
    memset(caps, 0, size);
    const char *name = SILENCE_DEVICE;
    size_t length = strlen(name);
    if (path != NULL)
    {
        name = strrchr(path, '/') != NULL ? strrchr(path, '/') + 1 : path;
        const char *dot = strrchr(name, '.');
        length = dot != NULL && dot != name ? (size_t)(dot - name) : strlen(name);
    }
    snprintf(caps->szPname, sizeof(caps->szPname), "%.*s", (int)length, name);
    return MMSYSERR_NOERROR;
}

int waveInOpen(void **handle, uintptr_t id, const WAVEFORMATEX *format, void *callback, void *instance, uint32_t flags)
{
    char buffer[4096];
    char *path;
    if (handle == NULL || format == NULL)
        return MMSYSERR_INVALPARAM;
    if ((flags & CALLBACK_TYPEMASK) != CALLBACK_EVENT)
        return MMSYSERR_INVALFLAG;
    if (find_device(id, buffer, sizeof(buffer), &path) != 0)
        return MMSYSERR_BADDEVICEID;
    if (format->wFormatTag != WAVE_FORMAT_PCM || format->wBitsPerSample != 16 || format->nAvgBytesPerSec == 0)
        return WAVERR_BADFORMAT;
    unsigned char *data = NULL;
    size_t length = 0;
    if (path != NULL)
    {
        WAVEFORMATEX fileFormat;
        int result = load_wav(path, &fileFormat, &data, &length);
        if (result == MMSYSERR_NOERROR && (fileFormat.nSamplesPerSec != format->nSamplesPerSec
            || fileFormat.nChannels != format->nChannels))
            result = WAVERR_BADFORMAT;
        if (result != MMSYSERR_NOERROR)
        {
            free(data);
            return result;
        }
    }
    WaveIn *wave = calloc(1, sizeof(WaveIn));
    if (wave == NULL)
        return MMSYSERR_NOMEM;
    pthread_mutex_init(&wave->lock, NULL);
    pthread_condattr_t attributes;
    pthread_condattr_init(&attributes);
    pthread_condattr_setclock(&attributes, CLOCK_MONOTONIC);
    pthread_cond_init(&wave->wake, &attributes);
    pthread_condattr_destroy(&attributes);
    wave->event = callback;
    wave->data = data;
    wave->length = length;
    wave->bytesPerSec = format->nAvgBytesPerSec;
    *handle = wave;
    return MMSYSERR_NOERROR;
}

int waveInPrepareHeader(WaveIn *wave, WAVEHDR *header, uint32_t size)
{
    if (wave == NULL)
        return MMSYSERR_INVALHANDLE;
    if (header == NULL || header->lpData == NULL)
        return MMSYSERR_INVALPARAM;
    header->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInUnprepareHeader(WaveIn *wave, WAVEHDR *header, uint32_t size)
{
    if (wave == NULL)
        return MMSYSERR_INVALHANDLE;
    if (header == NULL)
        return MMSYSERR_INVALPARAM;
    if (header->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInAddBuffer(WaveIn *wave, WAVEHDR *header, uint32_t size)
{
    if (wave == NULL)
        return MMSYSERR_INVALHANDLE;
    if (header == NULL)
        return MMSYSERR_INVALPARAM;
    if (!(header->dwFlags & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    pthread_mutex_lock(&wave->lock);
    int result = MMSYSERR_NOMEM;
    if (wave->queued < MAX_QUEUE)
    {
        header->dwFlags = (header->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        header->dwBytesRecorded = 0;
        wave->queue[wave->queued++] = header;
        result = MMSYSERR_NOERROR;
    }
    pthread_mutex_unlock(&wave->lock);
    return result;
}

int waveInStart(WaveIn *wave)
{
    if (wave == NULL)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&wave->lock);
    int result = MMSYSERR_NOERROR;
    if (!wave->started)
    {
        wave->started = 1;
        wave->threadRunning = pthread_create(&wave->thread, NULL, record_thread, wave) == 0;
        if (!wave->threadRunning)
        {
            wave->started = 0;
            result = MMSYSERR_NOMEM;
        }
    }
    pthread_mutex_unlock(&wave->lock);
    return result;
}

int waveInStop(WaveIn *wave)
{
    if (wave == NULL)
        return MMSYSERR_INVALHANDLE;
    stop(wave, 0);
    return MMSYSERR_NOERROR;
}

int waveInReset(WaveIn *wave)
{
    if (wave == NULL)
        return MMSYSERR_INVALHANDLE;
    stop(wave, 1);
    return MMSYSERR_NOERROR;
}

int waveInClose(WaveIn *wave)
{
    if (wave == NULL)
        return MMSYSERR_INVALHANDLE;
    if (wave->queued > 0)
        return WAVERR_STILLPLAYING;
    stop(wave, 0);
    pthread_mutex_destroy(&wave->lock);
    pthread_cond_destroy(&wave->wake);
    free(wave->data);
    free(wave);
    return MMSYSERR_NOERROR;
}
