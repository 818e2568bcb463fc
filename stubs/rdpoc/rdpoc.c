/*
 * Stand-in for rdpoc.dll, the native screen capture, H.264 encoder and viewer of the product
 * (ABI: Native.cs, Dxgi.cs, Encoder.cs, Viewer.cs, PresentedFrame.cs), for the Linux build.
 * Not a capturer or codec: it offers two synthetic outputs, produces 60 synthetic frames a second,
 * "encodes" each one as a self-describing packet (header with size, frame number and an FNV-1a
 * checksum over a payload sized from the bitrate, keyframes larger), and its viewer checks every
 * packet, waits for a keyframe after a loss, and counts and records what it presents.
 * rd_stub_inject is the stand-in's own hook for tests: 1 = every capture loses access once
 * (as on a desktop switch), 2 = hardware encoders report busy, 3 = they stop being busy.
 */
#define _GNU_SOURCE
#include <stdatomic.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define RD_OK 0
#define RD_E_INVALID_ARG -1
#define RD_E_UNSUPPORTED -2
#define RD_E_ACCESS_LOST -3
#define RD_E_BUFFER_TOO_SMALL -5
#define RD_E_TIMEOUT -6

typedef struct { uint32_t StructSize, AdapterIndex, OutputIndex, ConvertNv12; } CaptureOptions;
typedef struct { uint32_t StructSize, Method, Width, Height, DxgiFormat, ConvertEnabled, Reserved0, Reserved1; } CaptureInfo;
typedef struct {
    uint32_t StructSize, Width, Height, ImageUpdated; uint64_t FrameNumber;
    uint32_t AccumulatedFrames, DirtyRectCount, MoveRectCount, PointerVisible;
    double WaitMs, PresentToAcquireMs, CopyConvertMs;
} FrameInfo;
typedef struct {
    uint32_t StructSize, AdapterIndex, OutputIndex; int32_t Left, Top, Right, Bottom;
    uint32_t Rotation, AttachedToDesktop; uint8_t DeviceName[64];
} OutputInfo;
typedef struct { uint32_t StructSize, BitrateKbps, Fps, GopFrames, PreferHardware, Reserved; } EncoderOptions;
typedef struct { uint32_t StructSize, Keyframe; uint64_t TimestampUs; uint32_t Size, Reserved; double EncodeMs; } EncodedFrame;
typedef struct { uint32_t StructSize, Hardware, GpuInput, AsyncMft, Width, Height, LowLatencySet, CbrSet; char Name[128]; } EncoderInfo;
typedef struct { uint32_t StructSize, Vsync; void *Hwnd; } ViewerOptions;
typedef struct {
    uint32_t StructSize, State; uint64_t FramesReceived, FramesDecoded, FramesPresented, FramesDropped;
    uint32_t VideoWidth, VideoHeight, TargetWidth, TargetHeight, NeedKeyframe, GpuDecode;
    double DecodeMsAvg, FpsPresented; int32_t LastResult; uint32_t Reserved;
} ViewerStats;
typedef struct { uint64_t FrameId, ReceivedUs, PresentedUs; double DecodeMs; } PresentedFrame;

_Static_assert(sizeof(CaptureOptions) == 16 && sizeof(CaptureInfo) == 32 && sizeof(FrameInfo) == 64
    && sizeof(OutputInfo) == 100 && sizeof(EncoderOptions) == 24 && sizeof(EncodedFrame) == 32
    && sizeof(EncoderInfo) == 160 && sizeof(ViewerOptions) == 16 && sizeof(ViewerStats) == 88
    && sizeof(PresentedFrame) == 32, "ABI sizes");

#define HEADER 44
#define MAGIC 0x4B504452u /* "RDPK" */
#define MAX_PENDING 8
#define MAX_PRESENTED 256

static const struct { int32_t l, t, r, b; const char *name; } g_outputs[] = {
    { 0, 0, 1920, 1080, "\\\\.\\DISPLAY1" },
    { 1920, 0, 3200, 1024, "\\\\.\\DISPLAY2" },
};
#define NOUTPUTS (sizeof g_outputs / sizeof g_outputs[0])

static atomic_long g_live;
static atomic_int g_lose_gen, g_hw_busy;
static __thread char t_error[256];

static int fail(int rc, const char *what) { snprintf(t_error, sizeof t_error, "%s", what); return rc; }

static uint64_t now_us(void) {
    struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000000u + (uint64_t)t.tv_nsec / 1000u;
}

static uint32_t fnv1a(const uint8_t *p, size_t n) {
    uint32_t h = 2166136261u;
    while (n--) { h ^= *p++; h *= 16777619u; }
    return h;
}

