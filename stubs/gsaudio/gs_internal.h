/* Stand-in for the maker's native audio engine gsaudio, which is not in this repository.
 * Shared declarations of the stand-in's own files: decoded PCM and the helper that runs ffmpeg. */
#ifndef GS_INTERNAL_H
#define GS_INTERNAL_H

#include <stddef.h>

#define GS_API __attribute__((visibility("default")))

/* Decoded audio: interleaved float frames. */
typedef struct {
    float *data;
    long frames;
    int channels;
    int rate;
} gs_pcm;

/* Decodes path; rate/channels 0 keep the file's own, else it is converted to them.
 * Returns 0, -1 when the file cannot be read, -2 when it cannot be decoded. */
int gs_decode(const char *path, int rate, int channels, gs_pcm *out);

/* Runs argv (PATH lookup), stdout into *out (malloc'd, NUL-terminated, may be NULL), stderr
 * dropped. Returns the exit status, or -1 when it could not run. */
int gs_run(char *const argv[], char **out, size_t *len);

#endif
