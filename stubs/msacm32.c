/*
 * Stand-in for Windows' Msacm32.dll (the ACM codec manager), loaded by Mono as libMsacm32.so.
 * It holds only what NAudio's Mp3FileReader calls to open an MP3 and read its length:
 * acmFormatSuggest, acmStreamOpen, acmStreamSize and acmStreamClose. It decodes nothing.
 */
#include <stdlib.h>

#include "mmsystem.h"

typedef struct
{
    uint32_t sourceBytesPerSec;
    uint32_t destBytesPerSec;
} AcmStream;

/* The suggestion for any source is 16-bit PCM at its rate and channel count. */
int acmFormatSuggest(void *driver, const WAVEFORMATEX *source, WAVEFORMATEX *dest, uint32_t destSize, uint32_t flags)
{
    if (source == NULL || dest == NULL || destSize < sizeof(WAVEFORMATEX) - 2)
        return MMSYSERR_INVALPARAM;
    dest->wFormatTag = WAVE_FORMAT_PCM;
    dest->nChannels = source->nChannels;
    dest->nSamplesPerSec = source->nSamplesPerSec;
    dest->wBitsPerSample = 16;
    dest->nBlockAlign = source->nChannels * 2;
    dest->nAvgBytesPerSec = source->nSamplesPerSec * dest->nBlockAlign;
    if (destSize >= sizeof(WAVEFORMATEX))
        dest->cbSize = 0;
    return MMSYSERR_NOERROR;
}

int acmStreamOpen(void **stream, void *driver, const WAVEFORMATEX *source, const WAVEFORMATEX *dest,
    void *filter, void *callback, void *instance, uint32_t flags)
{
    if (stream == NULL || source == NULL || dest == NULL)
        return MMSYSERR_INVALPARAM;
    AcmStream *s = malloc(sizeof(AcmStream));
    if (s == NULL)
        return MMSYSERR_NOMEM;
    s->sourceBytesPerSec = source->nAvgBytesPerSec ? source->nAvgBytesPerSec : 1;
    s->destBytesPerSec = dest->nAvgBytesPerSec;
    *stream = s;
    return MMSYSERR_NOERROR;
}

/* Output size for an input size, scaled by the two formats' byte rates, with one spare MP3
 * frame of 1152 stereo 16-bit samples. */
int acmStreamSize(void *stream, uint32_t inputSize, uint32_t *outputSize, uint32_t flags)
{
    AcmStream *s = stream;
    if (s == NULL || outputSize == NULL)
        return MMSYSERR_INVALHANDLE;
    *outputSize = (uint32_t)((uint64_t)inputSize * s->destBytesPerSec / s->sourceBytesPerSec) + 1152 * 4;
    return MMSYSERR_NOERROR;
}

int acmStreamClose(void *stream, uint32_t flags)
{
    if (stream == NULL)
        return MMSYSERR_INVALHANDLE;
    free(stream);
    return MMSYSERR_NOERROR;
}
