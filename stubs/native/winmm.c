/* Stand-in for winmm.dll (waveIn/waveOut audio devices) on Linux, loaded by Mono as libwinmm.so.
   One input and one output device, 16 kHz mono 16-bit PCM only. Input plays the PCM or WAV file named by
   WINMM_INPUT_FILE in a loop (silence without one), in real time; output appends what it plays to the file
   named by WINMM_OUTPUT_FILE. Buffers come back through the CALLBACK_FUNCTION from the device's thread.
   Windows forbids waveIn/waveOut calls from inside that callback (they can deadlock the driver): here a
   buffer queued from inside it is refused with MMSYSERR_ERROR and a line on stderr. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t MMRESULT;
typedef struct hdr { char *data; uint32_t len, recorded; uintptr_t user; uint32_t flags, loops; struct hdr *next; uintptr_t reserved; } WAVEHDR;
typedef struct { uint16_t tag, channels; uint32_t rate, avgBytes; uint16_t align, bits, extra; } WAVEFORMATEX;
typedef struct { uint16_t mid, pid; uint32_t version; uint16_t name[32]; uint32_t formats; uint16_t channels, reserved; uint32_t support; } CAPS;
typedef void (*Callback)(void *dev, uint32_t msg, uintptr_t inst, uintptr_t p1, uintptr_t p2);

enum { OK = 0, ERROR = 1, BADDEVICEID = 2, INVALHANDLE = 5, INVALFLAG = 10, INVALPARAM = 11, BADFORMAT = 32, STILLPLAYING = 33, UNPREPARED = 34 };
enum { DONE = 1, PREPARED = 2, INQUEUE = 0x10, WIM_DATA = 0x3C0, WOM_DONE = 0x3BD, BYTES_PER_SECOND = 32000 };

typedef struct
{
    pthread_mutex_t mu;
    pthread_cond_t cv;
    pthread_t thread;
    WAVEHDR *head, *tail;
    Callback cb;
    uintptr_t inst;
    int input, started, closing, inCallback;
    int64_t due;
    FILE *file;
    long dataStart, dataLen, pos;
} Dev;

static int64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000000000LL + t.tv_nsec;
}

static int is_device(uintptr_t id) { return id == 0 || id == (uintptr_t)-1 || id == 0xFFFFFFFFu; }

static MMRESULT caps(uintptr_t id, CAPS *c, uint32_t size, const char *name)
{
    CAPS v = { 0 };
    if (!is_device(id))
        return BADDEVICEID;
    if (!c)
        return INVALPARAM;
    for (int i = 0; name[i] && i < 31; i++)
        v.name[i] = (uint16_t)name[i];
    v.channels = 1;
    memcpy(c, &v, size < sizeof v ? size : sizeof v);
    return OK;
}

/* Opens WINMM_INPUT_FILE; a RIFF/WAVE file is played from its data chunk, anything else as raw PCM. */
static void open_input(Dev *d)
{
    const char *path = getenv("WINMM_INPUT_FILE");
    unsigned char h[8];
    if (!path || !*path || !(d->file = fopen(path, "rb")))
        return;
    fseek(d->file, 0, SEEK_END);
    long size = ftell(d->file), at = 12;
    d->dataLen = size;
    rewind(d->file);
    if (fread(h, 1, 4, d->file) == 4 && !memcmp(h, "RIFF", 4))
    {
        d->dataLen = 0;
        while (fseek(d->file, at, SEEK_SET) == 0 && fread(h, 1, 8, d->file) == 8)
        {
            long len = h[4] | h[5] << 8 | h[6] << 16 | (long)h[7] << 24;
            if (!memcmp(h, "fmt ", 4))
            {
                WAVEFORMATEX f;
                if (fread(&f, 1, 16, d->file) != 16 || f.tag != 1 || f.channels != 1 || f.rate != 16000 || f.bits != 16)
                {
                    fprintf(stderr, "winmm stand-in: %s is not 16 kHz mono 16-bit PCM, recording silence\n", path);
                    break;
                }
            }
            else if (!memcmp(h, "data", 4))
            {
                d->dataStart = at + 8;
                d->dataLen = len < size - at - 8 ? len : size - at - 8;
                break;
            }
            at += 8 + len + (len & 1);
        }
    }
    d->dataLen &= ~1L;
}

