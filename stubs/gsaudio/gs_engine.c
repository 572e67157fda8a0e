/* Stand-in for the maker's native audio engine gsaudio, which is not in this repository.
 * Engine, output and voices: one silent null output device, mixed in real time by a clock thread
 * (gs_engine_create) or only on gs_engine_render (gs_engine_create_offline). Voices play files
 * decoded to stereo at the engine rate; samples are decoded once and played as voices.
 * Struct layouts and numbers follow Audio/AudioTypes.cs on the C# side. */
#define _GNU_SOURCE
#include "gs_internal.h"

#include <math.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { ST_INVALID, ST_LOADING, ST_READY, ST_PLAYING, ST_PAUSED, ST_ENDED, ST_ERROR };   /* VoiceState */
enum { END_NONE, END_NATURAL, END_FADE, END_STOP };                                     /* EndReason */
enum { CURVE_DB, CURVE_POWER, CURVE_LINEAR };                                           /* FadeCurve */
enum { OUT_CLOSED, OUT_RUNNING, OUT_LOST };                                             /* OutputState */

typedef struct { double InS, OutS, FadeInS, FadeOutS, GainDb, StartS; int Bus, Loop; } VoiceParams;
typedef struct { double PosS, DurS, Gain, FadeRemainS; int State, End, FadingDown, FollowFired, Loop, Error; } VoiceInfo;
typedef struct { int State, Exclusive, ExclusiveFailed, SampleRate, DeviceEvents, Underruns; } OutputStatus;

#define NULL_DEVICE "Null Output"
#define DUCK_DB (-12.0)   /* the duck lowers the music (not the effects) by 12 dB */
#define RT_RATE 48000

/* Stereo frames at the engine rate, shared by a sample and the voices that play it. */
typedef struct { int refs; float *data; long frames; } gs_buf;

typedef struct {
    int id, state, end, error, loop, fx;
    gs_buf *buf;
    long pos, in, out;          /* frames; out 0 = the end of the file */
    double fade_in, fade_out;   /* the region's own fades, seconds */
    double gain;                /* linear */
    double fg, f_from, f_to;    /* fade gain now, and the running fade */
    long f_len, f_done;
    int f_curve, fading_down;
    int follow, fired;          /* voice to start at follow_at, and the one that did */
    long follow_at;
    double follow_x;
} voice;

typedef struct {
    pthread_mutex_t mu;
    int rate, offline, quit, out_state, exclusive, duck;
    pthread_t th;
    double master;
    float peak[2];
    voice **v;
    int nv, cap, next_id;
} engine;

static void buf_unref(gs_buf *b)
{
    if (b && __atomic_sub_fetch(&b->refs, 1, __ATOMIC_ACQ_REL) == 0) { free(b->data); free(b); }
}

static voice *find(engine *e, int id)
{
    for (int i = 0; i < e->nv; i++)
        if (e->v[i]->id == id) return e->v[i];
    return NULL;
}

static int add(engine *e, voice *v)
{
    if (e->nv == e->cap) {
        int cap = e->cap ? e->cap * 2 : 16;
        voice **nv = realloc(e->v, cap * sizeof *nv);
        if (!nv) return 0;
        e->v = nv; e->cap = cap;
    }
    v->id = ++e->next_id;
    e->v[e->nv++] = v;
    return v->id;
}

static long clampf(engine *e, voice *v, double s)
{
    long f = (long)(s * e->rate + 0.5), n = v->buf ? v->buf->frames : 0;
    return f < 0 ? 0 : f > n ? n : f;
}

static long region_end(voice *v)
{
    return v->out > v->in ? v->out : v->buf ? v->buf->frames : 0;
}

static void set_region(engine *e, voice *v, double inS, double outS)
{
    v->in = clampf(e, v, inS);
    v->out = outS > inS ? clampf(e, v, outS) : 0;
}

static void end_voice(voice *v, int why)
{
    v->state = ST_ENDED; v->end = why; v->f_len = 0; v->follow = 0;
}

