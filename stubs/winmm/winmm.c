/*
 * Stand-in for the Windows waveOut audio device (winmm.dll), for running the plugin on Linux.
 * Only the six calls Sfx.cs uses exist. Nothing is played: each written buffer is appended to the
 * file named by WINMM_OUT (if set), and a device thread marks it done (WHDR_DONE) once its playing
 * time has passed. Buffers play back to back on a device clock, so a buffer starts when the one
 * before it ends, or when it is written if the device had run dry.
 * Build: gcc -shared -fPIC -O2 -o winmm.dll winmm.c -lpthread
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2
enum { MMSYSERR_NOERROR = 0, MMSYSERR_ERROR = 1, MMSYSERR_NOMEM = 7, WAVERR_BADFORMAT = 32, WAVERR_UNPREPARED = 34 };

/* Same layout as the sequential C# structs: format is 20 bytes, header 48 bytes, flags at 24. */
typedef struct { int16_t tag, channels; int32_t rate, bytesPerSec; int16_t blockAlign, bits, cbSize; } WaveFmt;
typedef struct Hdr { char *data; int32_t length, recorded; intptr_t user; int32_t flags, loops; struct Hdr *next; intptr_t reserved; } Hdr;

/* The queue is linked through each header's next field; reserved holds its end time in ns. */
typedef struct {
    WaveFmt fmt; FILE *out;
    pthread_t thread; pthread_mutex_t mu; pthread_cond_t cv;
    Hdr *head, *tail; int64_t next_end; int stop;
} Dev;

static int64_t now_ns(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000000000LL + t.tv_nsec; }

/* Device thread: waits for the oldest queued buffer's end time, then marks it done. */
static void *play(void *p)
{
    Dev *d = p;
    pthread_mutex_lock(&d->mu);
    while (!d->stop) {
        if (!d->head) { pthread_cond_wait(&d->cv, &d->mu); continue; }
        int64_t end = d->head->reserved;
        if (now_ns() >= end) {
            Hdr *h = d->head; d->head = h->next;
            __atomic_fetch_or(&h->flags, WHDR_DONE, __ATOMIC_RELEASE);
            continue;
        }
        struct timespec t = { end / 1000000000LL, end % 1000000000LL };
        pthread_cond_timedwait(&d->cv, &d->mu, &t);
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

int waveOutOpen(Dev **ph, unsigned dev, const WaveFmt *f, void *cb, void *inst, unsigned flags)
{
    (void)dev; (void)cb; (void)inst; (void)flags;
    if (f->tag != 1 || f->channels < 1 || f->rate <= 0 || (f->bits != 8 && f->bits != 16)
        || f->blockAlign != f->channels * f->bits / 8 || f->bytesPerSec != f->rate * f->blockAlign)
        return WAVERR_BADFORMAT;
    Dev *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->fmt = *f;
    const char *path = getenv("WINMM_OUT");
    if (path && !(d->out = fopen(path, "ab"))) { free(d); return MMSYSERR_ERROR; }
    pthread_condattr_t ca;
    pthread_condattr_init(&ca); pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_mutex_init(&d->mu, NULL); pthread_cond_init(&d->cv, &ca); pthread_condattr_destroy(&ca);
    if (pthread_create(&d->thread, NULL, play, d)) { if (d->out) fclose(d->out); free(d); return MMSYSERR_NOMEM; }
    *ph = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(Dev *d, Hdr *h, unsigned size)
{
    (void)d; (void)size;
    h->flags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(Dev *d, Hdr *h, unsigned size)
{
    (void)d; (void)size;
    h->flags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/* Writes the bytes out, then queues the header to end one buffer duration after the device's
 * previous buffer ends (or after now, if the device has run dry). */
int waveOutWrite(Dev *d, Hdr *h, unsigned size)
{
    (void)size;
    if (!(h->flags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    if (d->out) { fwrite(h->data, 1, (size_t)h->length, d->out); fflush(d->out); }
    pthread_mutex_lock(&d->mu);
    int64_t t = now_ns();
    d->next_end = (d->next_end > t ? d->next_end : t) + (int64_t)h->length * 1000000000LL / d->fmt.bytesPerSec;
    h->reserved = d->next_end; h->next = NULL;
    if (d->head) d->tail->next = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

/* Stops playback: every queued buffer is marked done at once and the device clock restarts. */
int waveOutReset(Dev *d)
{
    pthread_mutex_lock(&d->mu);
    for (Hdr *h = d->head; h; h = h->next) __atomic_fetch_or(&h->flags, WHDR_DONE, __ATOMIC_RELEASE);
    d->head = d->tail = NULL; d->next_end = 0;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

int waveOutClose(Dev *d)
{
    pthread_mutex_lock(&d->mu);
    d->stop = 1;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->thread, NULL);
    if (d->out) fclose(d->out);
    pthread_mutex_destroy(&d->mu); pthread_cond_destroy(&d->cv);
    free(d);
    return MMSYSERR_NOERROR;
}