static void fill(Dev *d, WAVEHDR *h)
{
    uint32_t n = 0;
    while (d->file && d->dataLen > 0 && n < h->len)
    {
        if (d->pos >= d->dataLen)
            d->pos = 0;
        long want = d->dataLen - d->pos < (long)(h->len - n) ? d->dataLen - d->pos : (long)(h->len - n);
        fseek(d->file, d->dataStart + d->pos, SEEK_SET);
        size_t got = fread(h->data + n, 1, want, d->file);
        if (!got)
            break;
        n += got;
        d->pos += got;
    }
    memset(h->data + n, 0, h->len - n);
    h->recorded = h->len;
}

static void play(WAVEHDR *h)
{
    const char *path = getenv("WINMM_OUTPUT_FILE");
    FILE *f = path && *path ? fopen(path, "ab") : NULL;
    if (f)
    {
        fwrite(h->data, 1, h->len, f);
        fclose(f);
    }
}

static __thread int in_callback;

static void finish(Dev *d, WAVEHDR *h)
{
    h->flags = (h->flags | DONE) & ~INQUEUE;
    in_callback = 1;
    if (d->cb)
        d->cb(d, d->input ? WIM_DATA : WOM_DONE, d->inst, (uintptr_t)h, 0);
    in_callback = 0;
}

/* Hands back each queued buffer after its play time; input only while started. The lock is never held
   during a callback, because callbacks call back into this library. */