static void fade_to(engine *e, voice *v, double to, double sec, int curve)
{
    v->f_from = v->fg; v->f_to = to; v->f_curve = curve; v->f_done = 0;
    v->f_len = sec > 0 ? (long)(sec * e->rate + 0.5) : 0;
    if (v->f_len <= 0) { v->fg = to; v->f_len = 0; }
}

static double fade_at(voice *v)
{
    double t = (double)v->f_done / v->f_len, a = v->f_from, b = v->f_to;
    switch (v->f_curve) {
    case CURVE_DB: {   /* straight in dB, from/to -60 dB for silence */
        double da = a > 0.001 ? 20 * log10(a) : -60, db = b > 0.001 ? 20 * log10(b) : -60;
        return pow(10, (da + (db - da) * t) / 20);
    }
    case CURVE_POWER:
        return b > a ? a + (b - a) * sin(t * M_PI / 2) : b + (a - b) * cos(t * M_PI / 2);
    default:
        return a + (b - a) * t;
    }
}

/* The follow: next starts with a fade-in over the crossfade while v fades out over it; with no
 * crossfade v ends where next starts. */
static void fire(engine *e, voice *v, int hard)
{
    voice *n = find(e, v->follow);
    double x = hard ? 0 : v->follow_x;
    v->follow = 0;
    if (!n || n->state != ST_READY) return;
    n->state = ST_PLAYING; n->fading_down = 0;
    n->fg = x > 0 ? 0 : 1;
    fade_to(e, n, 1, x, CURVE_POWER);
    v->fired = n->id;
    if (x > 0) { v->fading_down = 1; fade_to(e, v, 0, x, CURVE_POWER); }
    else end_voice(v, END_NATURAL);
}

/* Region fades: up from the in point, down to the out point. */
static double envelope(engine *e, voice *v, long end)
{
    double g = 1, p = (double)v->pos, fi = v->fade_in * e->rate, fo = v->fade_out * e->rate;
    if (fi > 0 && p >= v->in && p < v->in + fi) g = (p - v->in) / fi;
    if (fo > 0 && p > end - fo && (end - p) / fo < g) g = (end - p) / fo;
    return g < 0 ? 0 : g;
}

/* The follow time and the out point: looping goes back to the in point, otherwise the voice
 * ends (and a follow not yet fired starts its next voice now). */
static void reach(engine *e, voice *v, long end)
{
    if (v->state == ST_PLAYING && v->follow && !v->fading_down && v->pos >= v->follow_at) fire(e, v, 0);
    if (v->state == ST_PLAYING && v->pos >= end) {
        if (v->loop && end > v->in) v->pos = v->in;
        else {
            if (v->follow && !v->fading_down) fire(e, v, 1);
            end_voice(v, END_NATURAL);
        }
    }
}

static void mix(engine *e, float *out, long frames)
{
    double duck = e->duck ? pow(10, DUCK_DB / 20) : 1, master = pow(10, e->master / 20);
    for (long i = 0; i < frames; i++) {
        double l = 0, r = 0;
        for (int k = 0; k < e->nv; k++) {
            voice *v = e->v[k];
            if (v->state != ST_PLAYING) continue;
            long end = region_end(v);
            reach(e, v, end);
            if (v->state != ST_PLAYING) continue;
            double g = v->gain * v->fg * envelope(e, v, end) * (v->fx ? 1 : duck);
            l += v->buf->data[2 * v->pos] * g;
            r += v->buf->data[2 * v->pos + 1] * g;
            v->pos++;
            if (v->f_len) {
                if (++v->f_done >= v->f_len) {
                    v->fg = v->f_to; v->f_len = 0;
                    if (v->fading_down && v->f_to == 0) end_voice(v, END_FADE);
                } else v->fg = fade_at(v);
            }
            reach(e, v, end);
        }
        l *= master; r *= master;
        if (out) { out[2 * i] = (float)l; out[2 * i + 1] = (float)r; }
        if (fabs(l) > e->peak[0]) e->peak[0] = (float)fabs(l);
        if (fabs(r) > e->peak[1]) e->peak[1] = (float)fabs(r);
    }
}

/* The null device's clock: mixes, while the output is open, as many frames as real time
 * has moved on, and throws them away. */
