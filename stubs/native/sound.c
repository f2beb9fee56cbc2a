/* Stand-in sound device for the stand-in host: the libasound PCM calls Mono's System.Media.SoundPlayer
   makes, with the types its System.dll declares (32-bit frame counts); stubs/host maps "libasound" here
   through MONO_CONFIG. Nothing is heard, but like a sound card it takes samples at the rate the player
   set: its buffer holds the buffer time the player asked for, a write that does not fit waits until
   enough frames have played, and drain waits for the rest. */
#include <errno.h>
#include <stdlib.h>
#include <time.h>

typedef struct { int format; unsigned access, channels, rate, period_us, buffer_us; } hw_params;
typedef struct { unsigned avail_min, start_threshold; } sw_params;
typedef struct { hw_params hw; sw_params sw; double end; } pcm; /* end: when the written frames have played */
enum { MAX_BUFFER_US = 1000000, RW_INTERLEAVED = 3 };

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void sleep_until(double when)
{
    struct timespec t = { (time_t)when, (long)((when - (time_t)when) * 1e9) };
    while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &t, NULL) == EINTR) {}
}

int snd_pcm_open(pcm **handle, const char *name, int stream, int mode) { return (*handle = calloc(1, sizeof(pcm))) ? 0 : -ENOMEM; }
int snd_pcm_close(pcm *p) { free(p); return 0; }

/* The frames queue behind those still playing; the write returns once at most a buffer's worth waits. */
int snd_pcm_writei(pcm *p, const void *buffer, int frames)
{
    if (!p->hw.rate) return -EBADFD;
    double t = now();
    if (p->end < t) p->end = t; /* the card ran dry and starts again with these frames */
    p->end += (double)frames / p->hw.rate;
    sleep_until(p->end - p->hw.buffer_us / 1e6);
    return frames;
}

int snd_pcm_drain(pcm *p) { sleep_until(p->end); return 0; }
int snd_pcm_prepare(pcm *p) { p->end = 0; return 0; } /* drops what was still queued */

int snd_pcm_hw_params_malloc(hw_params **h) { return (*h = calloc(1, sizeof(hw_params))) ? 0 : -ENOMEM; }
void snd_pcm_hw_params_free(hw_params *h) { free(h); }
int snd_pcm_hw_params_any(pcm *p, hw_params *h) { *h = (hw_params){0}; return 0; }
/* Only interleaved writes (snd_pcm_writei) exist here. */
int snd_pcm_hw_params_set_access(pcm *p, hw_params *h, unsigned access) { h->access = access; return access == RW_INTERLEAVED ? 0 : -EINVAL; }
int snd_pcm_hw_params_set_format(pcm *p, hw_params *h, int format) { h->format = format; return 0; }
int snd_pcm_hw_params_set_channels(pcm *p, hw_params *h, unsigned channels) { h->channels = channels; return channels ? 0 : -EINVAL; }
int snd_pcm_hw_params_set_rate_near(pcm *p, hw_params *h, unsigned *rate, int *dir) { h->rate = *rate; *dir = 0; return *rate ? 0 : -EINVAL; }
int snd_pcm_hw_params_get_buffer_time_max(const hw_params *h, unsigned *us, int *dir) { *us = MAX_BUFFER_US; *dir = 0; return 0; }

static int set_time(unsigned *field, unsigned *us, int *dir)
{
    if (*us > MAX_BUFFER_US) *us = MAX_BUFFER_US;
    *field = *us;
    *dir = 0;
    return 0;
}
int snd_pcm_hw_params_set_period_time_near(pcm *p, hw_params *h, unsigned *us, int *dir) { return set_time(&h->period_us, us, dir); }
int snd_pcm_hw_params_set_buffer_time_near(pcm *p, hw_params *h, unsigned *us, int *dir) { return set_time(&h->buffer_us, us, dir); }
int snd_pcm_hw_params_get_period_size(const hw_params *h, unsigned *frames, int *dir)
{
    *frames = (unsigned long long)h->period_us * h->rate / 1000000;
    *dir = 0;
    return 0;
}
int snd_pcm_hw_params_get_buffer_size(const hw_params *h, unsigned *frames) { *frames = (unsigned long long)h->buffer_us * h->rate / 1000000; return 0; }
int snd_pcm_hw_params(pcm *p, hw_params *h)
{
    if (h->access != RW_INTERLEAVED || !h->channels || !h->rate) return -EINVAL;
    p->hw = *h;
    return 0;
}

int snd_pcm_sw_params_malloc(sw_params **s) { return (*s = calloc(1, sizeof(sw_params))) ? 0 : -ENOMEM; }
void snd_pcm_sw_params_free(sw_params *s) { free(s); }
int snd_pcm_sw_params_current(pcm *p, sw_params *s) { *s = p->sw; return 0; }
int snd_pcm_sw_params_set_avail_min(pcm *p, sw_params *s, unsigned frames) { s->avail_min = frames; return 0; }
int snd_pcm_sw_params_set_start_threshold(pcm *p, sw_params *s, unsigned frames) { s->start_threshold = frames; return 0; }
int snd_pcm_sw_params(pcm *p, sw_params *s) { p->sw = *s; return 0; }