static void *run(void *arg)
{
    Dev *d = arg;
    pthread_mutex_lock(&d->mu);
    while (!d->closing)
    {
        WAVEHDR *h = d->head;
        if (!h || (d->input && !d->started))
        {
            pthread_cond_wait(&d->cv, &d->mu);
            continue;
        }
        int64_t start = now_ns(), due;
        if (d->due > start)
            start = d->due;
        due = start + (int64_t)h->len * 1000000000LL / BYTES_PER_SECOND;
        struct timespec t = { due / 1000000000LL, due % 1000000000LL };
        while (!d->closing && d->head == h && (!d->input || d->started) && pthread_cond_timedwait(&d->cv, &d->mu, &t) == 0)
            ;
        if (d->closing || d->head != h || (d->input && !d->started))
            continue;
        d->due = due;
        if (!(d->head = h->next))
            d->tail = NULL;
        d->inCallback = 1;
        pthread_mutex_unlock(&d->mu);
        if (d->input)
            fill(d, h);
        else
            play(h);
        finish(d, h);
        pthread_mutex_lock(&d->mu);
        d->inCallback = 0;
        pthread_cond_broadcast(&d->cv);
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

static MMRESULT open_dev(Dev **out, uintptr_t id, const WAVEFORMATEX *f, Callback cb, uintptr_t inst, uint32_t flags, int input)
{
    if (!out || !f)
        return INVALPARAM;
    if (!is_device(id))
        return BADDEVICEID;
    if ((flags & 0x70000) != 0 && (flags & 0x70000) != 0x30000)
        return INVALFLAG;
    if (f->tag != 1 || f->channels != 1 || f->rate != 16000 || f->bits != 16)
        return BADFORMAT;
    Dev *d = calloc(1, sizeof *d);
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &a);
    pthread_mutex_init(&d->mu, NULL);
    d->cb = (flags & 0x70000) ? cb : NULL;
    d->inst = inst;
    d->input = input;
    if (input)
        open_input(d);
    pthread_create(&d->thread, NULL, run, d);
    *out = d;
    return OK;
}

static MMRESULT prepare(Dev *d, WAVEHDR *h, int on)
{
    if (!d)
        return INVALHANDLE;
    if (!h)
        return INVALPARAM;
    if (h->flags & INQUEUE)
        return STILLPLAYING;
    h->flags = on ? h->flags | PREPARED : h->flags & ~PREPARED;
    return OK;
}

static MMRESULT add(Dev *d, WAVEHDR *h)
{
    if (!d)
        return INVALHANDLE;
    if (!h)
        return INVALPARAM;
    if (!(h->flags & PREPARED))
        return UNPREPARED;
    if (h->flags & INQUEUE)
        return STILLPLAYING;
    if (in_callback)
    {
        fprintf(stderr, "winmm stand-in: a buffer was queued from inside the driver callback; refused\n");
        return ERROR;
    }
    h->flags = (h->flags | INQUEUE) & ~DONE;
    h->next = NULL;
    h->recorded = 0;
    pthread_mutex_lock(&d->mu);
    if (d->tail)
        d->tail->next = h;
    else
        d->head = h;
    d->tail = h;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return OK;
}

/* Stops the thread's delivery and waits for a callback it is making, unless called from that callback. */
static WAVEHDR *halt(Dev *d, int takeQueue)
{
    WAVEHDR *q = NULL;
    pthread_mutex_lock(&d->mu);
    d->started = 0;
    d->due = 0;
    if (takeQueue)
    {
        q = d->head;
        d->head = d->tail = NULL;
    }
    pthread_cond_broadcast(&d->cv);
    while (d->inCallback && !pthread_equal(pthread_self(), d->thread))
        pthread_cond_wait(&d->cv, &d->mu);
    pthread_mutex_unlock(&d->mu);
    return q;
}

static MMRESULT reset(Dev *d)
{
    if (!d)
        return INVALHANDLE;
    for (WAVEHDR *h = halt(d, 1), *next; h; h = next)
    {
        next = h->next;
        h->recorded = 0;
        finish(d, h);
    }
    return OK;
}

static MMRESULT close_dev(Dev *d)
{
    if (!d)
        return INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    int busy = d->head != NULL;
    d->closing = !busy;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    if (busy)
        return STILLPLAYING;
    if (pthread_equal(pthread_self(), d->thread))
        pthread_detach(d->thread);
    else
        pthread_join(d->thread, NULL);
    if (d->file)
        fclose(d->file);
    pthread_cond_destroy(&d->cv);
    pthread_mutex_destroy(&d->mu);
    free(d);
    return OK;
}

uint32_t waveInGetNumDevs(void) { return 1; }
uint32_t waveOutGetNumDevs(void) { return 1; }
MMRESULT waveInGetDevCapsW(uintptr_t id, CAPS *c, uint32_t size) { return caps(id, c, size, "Stand-in microphone (file)"); }
MMRESULT waveOutGetDevCapsW(uintptr_t id, CAPS *c, uint32_t size) { return caps(id, c, size, "Stand-in speaker (file)"); }

MMRESULT waveInOpen(Dev **d, uintptr_t id, const WAVEFORMATEX *f, Callback cb, uintptr_t inst, uint32_t flags) { return open_dev(d, id, f, cb, inst, flags, 1); }
MMRESULT waveInPrepareHeader(Dev *d, WAVEHDR *h, uint32_t size) { return prepare(d, h, 1); }
MMRESULT waveInUnprepareHeader(Dev *d, WAVEHDR *h, uint32_t size) { return prepare(d, h, 0); }
MMRESULT waveInAddBuffer(Dev *d, WAVEHDR *h, uint32_t size) { return add(d, h); }
MMRESULT waveInReset(Dev *d) { return reset(d); }
MMRESULT waveInClose(Dev *d) { return close_dev(d); }

MMRESULT waveInStart(Dev *d)
{
    if (!d)
        return INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    d->started = 1;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return OK;
}

MMRESULT waveInStop(Dev *d)
{
    if (!d)
        return INVALHANDLE;
    halt(d, 0);
    return OK;
}

MMRESULT waveOutOpen(Dev **d, uintptr_t id, const WAVEFORMATEX *f, Callback cb, uintptr_t inst, uint32_t flags) { return open_dev(d, id, f, cb, inst, flags, 0); }
MMRESULT waveOutPrepareHeader(Dev *d, WAVEHDR *h, uint32_t size) { return prepare(d, h, 1); }
MMRESULT waveOutUnprepareHeader(Dev *d, WAVEHDR *h, uint32_t size) { return prepare(d, h, 0); }
MMRESULT waveOutWrite(Dev *d, WAVEHDR *h, uint32_t size) { return add(d, h); }
MMRESULT waveOutReset(Dev *d) { return reset(d); }
MMRESULT waveOutClose(Dev *d) { return close_dev(d); }
