/* Stand-in for rnnoise, the native noise-suppression library behind the client's standard noise
 * filter (MicrophoneProcessor), which no registry here serves. Built with gcc beside the tests as
 * librnnoise.so. It has no neural network: each state follows the noise floor it measures (it drops
 * at once to a quieter frame and rises slowly) and attenuates what stays near that floor. Frames are
 * 480 samples of floats on the 16-bit scale. */
#include <math.h>
#include <stdlib.h>

#define FRAME_SIZE 480

typedef struct
{
    float floor; /* RMS of the noise floor */
    float gain;  /* gain applied at the end of the last frame */
} DenoiseState;

int rnnoise_get_frame_size(void) { return FRAME_SIZE; }

DenoiseState *rnnoise_create(void *model)
{
    DenoiseState *st = malloc(sizeof *st);
    (void)model;
    if (st)
    {
        st->floor = 30.f;
        st->gain = 1.f;
    }
    return st;
}

void rnnoise_destroy(DenoiseState *st) { free(st); }

/* out and in may be the same buffer. Returns the probability that the frame holds voice. */
float rnnoise_process_frame(DenoiseState *st, float *out, const float *in)
{
    double energy = 0;
    for (int i = 0; i < FRAME_SIZE; i++) energy += (double)in[i] * in[i];
    float level = (float)sqrt(energy / FRAME_SIZE);
    /* Rising 2 % a frame (about 17 dB a second), the floor follows steady sound but not speech,
     * whose pauses bring it down again. */
    st->floor = level < st->floor ? fmaxf(level, 1.f) : st->floor * 1.02f;
    float ratio = st->floor / fmaxf(level, 1e-3f);
    /* Power subtraction of the floor, attenuating by 20 dB at most. */
    float target = fmaxf(0.1f, 1.f - ratio * ratio);
    /* The gain moves across the frame so that no step is heard. */
    for (int i = 0; i < FRAME_SIZE; i++) out[i] = in[i] * (st->gain + (target - st->gain) * (i + 1) / FRAME_SIZE);
    st->gain = target;
    return fminf(1.f, fmaxf(0.f, 1.f - ratio));
}
