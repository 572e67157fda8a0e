/* Stand-in for the maker's native audio engine gsaudio, which is not in this repository.
 * Analysis from the decoded samples (duration, ITU-R BS.1770 integrated loudness, peak, leading
 * silence, waveform), the title tag through ffprobe, and the sound of a video through ffmpeg. */
#define _GNU_SOURCE
#include "gs_internal.h"

#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { double DurationS, Lufs, TruePeakDb, SilenceHeadS; int SampleRate, Channels; } AnalysisResult;

#define SILENCE_DB (-60.0)   /* below this every channel counts as silence */
#define NO_LOUDNESS (-70.0)  /* nothing above the absolute gate */

/* One biquad of the K-weighting filter. */
typedef struct { double b0, b1, b2, a1, a2; } biquad;

/* ITU-R BS.1770 integrated loudness: K-weighting (shelf + high-pass, coefficients derived for
 * the file's rate), 400 ms blocks every 100 ms, absolute gate -70 LUFS, relative gate -10 LU. */
static double loudness(const gs_pcm *a, volatile int *cancel)
{
    double K = tan(M_PI * 1681.974450955533 / a->rate), Q = 0.7071752369554196;
    double Vh = pow(10, 3.999843853973347 / 20), Vb = pow(Vh, 0.4996667741545416), d = 1 + K / Q + K * K;
    biquad shelf = { (Vh + Vb * K / Q + K * K) / d, 2 * (K * K - Vh) / d, (Vh - Vb * K / Q + K * K) / d,
                     2 * (K * K - 1) / d, (1 - K / Q + K * K) / d };
    K = tan(M_PI * 38.13547087602444 / a->rate); Q = 0.5003270373238773; d = 1 + K / Q + K * K;
    biquad hp = { 1, -2, 1, 2 * (K * K - 1) / d, (1 - K / Q + K * K) / d };

    int ch = a->channels;
    long step = a->rate / 10, nseg = a->frames / step;   /* 100 ms segments */
    if (nseg < 4) return NO_LOUDNESS;
    double *seg = calloc(nseg, sizeof *seg), (*z)[4] = calloc(ch, sizeof *z);
    if (!seg || !z) { free(seg); free(z); return NO_LOUDNESS; }
    for (int c = 0; c < ch; c++) {
        /* 5.1 (L R C LFE Ls Rs): the LFE is left out, the surrounds weigh 1.41. */
        double w = ch == 6 ? (c == 3 ? 0 : c >= 4 ? 1.41 : 1) : 1;
        double *s = z[c];
        for (long i = 0; i < nseg * step; i++) {
            double x = a->data[i * ch + c];
            double y = shelf.b0 * x + s[0];
            s[0] = shelf.b1 * x - shelf.a1 * y + s[1];
            s[1] = shelf.b2 * x - shelf.a2 * y;
            double u = hp.b0 * y + s[2];
            s[2] = hp.b1 * y - hp.a1 * u + s[3];
            s[3] = hp.b2 * y - hp.a2 * u;
            seg[i / step] += w * u * u;
        }
        if (cancel && *cancel) { free(seg); free(z); return NAN; }
    }
    long nb = nseg - 3;
    double *blk = malloc(nb * sizeof *blk), sum = 0, gated = 0;
    long n = 0;
    for (long j = 0; blk && j < nb; j++) {
        blk[j] = (seg[j] + seg[j + 1] + seg[j + 2] + seg[j + 3]) / (4.0 * step);
        if (-0.691 + 10 * log10(blk[j]) > -70) { sum += blk[j]; n++; }
    }
    double out = NO_LOUDNESS;
    if (n > 0) {
        double rel = -0.691 + 10 * log10(sum / n) - 10;
        n = 0;
        for (long j = 0; j < nb; j++) {
            double l = -0.691 + 10 * log10(blk[j]);
            if (l > -70 && l > rel) { gated += blk[j]; n++; }
        }
        if (n > 0) out = -0.691 + 10 * log10(gated / n);
    }
    free(seg); free(z); free(blk);
    return out;
}