static void put32(uint8_t *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (uint8_t)(v >> (8 * i)); }
static void put64(uint8_t *p, uint64_t v) { for (int i = 0; i < 8; i++) p[i] = (uint8_t)(v >> (8 * i)); }
static uint32_t get32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* ---- general --------------------------------------------------------------------------------- */

int64_t rd_debug_live_objects(void) { return atomic_load(&g_live); }

int rd_get_api_version(uint32_t *major, uint32_t *minor) {
    if (!major || !minor) return RD_E_INVALID_ARG;
    *major = 0; *minor = 4;
    return RD_OK;
}

int rd_get_last_error(char *buf, size_t cap, size_t *needed) {
    size_t n = t_error[0] ? strlen(t_error) + 1 : 0;
    if (needed) *needed = n;
    if (buf && cap >= n && n) memcpy(buf, t_error, n);
    return RD_OK;
}

void rd_stub_inject(int kind) {
    if (kind == 1) atomic_fetch_add(&g_lose_gen, 1);
    else if (kind == 2 || kind == 3) atomic_store(&g_hw_busy, kind == 2);
}

int rd_enum_outputs(OutputInfo *items, uint32_t cap, uint32_t *count) {
    if (!count) return RD_E_INVALID_ARG;
    uint32_t n = 0;
    for (; items && n < cap && n < NOUTPUTS; n++) {
        if (items[n].StructSize != sizeof(OutputInfo)) return fail(RD_E_INVALID_ARG, "OutputInfo.StructSize");
        OutputInfo *o = &items[n];
        memset((uint8_t *)o + 4, 0, sizeof *o - 4);
        o->OutputIndex = n; o->Left = g_outputs[n].l; o->Top = g_outputs[n].t;
        o->Right = g_outputs[n].r; o->Bottom = g_outputs[n].b; o->Rotation = 1; o->AttachedToDesktop = 1;
        for (int i = 0; g_outputs[n].name[i] && i < 31; i++) o->DeviceName[2 * i] = (uint8_t)g_outputs[n].name[i]; /* UTF-16LE */
    }
    *count = items ? n : NOUTPUTS;
    return RD_OK;
}

/* ---- capture --------------------------------------------------------------------------------- */

typedef struct { uint32_t output, width, height, pipeline; uint64_t frames, next_us; int lost, lose_seen; } capture;

int rd_capture_create(const CaptureOptions *o, void **out) {
    if (!o || !out || o->StructSize != sizeof *o) return fail(RD_E_INVALID_ARG, "CaptureOptions");
    if (o->AdapterIndex != 0 || o->OutputIndex >= NOUTPUTS) return fail(RD_E_INVALID_ARG, "böyle bir çıkış yok");
    capture *c = calloc(1, sizeof *c);
    if (!c) return fail(RD_E_UNSUPPORTED, "bellek");
    c->output = o->OutputIndex;
    c->width = (uint32_t)(g_outputs[c->output].r - g_outputs[c->output].l);
    c->height = (uint32_t)(g_outputs[c->output].b - g_outputs[c->output].t);
    c->lose_seen = atomic_load(&g_lose_gen);
    atomic_fetch_add(&g_live, 1);
    *out = c;
    return RD_OK;
}

int rd_capture_get_info(void *h, CaptureInfo *i) {
    capture *c = h;
    if (!c || !i || i->StructSize != sizeof *i) return fail(RD_E_INVALID_ARG, "CaptureInfo");
    memset((uint8_t *)i + 4, 0, sizeof *i - 4);
    i->Width = c->width; i->Height = c->height; i->DxgiFormat = 87; /* B8G8R8A8_UNORM */
    return RD_OK;
}

int rd_capture_next(void *h, uint32_t timeout_ms, FrameInfo *f) {
    capture *c = h;
    if (!c || !f || f->StructSize != sizeof *f) return fail(RD_E_INVALID_ARG, "FrameInfo");
    int gen = atomic_load(&g_lose_gen);
    if (gen != c->lose_seen) { c->lose_seen = gen; c->lost = 1; }
    if (c->lost) return fail(RD_E_ACCESS_LOST, "masaüstü kopyası kayboldu");
    uint64_t start = now_us(), due = c->next_us;
    if (due > start) {
        uint64_t wait = due - start < (uint64_t)timeout_ms * 1000u ? due - start : (uint64_t)timeout_ms * 1000u;
        struct timespec t = { (time_t)(wait / 1000000u), (long)(wait % 1000000u) * 1000 };
        nanosleep(&t, NULL);
        if (now_us() < due) return RD_E_TIMEOUT;
    }
    uint64_t now = now_us();
    c->next_us = now + 16667;
    memset((uint8_t *)f + 4, 0, sizeof *f - 4);
    f->Width = c->width; f->Height = c->height; f->ImageUpdated = 1; f->FrameNumber = ++c->frames;
    f->AccumulatedFrames = 1; f->DirtyRectCount = 1; f->PointerVisible = (c->pipeline & 32) != 0;
    f->WaitMs = (double)(now - start) / 1000.0;
    return RD_OK;
}

