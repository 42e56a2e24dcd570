/*
 * Stand-in for the native BASS audio library (libbass.so), which no registry here serves.
 * It exports only the BASS functions that AIStreamEngine calls, with bass.h's signatures, and does
 * their work: file streams decode to 32-bit float through libsndfile, user-file streams read a
 * float WAV through the caller's callbacks, and STREAMPROC streams pull from the caller.
 * There is no audio device: nothing is played and no BASS_Init is needed; BASS_ChannelGetData
 * pulls any stream's output, with the channel's DX8 parametric EQ effects applied to it.
 */
#include <math.h>
#include <pthread.h>
#include <sndfile.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef uint64_t QWORD;
typedef int BOOL;

#define BASS_OK 0
#define BASS_ERROR_MEM 1
#define BASS_ERROR_FILEOPEN 2
#define BASS_ERROR_HANDLE 5
#define BASS_ERROR_FORMAT 6
#define BASS_ERROR_POSITION 7
#define BASS_ERROR_ILLTYPE 19
#define BASS_ERROR_NOTAVAIL 37
#define BASS_ERROR_FILEFORM 41
#define BASS_ERROR_ENDED 45
#define BASS_FX_DX8_PARAMEQ 7
#define BASS_STREAMPROC_END 0x80000000u
#define MAX_HANDLES 1024
#define FX_HANDLE_BASE 0x10000

typedef DWORD(STREAMPROC)(DWORD handle, void *buffer, DWORD length, void *user);
typedef struct {
    void (*close)(void *user);
    QWORD (*length)(void *user);
    DWORD (*read)(void *buffer, DWORD length, void *user);
    BOOL (*seek)(QWORD offset, void *user);
} BASS_FILEPROCS;
typedef struct {
    DWORD freq, chans, flags, ctype, origres, plugin, sample;
    const char *filename;
} BASS_CHANNELINFO;
typedef struct {
    float fCenter, fBandwidth, fGain;
} BASS_DX8_PARAMEQ;

typedef struct {
    int used;
    DWORD freq, chans;
    SNDFILE *file;          /* a decoded file of frames frames */
    QWORD frames;
    BASS_FILEPROCS procs;   /* a user file: a float WAV whose data starts at header */
    QWORD header;
    STREAMPROC *proc;       /* a STREAMPROC stream */
    int ended;
    void *user;
} Channel;

typedef struct {
    int used;
    DWORD channel;
    int priority;
    double b0, b1, b2, a1, a2;
    double (*history)[4]; /* x1, x2, y1, y2 for each channel */
} Effect;

static Channel channels[MAX_HANDLES];
static Effect effects[MAX_HANDLES];
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static __thread int error_code;

static DWORD fail(int code, DWORD result)
{
    error_code = code;
    return result;
}

static DWORD succeed(DWORD result)
{
    error_code = BASS_OK;
    return result;
}

static DWORD add_channel(const Channel *channel)
{
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!channels[i].used) {
            channels[i] = *channel;
            channels[i].used = 1;
            pthread_mutex_unlock(&table_lock);
            return succeed(i + 1);
        }
    }
    pthread_mutex_unlock(&table_lock);
    return fail(BASS_ERROR_MEM, 0);
}

static Channel *get_channel(DWORD handle)
{
    if (handle < 1 || handle > MAX_HANDLES || !channels[handle - 1].used) {
        error_code = BASS_ERROR_HANDLE;
        return NULL;
    }
    return &channels[handle - 1];
}

DWORD BASS_ErrorGetCode(void)
{
    return error_code;
}

DWORD BASS_StreamCreateFile(BOOL mem, const void *file, QWORD offset, QWORD length, DWORD flags)
{
    Channel channel = {0};
    SF_INFO info = {0};
    channel.file = sf_open(file, SFM_READ, &info);
    if (!channel.file)
        return fail(sf_error(NULL) == SF_ERR_SYSTEM ? BASS_ERROR_FILEOPEN : BASS_ERROR_FILEFORM, 0);
    channel.freq = info.samplerate;
    channel.chans = info.channels;
    channel.frames = info.frames;
    DWORD handle = add_channel(&channel);
    if (!handle)
        sf_close(channel.file);
    return handle;
}

