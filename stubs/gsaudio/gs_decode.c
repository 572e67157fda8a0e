/* Stand-in for the maker's native audio engine gsaudio, which is not in this repository.
 * Decoding: WAV (PCM 16/24/32 bit, float 32/64) is read here; every other format goes through
 * ffmpeg, which hands back a float WAV on a pipe. Also the helper that runs ffmpeg/ffprobe. */
#define _GNU_SOURCE
#include "gs_internal.h"

#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

int gs_run(char *const argv[], char **out, size_t *len)
{
    int fd[2];
    if (out) *out = NULL;
    if (len) *len = 0;
    if (pipe2(fd, O_CLOEXEC) != 0) return -1;
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_adddup2(&fa, fd[1], 1);
    posix_spawn_file_actions_addopen(&fa, 2, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", O_RDONLY, 0);
    pid_t pid;
    int rc = posix_spawnp(&pid, argv[0], &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    close(fd[1]);
    if (rc != 0) { close(fd[0]); return -1; }

    size_t n = 0, cap = 1 << 16;
    char *buf = malloc(cap + 1);
    for (;;) {
        if (buf && n == cap) {
            char *nb = realloc(buf, cap * 2 + 1);
            if (!nb) { free(buf); buf = NULL; }
            else { buf = nb; cap *= 2; }
        }
        char sink[4096];
        ssize_t r = buf ? read(fd[0], buf + n, cap - n) : read(fd[0], sink, sizeof sink);
        if (r <= 0) break;
        if (buf) n += (size_t)r;
    }
    close(fd[0]);
    int st;
    while (waitpid(pid, &st, 0) < 0) { }
    if (buf) buf[n] = 0;
    if (out) *out = buf; else free(buf);
    if (len) *len = n;
    if (!buf) return -1;
    return WIFEXITED(st) ? WEXITSTATUS(st) : -1;
}

static unsigned rd16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t rd32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* RIFF/WAVE in memory into float frames. A data size past the end (a pipe writes 0xFFFFFFFF)
 * runs to the end. */
static int parse_wav(const unsigned char *b, size_t n, gs_pcm *o)
{
    if (n < 12 || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4)) return -2;
    unsigned fmt = 0, ch = 0, bits = 0;
    uint32_t rate = 0;
    size_t p = 12;
    while (p + 8 <= n) {
        uint32_t sz = rd32(b + p + 4);
        const unsigned char *c = b + p + 8;
        if (!memcmp(b + p, "fmt ", 4) && sz >= 16 && sz <= n - p - 8) {
            fmt = rd16(c); ch = rd16(c + 2); rate = rd32(c + 4); bits = rd16(c + 14);
            if (fmt == 0xFFFE && sz >= 26) fmt = rd16(c + 24);   /* WAVE_FORMAT_EXTENSIBLE: sub-format */
        } else if (!memcmp(b + p, "data", 4)) {
            int ok = ch > 0 && rate > 0 && ((fmt == 1 && (bits == 16 || bits == 24 || bits == 32)) ||
                                            (fmt == 3 && (bits == 32 || bits == 64)));
            if (!ok) return -2;
            size_t avail = n - p - 8, len = sz < avail ? sz : avail;
            size_t bps = bits / 8, frames = len / (bps * ch);
            float *d = malloc((frames ? frames : 1) * ch * sizeof(float));
            if (!d) return -2;
            for (size_t i = 0; i < frames * ch; i++) {
                const unsigned char *s = c + i * bps;
                float v;
                if (fmt == 3 && bits == 32) { float f; memcpy(&f, s, 4); v = f; }
                else if (fmt == 3) { double f; memcpy(&f, s, 8); v = (float)f; }
                else if (bits == 16) v = (int16_t)rd16(s) / 32768.0f;
                else if (bits == 24) v = (int32_t)((uint32_t)s[0] << 8 | (uint32_t)s[1] << 16 | (uint32_t)s[2] << 24) / 2147483648.0f;
                else v = (int32_t)rd32(s) / 2147483648.0f;
                d[i] = v;
            }
            o->data = d; o->frames = (long)frames; o->channels = (int)ch; o->rate = (int)rate;
            return 0;
        }
        if ((size_t)sz > n - p - 8) break;
        p += 8 + (size_t)sz + (sz & 1);
    }
    return -2;
}

/* Channel count and rate changed in place: mono goes to every channel, otherwise the first
 * channels are kept; the rate by linear interpolation. */
static int convert(gs_pcm *a, int rate, int channels)
{
    if (channels <= 0) channels = a->channels;
    if (rate <= 0) rate = a->rate;
    if (channels == a->channels && rate == a->rate) return 0;
    long frames = (long)((double)a->frames * rate / a->rate);
    float *d = malloc((frames ? frames : 1) * channels * sizeof(float));
    if (!d) return -2;
    double step = (double)a->rate / rate;
    for (long i = 0; i < frames; i++) {
        double x = i * step;
        long k = (long)x;
        double f = x - k;
        long k2 = k + 1 < a->frames ? k + 1 : k;
        for (int c = 0; c < channels; c++) {
            int sc = a->channels == 1 ? 0 : (c < a->channels ? c : -1);
            float v0 = sc < 0 ? 0 : a->data[k * a->channels + sc];
            float v1 = sc < 0 ? 0 : a->data[k2 * a->channels + sc];
            d[i * channels + c] = (float)(v0 + (v1 - v0) * f);
        }
    }
    free(a->data);
    a->data = d; a->frames = frames; a->channels = channels; a->rate = rate;
    return 0;
}

/* The whole file, only when it starts as RIFF/WAVE. */
static int read_wav_file(const char *path, unsigned char **buf, size_t *n)
{
    FILE *f = fopen(path, "rb");
    if (!f) return -1;
    size_t cap = 1 << 16, len = 0;
    unsigned char *b = malloc(cap);
    size_t r = b ? fread(b, 1, 12, f) : 0;
    if (!b || r < 12 || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4)) { free(b); fclose(f); return -2; }
    len = r;
    while (b && (r = fread(b + len, 1, cap - len, f)) > 0) {
        len += r;
        if (len == cap) {
            unsigned char *nb = realloc(b, cap *= 2);
            if (!nb) { free(b); b = NULL; }
            else b = nb;
        }
    }
    fclose(f);
    if (!b) return -1;
    *buf = b; *n = len;
    return 0;
}