int rd_capture_recreate(void *h) {
    capture *c = h;
    if (!c) return RD_E_INVALID_ARG;
    c->lost = 0;
    return RD_OK;
}

int rd_capture_set_pipeline(void *h, uint32_t flags) {
    capture *c = h;
    if (!c) return RD_E_INVALID_ARG;
    c->pipeline = flags;
    return RD_OK;
}

void rd_capture_destroy(void *h) { if (h) { free(h); atomic_fetch_sub(&g_live, 1); } }

/* ---- encoder --------------------------------------------------------------------------------- */

typedef struct { uint8_t *data; uint32_t size, key; uint64_t ts; double ms; } packet;
typedef struct {
    capture *cap; EncoderOptions opt; uint64_t count, since_key;
    packet q[MAX_PENDING]; int head, n;
} encoder;

int rd_encoder_create(void *cap, const EncoderOptions *o, void **out) {
    if (!cap || !o || !out || o->StructSize != sizeof *o || o->Fps == 0) return fail(RD_E_INVALID_ARG, "EncoderOptions");
    encoder *e = calloc(1, sizeof *e);
    if (!e) return fail(RD_E_UNSUPPORTED, "bellek");
    e->cap = cap; e->opt = *o;
    atomic_fetch_add(&g_live, 1);
    *out = e;
    return RD_OK;
}

int rd_encoder_get_info(void *h, EncoderInfo *i) {
    encoder *e = h;
    if (!e || !i || i->StructSize != sizeof *i) return fail(RD_E_INVALID_ARG, "EncoderInfo");
    memset((uint8_t *)i + 4, 0, sizeof *i - 4);
    i->Hardware = e->opt.PreferHardware != 0; i->Width = e->cap->width; i->Height = e->cap->height;
    i->LowLatencySet = 1; i->CbrSet = 1;
    snprintf(i->Name, sizeof i->Name, "rdpoc stand-in encoder (%s)", i->Hardware ? "hardware" : "software");
    return RD_OK;
}

int rd_encoder_encode(void *h, uint64_t ts_us, uint32_t force_key) {
    encoder *e = h;
    if (!e) return RD_E_INVALID_ARG;
    if ((e->opt.PreferHardware && atomic_load(&g_hw_busy)) || e->n == MAX_PENDING) return RD_E_TIMEOUT;
    uint64_t t0 = now_us();
    int key = force_key || e->count == 0 || (e->opt.GopFrames && e->since_key >= e->opt.GopFrames);
    uint64_t per_frame = (uint64_t)e->opt.BitrateKbps * 125u / e->opt.Fps;   /* bytes a frame at the bitrate */
    uint32_t payload = (uint32_t)(key ? per_frame * 4 : per_frame / 2);
    if (payload < 64) payload = 64;
    if (payload > (1u << 20)) payload = 1u << 20;
    uint8_t *p = malloc(HEADER + payload);
    if (!p) return fail(RD_E_UNSUPPORTED, "bellek");
    uint64_t x = ++e->count * 0x9E3779B97F4A7C15ull | 1;
    for (uint32_t i = 0; i < payload; i++) { x ^= x << 13; x ^= x >> 7; x ^= x << 17; p[HEADER + i] = (uint8_t)x; }
    put32(p, MAGIC); put32(p + 4, 1); put32(p + 8, (uint32_t)key); put32(p + 12, e->cap->width);
    put32(p + 16, e->cap->height); put64(p + 20, e->count); put64(p + 28, ts_us); put32(p + 36, payload);
    put32(p + 40, fnv1a(p + HEADER, payload));
    e->since_key = key ? 1 : e->since_key + 1;
    packet *k = &e->q[(e->head + e->n++) % MAX_PENDING];
    k->data = p; k->size = HEADER + payload; k->key = (uint32_t)key; k->ts = ts_us;
    k->ms = (double)(now_us() - t0) / 1000.0;
    return RD_OK;
}

int rd_encoder_get_output(void *h, uint8_t *buf, uint32_t cap, EncodedFrame *f) {
    encoder *e = h;
    if (!e || !f || f->StructSize != sizeof *f) return fail(RD_E_INVALID_ARG, "EncodedFrame");
    if (!e->n) return RD_E_TIMEOUT;
    packet *k = &e->q[e->head];
    f->Size = k->size;
    if (!buf || cap < k->size) return RD_E_BUFFER_TOO_SMALL;
    memcpy(buf, k->data, k->size);
    f->Keyframe = k->key; f->TimestampUs = k->ts; f->EncodeMs = k->ms; f->Reserved = 0;
    free(k->data);
    e->head = (e->head + 1) % MAX_PENDING; e->n--;
    return RD_OK;
}