/* Returns 0, -1 (cannot read), -2 (cannot decode) or -3 (cancelled). */
GS_API int gs_analyze_file(const char *path, AnalysisResult *r, float *wave, int points, volatile int *cancel)
{
    memset(r, 0, sizeof *r);
    gs_pcm a;
    int rc = gs_decode(path, 0, 0, &a);
    if (rc != 0) return rc;
    int ch = a.channels;
    long total = a.frames * ch, head = -1;
    double peak = 0, thr = pow(10, SILENCE_DB / 20);
    for (long i = 0; i < total; i++) {
        double x = fabs(a.data[i]);
        if (x > peak) peak = x;
        if (head < 0 && x > thr) head = i / ch;
    }
    r->DurationS = (double)a.frames / a.rate;
    r->SampleRate = a.rate;
    r->Channels = ch;
    r->TruePeakDb = 20 * log10(peak > 1e-10 ? peak : 1e-10);   /* sample peak; -200 dB for digital silence */
    r->SilenceHeadS = head < 0 ? r->DurationS : (double)head / a.rate;
    /* Waveform: the peak of each stretch of the file, 0..1. */
    for (int p = 0; wave && p < points; p++) {
        long f0 = (long)((double)a.frames * p / points), f1 = (long)((double)a.frames * (p + 1) / points);
        if (f1 <= f0) f1 = f0 + 1;
        double m = 0;
        for (long i = f0 * ch; i < f1 * ch && i < total; i++)
            if (fabs(a.data[i]) > m) m = fabs(a.data[i]);
        wave[p] = (float)(m > 1 ? 1 : m);
    }
    r->Lufs = loudness(&a, cancel);
    free(a.data);
    if (isnan(r->Lufs)) { memset(r, 0, sizeof *r); return -3; }
    return 0;
}

/* Length of the title tag (format or stream tag); 0 when there is none. */
GS_API int gs_read_title(const char *path, char *buf, int cap)
{
    if (buf && cap > 0) buf[0] = 0;
    char *argv[] = { "ffprobe", "-v", "error", "-show_entries", "format_tags=title:stream_tags=title",
                     "-of", "default=nw=1:nk=1", (char *)path, NULL };
    char *out = NULL;
    int n = 0;
    if (gs_run(argv, &out, NULL) == 0 && out) {
        char *t = out;
        while (*t == '\n' || *t == '\r') t++;   /* the first non-empty line */
        n = (int)strcspn(t, "\r\n");
        if (buf && cap > 0) {
            int m = n < cap - 1 ? n : cap - 1;
            memcpy(buf, t, m);
            buf[m] = 0;
        }
    }
    free(out);
    return n;
}

/* The first audio stream of a video into dst (.m4a): copied when it is AAC, else encoded to
 * AAC. -9 when the video has no sound, -1 when src cannot be read, -2 when ffmpeg fails. */
GS_API int gs_extract_audio(const char *src, const char *dst)
{
    if (access(src, R_OK) != 0) return -1;
    char *probe[] = { "ffprobe", "-v", "error", "-select_streams", "a:0", "-show_entries", "stream=codec_name",
                      "-of", "default=nw=1:nk=1", (char *)src, NULL };
    char *codec = NULL;
    if (gs_run(probe, &codec, NULL) != 0 || !codec) { free(codec); return -2; }
    codec[strcspn(codec, "\r\n")] = 0;
    if (!*codec) { free(codec); return -9; }
    int copy = strcmp(codec, "aac") == 0;
    free(codec);
    char *argv[] = { "ffmpeg", "-v", "error", "-nostdin", "-y", "-i", (char *)src, "-map", "0:a:0", "-vn",
                     "-c:a", copy ? "copy" : "aac", "-b:a", "192k", (char *)dst, NULL };   /* the rate is ignored by copy */
    if (gs_run(argv, NULL, NULL) != 0) { unlink(dst); return -2; }
    return 0;
}