int gs_decode(const char *path, int rate, int channels, gs_pcm *out)
{
    memset(out, 0, sizeof *out);
    if (!path || access(path, R_OK) != 0) return -1;
    unsigned char *b = NULL;
    size_t n = 0;
    int rc = -2;
    if (read_wav_file(path, &b, &n) == 0) rc = parse_wav(b, n, out);
    free(b);
    if (rc != 0) {
        /* Not a WAV this reads: ffmpeg decodes the first audio stream to float WAV. */
        char ar[16], ac[16];
        snprintf(ar, sizeof ar, "%d", rate);
        snprintf(ac, sizeof ac, "%d", channels);
        char *argv[20] = { "ffmpeg", "-v", "error", "-nostdin", "-i", (char *)path, "-map", "0:a:0", "-vn",
                           "-c:a", "pcm_f32le" };
        int k = 11;
        if (rate > 0) { argv[k++] = "-ar"; argv[k++] = ar; }
        if (channels > 0) { argv[k++] = "-ac"; argv[k++] = ac; }
        argv[k++] = "-f"; argv[k++] = "wav"; argv[k++] = "pipe:1"; argv[k] = NULL;
        char *o = NULL;
        size_t len = 0;
        int st = gs_run(argv, &o, &len);
        rc = st == 0 && o ? parse_wav((unsigned char *)o, len, out) : -2;
        free(o);
    }
    if (rc == 0 && out->frames <= 0) { free(out->data); memset(out, 0, sizeof *out); rc = -2; }
    if (rc == 0 && convert(out, rate, channels) != 0) { free(out->data); memset(out, 0, sizeof *out); rc = -2; }
    return rc;
}
