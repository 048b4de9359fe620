/* Stand-in for winmm.dll's waveOut calls: a sound card that plays in real time into a WAV file.
   Each written block is appended to the file named by MK11_STANDIN_WAV (16-bit PCM in the format
   opened; sizes fixed at close) and is handed back with WHDR_DONE once its playing time has
   passed, so a caller that waits for blocks runs at the pace of real audio. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct WAVEHDR {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct WAVEHDR *lpNext;
    uintptr_t reserved;
} WAVEHDR;

#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define QUEUE 64

typedef struct {
    WAVEFORMATEX fmt;
    FILE *file;
    uint32_t dataBytes;
    double playedTo; /* clock time at which everything written so far has played */
    WAVEHDR *queue[QUEUE];
    double due[QUEUE];
    int count, running;
    pthread_mutex_t lock;
    pthread_t thread;
} Device;

static double now_s(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void finish(Device *d, int all)
{
    double t = now_s();
    int kept = 0;
    for (int i = 0; i < d->count; i++) {
        if (all || d->due[i] <= t) {
            d->queue[i]->dwFlags = (d->queue[i]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        } else {
            d->queue[kept] = d->queue[i];
            d->due[kept++] = d->due[i];
        }
    }
    d->count = kept;
}

static void *play(void *arg)
{
    Device *d = arg;
    while (d->running) {
        pthread_mutex_lock(&d->lock);
        finish(d, 0);
        pthread_mutex_unlock(&d->lock);
        usleep(1000);
    }
    return 0;
}

static void write_header(Device *d)
{
    uint32_t v;
    fseek(d->file, 0, SEEK_SET);
    fwrite("RIFF", 1, 4, d->file);
    v = 36 + d->dataBytes; fwrite(&v, 4, 1, d->file);
    fwrite("WAVEfmt ", 1, 8, d->file);
    v = 16; fwrite(&v, 4, 1, d->file);
    fwrite(&d->fmt, 16, 1, d->file);
    fwrite("data", 1, 4, d->file);
    fwrite(&d->dataBytes, 4, 1, d->file);
    fseek(d->file, 0, SEEK_END);
}

int waveOutOpen(Device **out, int deviceId, const WAVEFORMATEX *fmt, uintptr_t cb, uintptr_t inst, int flags)
{
    if (!out || !fmt || fmt->wFormatTag != 1 || fmt->nAvgBytesPerSec == 0) return MMSYSERR_INVALPARAM;
    Device *d = calloc(1, sizeof *d);
    d->fmt = *fmt;
    const char *path = getenv("MK11_STANDIN_WAV");
    if (path && *path && (d->file = fopen(path, "wb"))) write_header(d);
    d->playedTo = now_s();
    d->running = 1;
    pthread_mutex_init(&d->lock, 0);
    pthread_create(&d->thread, 0, play, d);
    *out = d;
    return 0;
}

int waveOutPrepareHeader(Device *d, WAVEHDR *h, int size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_PREPARED;
    return 0;
}

int waveOutUnprepareHeader(Device *d, WAVEHDR *h, int size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    h->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(Device *d, WAVEHDR *h, int size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!(h->dwFlags & WHDR_PREPARED)) return 34; /* WAVERR_UNPREPARED */
    pthread_mutex_lock(&d->lock);
    if (d->count == QUEUE) { pthread_mutex_unlock(&d->lock); return MMSYSERR_INVALPARAM; }
    double t = now_s();
    if (d->playedTo < t) {
        /* The card ran dry: the gap plays as silence, so the file keeps real time. */
        uint32_t gap = (uint32_t)((t - d->playedTo) * d->fmt.nSamplesPerSec) * d->fmt.nBlockAlign;
        if (d->file) for (uint32_t i = 0; i < gap; i++) fputc(0, d->file);
        d->dataBytes += gap;
        d->playedTo = t;
    }
    if (d->file) fwrite(h->lpData, 1, h->dwBufferLength, d->file);
    d->dataBytes += h->dwBufferLength;
    d->playedTo += (double)h->dwBufferLength / d->fmt.nAvgBytesPerSec;
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    d->queue[d->count] = h;
    d->due[d->count++] = d->playedTo;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutReset(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    finish(d, 1);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutClose(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    d->running = 0;
    pthread_join(d->thread, 0);
    if (d->file) { write_header(d); fclose(d->file); }
    pthread_mutex_destroy(&d->lock);
    free(d);
    return 0;
}