static void *clock_main(void *arg)
{
    engine *e = arg;
    float buf[2 * 1024];
    struct timespec t0, now, nap = { 0, 5000000 };
    clock_gettime(CLOCK_MONOTONIC, &t0);
    long done = 0;
    for (;;) {
        nanosleep(&nap, NULL);
        clock_gettime(CLOCK_MONOTONIC, &now);
        long target = (long)(((now.tv_sec - t0.tv_sec) + (now.tv_nsec - t0.tv_nsec) / 1e9) * e->rate);
        pthread_mutex_lock(&e->mu);
        if (e->quit) { pthread_mutex_unlock(&e->mu); break; }
        for (long n = target - done; n > 0 && e->out_state == OUT_RUNNING; n -= 1024)
            mix(e, buf, n < 1024 ? n : 1024);
        done = target;
        pthread_mutex_unlock(&e->mu);
    }
    return NULL;
}

static int put(char *buf, int cap, const char *s)
{
    int n = (int)strlen(s);
    if (buf && cap > 0) {
        int m = n < cap - 1 ? n : cap - 1;
        memcpy(buf, s, m);
        buf[m] = 0;
    }
    return n;
}

static engine *new_engine(int rate, int offline)
{
    engine *e = calloc(1, sizeof *e);
    if (!e) return NULL;
    pthread_mutex_init(&e->mu, NULL);
    e->rate = rate; e->offline = offline;
    e->out_state = offline ? OUT_CLOSED : OUT_RUNNING;
    return e;
}

GS_API int gs_version(void) { return 1; }

GS_API void *gs_engine_create(void)
{
    engine *e = new_engine(RT_RATE, 0);
    if (e && pthread_create(&e->th, NULL, clock_main, e) != 0) { free(e); e = NULL; }
    return e;
}

GS_API void *gs_engine_create_offline(int rate)
{
    return rate > 0 ? new_engine(rate, 1) : NULL;
}

GS_API void gs_engine_destroy(engine *e)
{
    if (!e) return;
    if (!e->offline) {
        pthread_mutex_lock(&e->mu);
        e->quit = 1;
        pthread_mutex_unlock(&e->mu);
        pthread_join(e->th, NULL);
    }
    for (int i = 0; i < e->nv; i++) { buf_unref(e->v[i]->buf); free(e->v[i]); }
    free(e->v);
    pthread_mutex_destroy(&e->mu);
    free(e);
}

GS_API void gs_engine_render(engine *e, float *out, int frames)
{
    pthread_mutex_lock(&e->mu);
    mix(e, out, frames);
    pthread_mutex_unlock(&e->mu);
}

GS_API int gs_devices_refresh(engine *e) { return 1; }

GS_API int gs_device_name(engine *e, int index, char *buf, int cap)
{
    return put(buf, cap, index == 0 ? NULL_DEVICE : "");
}

GS_API int gs_device_is_default(engine *e, int index) { return index == 0; }

/* NULL, "" or the null device's name open the null device; any other name fails. */
GS_API int gs_output_open(engine *e, const char *name, int exclusive)
{
    if (name && *name && strcmp(name, NULL_DEVICE) != 0) return -1;
    pthread_mutex_lock(&e->mu);
    e->out_state = OUT_RUNNING;
    e->exclusive = exclusive != 0;
    pthread_mutex_unlock(&e->mu);
    return 0;
}