void rd_encoder_destroy(void *h) {
    encoder *e = h;
    if (!e) return;
    for (int i = 0; i < e->n; i++) free(e->q[(e->head + i) % MAX_PENDING].data);
    free(e);
    atomic_fetch_sub(&g_live, 1);
}

/* ---- viewer ---------------------------------------------------------------------------------- */

typedef struct {
    ViewerStats s; double decode_total;
    PresentedFrame done[MAX_PRESENTED]; uint32_t ndone;
    uint64_t recent[64]; uint32_t nrecent;
} viewer;

int rd_viewer_start(const ViewerOptions *o, void **out) {
    if (!o || !out || o->StructSize != sizeof *o) return fail(RD_E_INVALID_ARG, "ViewerOptions");
    viewer *v = calloc(1, sizeof *v);
    if (!v) return fail(RD_E_UNSUPPORTED, "bellek");
    v->s.State = 1; v->s.NeedKeyframe = 1;
    atomic_fetch_add(&g_live, 1);
    *out = v;
    return RD_OK;
}

int rd_viewer_submit(void *h, const uint8_t *data, uint32_t size, uint64_t frame_id, uint32_t keyframe) {
    viewer *v = h;
    if (!v) return RD_E_INVALID_ARG;
    uint64_t t0 = now_us();
    v->s.FramesReceived++;
    int ok = data && size >= HEADER && get32(data) == MAGIC && get32(data + 4) == 1
        && get32(data + 36) == size - HEADER && get32(data + 40) == fnv1a(data + HEADER, size - HEADER)
        && (get32(data + 8) != 0) == (keyframe != 0);
    if (!ok) {
        /* A damaged packet breaks the reference chain: nothing more is shown until a keyframe. */
        v->s.FramesDropped++; v->s.NeedKeyframe = 1;
        return v->s.LastResult = fail(RD_E_INVALID_ARG, "bozuk paket");
    }
    if (v->s.NeedKeyframe && !keyframe) { v->s.FramesDropped++; return v->s.LastResult = RD_OK; }
    v->s.NeedKeyframe = 0;
    v->s.VideoWidth = get32(data + 12); v->s.VideoHeight = get32(data + 16);
    v->s.FramesDecoded++; v->s.FramesPresented++;
    uint64_t now = now_us();
    double ms = (double)(now - t0) / 1000.0;
    v->decode_total += ms;
    v->s.DecodeMsAvg = v->decode_total / (double)v->s.FramesDecoded;
    v->recent[v->nrecent++ % 64] = now;
    uint32_t n = v->nrecent < 64 ? v->nrecent : 64, in_second = 0;
    for (uint32_t i = 0; i < n; i++) in_second += now - v->recent[i] <= 1000000u;
    v->s.FpsPresented = in_second;
    if (v->ndone == MAX_PRESENTED) { memmove(v->done, v->done + 1, sizeof v->done[0] * (MAX_PRESENTED - 1)); v->ndone--; }
    v->done[v->ndone++] = (PresentedFrame){ frame_id, t0, now, ms };
    return v->s.LastResult = RD_OK;
}

int rd_viewer_resize(void *h, uint32_t w, uint32_t hgt) {
    viewer *v = h;
    if (!v) return RD_E_INVALID_ARG;
    v->s.TargetWidth = w; v->s.TargetHeight = hgt;
    return RD_OK;
}

int rd_viewer_get_stats(void *h, ViewerStats *s) {
    viewer *v = h;
    if (!v || !s || s->StructSize != sizeof *s) return fail(RD_E_INVALID_ARG, "ViewerStats");
    *s = v->s; s->StructSize = sizeof *s;
    return RD_OK;
}

int rd_viewer_take_presented(void *h, PresentedFrame *items, uint32_t cap, uint32_t *count) {
    viewer *v = h;
    if (!v || !count) return RD_E_INVALID_ARG;
    uint32_t n = items ? (cap < v->ndone ? cap : v->ndone) : v->ndone;
    if (items) {
        memcpy(items, v->done, sizeof v->done[0] * n);
        memmove(v->done, v->done + n, sizeof v->done[0] * (v->ndone - n));
        v->ndone -= n;
    }
    *count = n;
    return RD_OK;
}

void rd_viewer_stop(void *h) { if (h) { free(h); atomic_fetch_sub(&g_live, 1); } }