static DWORD little_endian(const unsigned char *p, int bytes)
{
    DWORD value = 0;
    for (int i = bytes - 1; i >= 0; i--)
        value = value << 8 | p[i];
    return value;
}

DWORD BASS_StreamCreateFileUser(DWORD system, DWORD flags, const BASS_FILEPROCS *procs, void *user)
{
    Channel channel = {0};
    channel.procs = *procs;
    channel.user = user;

    unsigned char head[4096];
    DWORD got = procs->read(head, sizeof head, user);
    if (got == (DWORD)-1 || got < 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "WAVE", 4))
        return fail(BASS_ERROR_FILEFORM, 0);
    DWORD format = 0, bits = 0;
    for (DWORD pos = 12; pos + 8 <= got && !channel.header; pos += 8 + little_endian(head + pos + 4, 4)) {
        if (!memcmp(head + pos, "fmt ", 4) && pos + 24 <= got) {
            format = little_endian(head + pos + 8, 2);
            channel.chans = little_endian(head + pos + 10, 2);
            channel.freq = little_endian(head + pos + 12, 4);
            bits = little_endian(head + pos + 22, 2);
        } else if (!memcmp(head + pos, "data", 4)) {
            channel.header = pos + 8;
        }
    }
    if (!channel.header || !channel.freq)
        return fail(BASS_ERROR_FILEFORM, 0);
    if (format != 3 || bits != 32)
        return fail(BASS_ERROR_FORMAT, 0);
    if (got > channel.header)
        procs->seek(channel.header, user);
    return add_channel(&channel);
}

DWORD BASS_StreamCreate(DWORD freq, DWORD chans, DWORD flags, STREAMPROC *proc, void *user)
{
    Channel channel = {0};
    channel.freq = freq;
    channel.chans = chans;
    channel.proc = proc;
    channel.user = user;
    return add_channel(&channel);
}

BOOL BASS_StreamFree(DWORD handle)
{
    Channel *channel = get_channel(handle);
    if (!channel)
        return 0;
    if (channel->file)
        sf_close(channel->file);
    else if (!channel->proc)
        channel->procs.close(channel->user);
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (effects[i].used && effects[i].channel == handle) {
            free(effects[i].history);
            effects[i].used = 0;
        }
    }
    channel->used = 0;
    pthread_mutex_unlock(&table_lock);
    return succeed(1);
}

BOOL BASS_ChannelGetInfo(DWORD handle, BASS_CHANNELINFO *info)
{
    Channel *channel = get_channel(handle);
    if (!channel)
        return 0;
    memset(info, 0, sizeof *info);
    info->freq = channel->freq;
    info->chans = channel->chans;
    return succeed(1);
}

/* mode: only BASS_POS_BYTE is known. */
QWORD BASS_ChannelGetLength(DWORD handle, DWORD mode)
{
    Channel *channel = get_channel(handle);
    if (!channel)
        return (QWORD)-1;
    if (channel->file) {
        error_code = BASS_OK;
        return channel->frames * channel->chans * 4;
    }
    if (channel->proc) {
        error_code = BASS_ERROR_NOTAVAIL;
        return (QWORD)-1;
    }
    error_code = BASS_OK;
    return channel->procs.length(channel->user) - channel->header;
}

BOOL BASS_ChannelSetPosition(DWORD handle, QWORD pos, DWORD mode)
{
    Channel *channel = get_channel(handle);
    if (!channel)
        return 0;
    if (channel->proc)
        return fail(BASS_ERROR_NOTAVAIL, 0);
    BOOL moved = channel->file ? sf_seek(channel->file, pos / (channel->chans * 4), SEEK_SET) >= 0
                               : channel->procs.seek(channel->header + pos, channel->user);
    return moved ? succeed(1) : fail(BASS_ERROR_POSITION, 0);
}