GS_API void gs_output_close(engine *e)
{
    pthread_mutex_lock(&e->mu);
    e->out_state = OUT_CLOSED;
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_output_get_status(engine *e, OutputStatus *s)
{
    pthread_mutex_lock(&e->mu);
    memset(s, 0, sizeof *s);
    s->State = e->out_state;
    s->Exclusive = e->exclusive;
    s->SampleRate = e->rate;
    pthread_mutex_unlock(&e->mu);
}

GS_API int gs_output_name(engine *e, char *buf, int cap)
{
    pthread_mutex_lock(&e->mu);
    int n = put(buf, cap, e->out_state == OUT_RUNNING ? NULL_DEVICE : "");
    pthread_mutex_unlock(&e->mu);
    return n;
}

GS_API void gs_set_master_db(engine *e, double db)
{
    pthread_mutex_lock(&e->mu);
    e->master = db;
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_set_duck(engine *e, int on)
{
    pthread_mutex_lock(&e->mu);
    e->duck = on != 0;
    pthread_mutex_unlock(&e->mu);
}

/* Peak of the mix since the last read, linear. */
GS_API void gs_get_meters(engine *e, float *l, float *r)
{
    pthread_mutex_lock(&e->mu);
    *l = e->peak[0]; *r = e->peak[1];
    e->peak[0] = e->peak[1] = 0;
    pthread_mutex_unlock(&e->mu);
}

/* Decodes the whole file now; a file that cannot be decoded gives a voice in the error state. */
GS_API int gs_voice_create(engine *e, const char *path, const VoiceParams *p)
{
    voice *v = calloc(1, sizeof *v);
    if (!v) return 0;
    gs_pcm pcm;
    int rc = gs_decode(path, e->rate, 2, &pcm);
    v->gain = pow(10, p->GainDb / 20);
    v->loop = p->Loop != 0;
    v->fg = 1;
    if (rc == 0 && (v->buf = malloc(sizeof *v->buf))) {
        v->buf->refs = 1; v->buf->data = pcm.data; v->buf->frames = pcm.frames;
        v->state = ST_READY;
        set_region(e, v, p->InS, p->OutS);
        v->fade_in = p->FadeInS; v->fade_out = p->FadeOutS;
        v->pos = clampf(e, v, p->StartS);
        if (v->pos < v->in) v->pos = v->in;   /* never before the region */
    } else {
        if (rc == 0) free(pcm.data);
        v->state = ST_ERROR; v->error = rc ? rc : -2;
    }
    pthread_mutex_lock(&e->mu);
    int id = add(e, v);
    pthread_mutex_unlock(&e->mu);
    if (!id) { buf_unref(v->buf); free(v); }
    return id;
}

/* Locks the engine and finds the voice; the caller unlocks. */
static voice *lock_voice(engine *e, int id)
{
    pthread_mutex_lock(&e->mu);
    return find(e, id);
}

GS_API void gs_voice_play(engine *e, int id, double fadeIn)
{
    voice *v = lock_voice(e, id);
    if (v && (v->state == ST_READY || v->state == ST_PAUSED)) {
        v->state = ST_PLAYING; v->fading_down = 0;
        v->fg = fadeIn > 0 ? 0 : 1;
        fade_to(e, v, 1, fadeIn, CURVE_LINEAR);
    }
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_pause(engine *e, int id)
{
    voice *v = lock_voice(e, id);
    if (v && v->state == ST_PLAYING) v->state = ST_PAUSED;
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_resume(engine *e, int id, double fadeIn)
{
    voice *v = lock_voice(e, id);
    if (v && v->state == ST_PAUSED) {
        v->state = ST_PLAYING;
        if (fadeIn > 0) { v->fg = 0; fade_to(e, v, 1, fadeIn, CURVE_LINEAR); }
    }
    pthread_mutex_unlock(&e->mu);
}

/* From the gain it has now down to silence; then it ends with the fade reason. */
GS_API void gs_voice_fade_out(engine *e, int id, double seconds, int curve)
{
    voice *v = lock_voice(e, id);
    if (v && (v->state == ST_PLAYING || v->state == ST_PAUSED)) {
        v->state = ST_PLAYING; v->fading_down = 1;
        fade_to(e, v, 0, seconds, curve);
        if (!v->f_len) end_voice(v, END_FADE);
    }
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_cancel_fade(engine *e, int id, double seconds)
{
    voice *v = lock_voice(e, id);
    if (v && v->state == ST_PLAYING && v->fading_down) {
        v->fading_down = 0;
        fade_to(e, v, 1, seconds, CURVE_LINEAR);
    }
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_stop(engine *e, int id)
{
    voice *v = lock_voice(e, id);
    if (v && (v->state == ST_READY || v->state == ST_PLAYING || v->state == ST_PAUSED))
        end_voice(v, END_STOP);
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_release(engine *e, int id)
{
    pthread_mutex_lock(&e->mu);
    for (int i = 0; i < e->nv; i++)
        if (e->v[i]->id == id) {
            buf_unref(e->v[i]->buf);
            free(e->v[i]);
            e->v[i] = e->v[--e->nv];
            break;
        }
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_seek(engine *e, int id, double seconds)
{
    voice *v = lock_voice(e, id);
    if (v) v->pos = clampf(e, v, seconds);
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_set_loop(engine *e, int id, int on)
{
    voice *v = lock_voice(e, id);
    if (v) v->loop = on != 0;
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_set_region(engine *e, int id, double inS, double outS)
{
    voice *v = lock_voice(e, id);
    if (v) set_region(e, v, inS, outS);
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_set_fades(engine *e, int id, double fadeIn, double fadeOut)
{
    voice *v = lock_voice(e, id);
    if (v) { v->fade_in = fadeIn; v->fade_out = fadeOut; }
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_set_gain_db(engine *e, int id, double db)
{
    voice *v = lock_voice(e, id);
    if (v) v->gain = pow(10, db / 20);
    pthread_mutex_unlock(&e->mu);
}

/* An id the engine does not hold (never made, or released) reads as all zero: Invalid. */
GS_API void gs_voice_get_info(engine *e, int id, VoiceInfo *info)
{
    memset(info, 0, sizeof *info);
    voice *v = lock_voice(e, id);
    if (v) {
        info->PosS = (double)v->pos / e->rate;
        info->DurS = v->buf ? (double)v->buf->frames / e->rate : 0;
        info->Gain = v->fg;
        info->FadeRemainS = v->f_len ? (double)(v->f_len - v->f_done) / e->rate : 0;
        info->State = v->state;
        info->End = v->end;
        info->FadingDown = v->fading_down;
        info->FollowFired = v->fired;
        info->Loop = v->loop;
        info->Error = v->error;
    }
    pthread_mutex_unlock(&e->mu);
}

/* When v reaches atS (or its end, if sooner), next starts with a crossfade of xfadeS. */
GS_API void gs_voice_follow(engine *e, int id, int next, double atS, double xfadeS)
{
    voice *v = lock_voice(e, id);
    if (v) {
        v->follow = next;
        v->follow_at = (long)(atS * e->rate + 0.5);
        v->follow_x = xfadeS;
        v->fired = 0;
    }
    pthread_mutex_unlock(&e->mu);
}

GS_API void gs_voice_unfollow(engine *e, int id)
{
    voice *v = lock_voice(e, id);
    if (v) v->follow = 0;
    pthread_mutex_unlock(&e->mu);
}

/* Decoded once, at most maxSeconds long (0 = all of it); freed by gs_sample_free once no voice
 * plays it any more. */
GS_API gs_buf *gs_sample_load(engine *e, const char *path, double maxSeconds, double *durationS)
{
    gs_pcm pcm;
    *durationS = 0;
    if (gs_decode(path, e->rate, 2, &pcm) != 0) return NULL;
    gs_buf *b = malloc(sizeof *b);
    if (!b) { free(pcm.data); return NULL; }
    long cap = (long)(maxSeconds * e->rate);
    if (maxSeconds > 0 && pcm.frames > cap) {
        pcm.frames = cap > 0 ? cap : 1;
        float *d = realloc(pcm.data, pcm.frames * 2 * sizeof(float));
        if (d) pcm.data = d;
    }
    b->refs = 1; b->data = pcm.data; b->frames = pcm.frames;
    *durationS = (double)b->frames / e->rate;
    return b;
}

GS_API void gs_sample_free(gs_buf *s) { buf_unref(s); }

/* An effect voice: plays at once, the whole sample, not under the duck. */
GS_API int gs_sample_play(engine *e, gs_buf *s, double gainDb)
{
    if (!s) return 0;
    voice *v = calloc(1, sizeof *v);
    if (!v) return 0;
    __atomic_add_fetch(&s->refs, 1, __ATOMIC_ACQ_REL);
    v->buf = s; v->fx = 1; v->state = ST_PLAYING; v->fg = 1;
    v->gain = pow(10, gainDb / 20);
    pthread_mutex_lock(&e->mu);
    int id = add(e, v);
    pthread_mutex_unlock(&e->mu);
    if (!id) { buf_unref(s); free(v); }
    return id;
}