static void apply_effects(DWORD handle, Channel *channel, float *data, DWORD frames)
{
    int order[MAX_HANDLES], count = 0;
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (effects[i].used && effects[i].channel == handle) {
            int at = count++;
            for (; at > 0 && effects[order[at - 1]].priority < effects[i].priority; at--)
                order[at] = order[at - 1];
            order[at] = i;
        }
    }
    for (int e = 0; e < count; e++) {
        Effect *fx = &effects[order[e]];
        for (DWORD i = 0; i < frames; i++) {
            for (DWORD c = 0; c < channel->chans; c++) {
                double *h = fx->history[c], x = data[i * channel->chans + c];
                double y = fx->b0 * x + fx->b1 * h[0] + fx->b2 * h[1] - fx->a1 * h[2] - fx->a2 * h[3];
                h[1] = h[0];
                h[0] = x;
                h[3] = h[2];
                h[2] = y;
                data[i * channel->chans + c] = (float)y;
            }
        }
    }
}

DWORD BASS_ChannelGetData(DWORD handle, void *buffer, DWORD length)
{
    Channel *channel = get_channel(handle);
    if (!channel)
        return (DWORD)-1;
    DWORD frame = channel->chans * 4, got;
    if (channel->file) {
        sf_count_t wanted = length / frame, frames = wanted ? sf_readf_float(channel->file, buffer, wanted) : 0;
        if (wanted && frames <= 0)
            return fail(BASS_ERROR_ENDED, (DWORD)-1);
        got = frames * frame;
    } else if (channel->proc) {
        if (channel->ended)
            return fail(BASS_ERROR_ENDED, (DWORD)-1);
        got = channel->proc(handle, buffer, length, channel->user);
        if (got & BASS_STREAMPROC_END) {
            channel->ended = 1;
            got &= ~BASS_STREAMPROC_END;
            if (!got)
                return fail(BASS_ERROR_ENDED, (DWORD)-1);
        }
    } else {
        got = channel->procs.read(buffer, length, channel->user);
        if (got == (DWORD)-1)
            return fail(BASS_ERROR_ENDED, (DWORD)-1);
    }
    apply_effects(handle, channel, buffer, got / frame);
    return succeed(got);
}

DWORD BASS_ChannelSetFX(DWORD handle, DWORD type, int priority)
{
    Channel *channel = get_channel(handle);
    if (!channel)
        return 0;
    if (type != BASS_FX_DX8_PARAMEQ)
        return fail(BASS_ERROR_ILLTYPE, 0);
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!effects[i].used) {
            Effect fx = {1, handle, priority, 1, 0, 0, 0, 0, calloc(channel->chans, sizeof *fx.history)};
            effects[i] = fx;
            pthread_mutex_unlock(&table_lock);
            return succeed(FX_HANDLE_BASE + i + 1);
        }
    }
    pthread_mutex_unlock(&table_lock);
    return fail(BASS_ERROR_MEM, 0);
}

BOOL BASS_ChannelRemoveFX(DWORD handle, DWORD fx)
{
    DWORD i = fx - FX_HANDLE_BASE - 1;
    pthread_mutex_lock(&table_lock);
    if (i >= MAX_HANDLES || !effects[i].used || effects[i].channel != handle) {
        pthread_mutex_unlock(&table_lock);
        return fail(BASS_ERROR_HANDLE, 0);
    }
    free(effects[i].history);
    effects[i].used = 0;
    pthread_mutex_unlock(&table_lock);
    return succeed(1);
}

/* A peaking EQ biquad: centre in Hz, bandwidth in semitones, gain in dB. */
BOOL BASS_FXSetParameters(DWORD handle, const void *params)
{
    DWORD i = handle - FX_HANDLE_BASE - 1;
    if (i >= MAX_HANDLES || !effects[i].used)
        return fail(BASS_ERROR_HANDLE, 0);
    const BASS_DX8_PARAMEQ *eq = params;
    Effect *fx = &effects[i];
    double w0 = 2 * M_PI * eq->fCenter / channels[fx->channel - 1].freq, A = pow(10, eq->fGain / 40);
    double alpha = sin(w0) * sinh(log(2) / 2 * (eq->fBandwidth / 12) * w0 / sin(w0)), a0 = 1 + alpha / A;
    fx->b0 = (1 + alpha * A) / a0;
    fx->b1 = fx->a1 = -2 * cos(w0) / a0;
    fx->b2 = (1 - alpha * A) / a0;
    fx->a2 = (1 - alpha / A) / a0;
    return succeed(1);
}
