/*
 * Stand-in for Windows Media Foundation (mfplat.dll, mfreadwrite.dll), which is part of Windows and
 * cannot be had here. Built as libmfplat.so and libmfreadwrite.so so that Mono resolves the
 * program's DllImports through LD_LIBRARY_PATH. It reads video for real through FFmpeg's libraries
 * and hands out COM objects whose vtables follow the Windows SDK order of IMFAttributes,
 * IMFMediaType, IMFSourceReader, IMFSample and IMFMediaBuffer; members the program never calls
 * answer E_NOTIMPL.
 * MF_MISSING_DECODERS (e.g. "hevc,vp9,av1") lists decoders to treat as not installed.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <math.h>
#include <unistd.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libswscale/swscale.h>
#include <libavutil/display.h>
#include <libavutil/imgutils.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define HR_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define HR_PATH_NOT_FOUND ((HRESULT)0x80070003)
#define HR_ACCESS_DENIED ((HRESULT)0x80070005)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)
#define MF_E_INVALIDTYPE ((HRESULT)0xC00D36BD)
#define MF_E_INVALIDSTREAMNUMBER ((HRESULT)0xC00D36B3)
#define MF_E_NO_MORE_TYPES ((HRESULT)0xC00D36B9)
#define MF_E_UNSUPPORTED_BYTESTREAM_TYPE ((HRESULT)0xC00D36C4)
#define MF_E_TOPO_CODEC_NOT_FOUND ((HRESULT)0xC00D5212)
#define MF_E_INVALIDREQUEST ((HRESULT)0xC00D36B2)

#define FIRST_VIDEO_STREAM 0xFFFFFFFCu
#define ALL_STREAMS 0xFFFFFFFEu
#define MEDIASOURCE 0xFFFFFFFFu
#define READERF_ERROR 0x1
#define READERF_ENDOFSTREAM 0x2
#define READERF_CURRENTMEDIATYPECHANGED 0x20

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IMFAttributes = {0x2cd2d921, 0xc447, 0x44a7, {0xa1, 0x3c, 0x4a, 0xda, 0xbf, 0xc2, 0x47, 0xe3}};
static const GUID IID_IMFMediaType = {0x44ae0fa8, 0xea31, 0x4109, {0x8d, 0x2e, 0x4c, 0xae, 0x49, 0x97, 0xc5, 0x55}};
static const GUID IID_IMFSourceReader = {0x70ae66f2, 0xc809, 0x4e4f, {0x89, 0x15, 0xbd, 0xcb, 0x40, 0x6b, 0x79, 0x93}};
static const GUID IID_IMFSample = {0xc40a00f2, 0xb93a, 0x4d80, {0xae, 0x8c, 0x5a, 0x1c, 0x63, 0x4f, 0x58, 0xe4}};
static const GUID IID_IMFMediaBuffer = {0x045fa593, 0x8799, 0x42b8, {0xbc, 0x8d, 0x89, 0x68, 0xc6, 0x45, 0x35, 0x07}};

static const GUID MT_MAJOR_TYPE = {0x48eba18e, 0xf8c9, 0x4687, {0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f}};
static const GUID MT_SUBTYPE = {0xf7e34c9a, 0x42e8, 0x4714, {0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5}};
static const GUID MT_FRAME_SIZE = {0x1652c33d, 0xd6b2, 0x4012, {0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d}};
static const GUID MT_FRAME_RATE = {0xc459a2e8, 0x3d2c, 0x4e44, {0xb1, 0x32, 0xfe, 0xe5, 0x15, 0x6c, 0x7b, 0xb0}};
static const GUID MT_DEFAULT_STRIDE = {0x644b4e48, 0x1e02, 0x4516, {0xb0, 0xeb, 0xc0, 0x1c, 0xa9, 0xd4, 0x9a, 0xc6}};
static const GUID MT_PIXEL_ASPECT_RATIO = {0xc6376a1e, 0x8d0a, 0x4027, {0xbe, 0x45, 0x6d, 0x9a, 0x0a, 0xd3, 0x9b, 0xb6}};
static const GUID MT_VIDEO_ROTATION = {0xc380465d, 0x2271, 0x428c, {0x9b, 0x83, 0xec, 0xea, 0x3b, 0x4a, 0x85, 0xc1}};
static const GUID PD_DURATION = {0x6c990d33, 0xbb8e, 0x477a, {0x85, 0x98, 0x0d, 0x5d, 0x96, 0xfc, 0xd8, 0x8a}};
static const GUID MediaType_Video = {0x73646976, 0x0000, 0x0010, {0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71}};
static const GUID VideoFormat_RGB32 = {0x00000016, 0x0000, 0x0010, {0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71}};

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/* ---- objects: one header for all; vtbl first, as COM wants */
typedef struct Obj Obj;
typedef void (*Destroy)(Obj *);
typedef struct { GUID key; int type; uint64_t u; GUID g; } Item;   /* type: 1 UINT32, 2 UINT64, 3 GUID */
struct Obj {
  const void *const *vtbl;
  volatile long refs;
  const GUID *const *iids;   /* interfaces this object answers, NULL-ended */
  Destroy destroy;
  Item items[16];
  int nitems;
};

static HRESULT notimpl(void) { return E_NOTIMPL; }

static HRESULT QueryInterface(Obj *o, const GUID *iid, void **out) {
  if (!out) return E_POINTER;
  *out = NULL;
  int ok = same(iid, &IID_IUnknown);
  for (const GUID *const *p = o->iids; !ok && *p; p++) ok = same(iid, *p);
  if (!ok) return E_NOINTERFACE;
  __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
  *out = o;
  return S_OK;
}
static uint32_t AddRef(Obj *o) { return (uint32_t)__atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t Release(Obj *o) {
  long n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
  if (n == 0) { if (o->destroy) o->destroy(o); free(o); }
  return (uint32_t)n;
}

static Obj *newobj(size_t size, const void *const *vtbl, const GUID *const *iids, Destroy d) {
  Obj *o = calloc(1, size);
  if (!o) return NULL;
  o->vtbl = vtbl; o->refs = 1; o->iids = iids; o->destroy = d;
  return o;
}

/* ---- IMFAttributes: a small store of UINT32, UINT64 and GUID items */
static Item *find(Obj *o, const GUID *key) {
  for (int i = 0; i < o->nitems; i++) if (same(&o->items[i].key, key)) return &o->items[i];
  return NULL;
}
static HRESULT put(Obj *o, const GUID *key, int type, uint64_t u, const GUID *g) {
  Item *it = find(o, key);
  if (!it) {
    if (o->nitems == 16) return E_OUTOFMEMORY;
    it = &o->items[o->nitems++];
    it->key = *key;
  }
  it->type = type; it->u = u;
  if (g) it->g = *g;
  return S_OK;
}
static HRESULT GetUINT32(Obj *o, const GUID *key, uint32_t *v) {
  Item *it = find(o, key);
  if (!it) return MF_E_ATTRIBUTENOTFOUND;
  if (it->type != 1) return MF_E_INVALIDTYPE;
  *v = (uint32_t)it->u;
  return S_OK;
}
static HRESULT GetUINT64(Obj *o, const GUID *key, uint64_t *v) {
  Item *it = find(o, key);
  if (!it) return MF_E_ATTRIBUTENOTFOUND;
  if (it->type != 2) return MF_E_INVALIDTYPE;
  *v = it->u;
  return S_OK;
}
static HRESULT GetGUID(Obj *o, const GUID *key, GUID *v) {
  Item *it = find(o, key);
  if (!it) return MF_E_ATTRIBUTENOTFOUND;
  if (it->type != 3) return MF_E_INVALIDTYPE;
  *v = it->g;
  return S_OK;
}
/* No blob is ever stored (no display aperture): the program then uses the whole frame. */
static HRESULT GetBlob(Obj *o, const GUID *key, uint8_t *buf, uint32_t size, uint32_t *got) {
  (void)o; (void)key; (void)buf; (void)size;
  if (got) *got = 0;
  return MF_E_ATTRIBUTENOTFOUND;
}
static HRESULT SetUINT32(Obj *o, const GUID *key, uint32_t v) { return put(o, key, 1, v, NULL); }
static HRESULT SetUINT64(Obj *o, const GUID *key, uint64_t v) { return put(o, key, 2, v, NULL); }
static HRESULT SetGUID(Obj *o, const GUID *key, const GUID *v) { return put(o, key, 3, 0, v); }

#define N notimpl
/* IUnknown (3), then IMFAttributes' 30 in SDK order */
#define ATTRIBUTES_VTBL                                                                          \
  QueryInterface, AddRef, Release,                                                               \
  N, N, N, N, GetUINT32, GetUINT64, N, GetGUID, N, N, N, N, GetBlob, N, N,                       \
  N, N, N, SetUINT32, N, N, SetGUID, N, N, N, N, N, N, N, N

static const void *const attributes_vtbl[] = { ATTRIBUTES_VTBL };
/* IMFMediaType adds GetMajorType, IsCompressedFormat, IsEqual, GetRepresentation, FreeRepresentation */
static const void *const mediatype_vtbl[] = { ATTRIBUTES_VTBL, N, N, N, N, N };
static const GUID *const attributes_iids[] = { &IID_IMFAttributes, NULL };
static const GUID *const mediatype_iids[] = { &IID_IMFAttributes, &IID_IMFMediaType, NULL };

static Obj *new_mediatype(void) { return newobj(sizeof(Obj), mediatype_vtbl, mediatype_iids, NULL); }

/* ---- IMFMediaBuffer: one BGRX frame */
typedef struct { Obj h; uint8_t *data; uint32_t len; } Buffer;
static void buffer_destroy(Obj *o) { av_free(((Buffer *)o)->data); }
static HRESULT Lock(Buffer *b, uint8_t **p, uint32_t *max, uint32_t *cur) {
  *p = b->data;
  if (max) *max = b->len;
  if (cur) *cur = b->len;
  return S_OK;
}
static HRESULT Unlock(Buffer *b) { (void)b; return S_OK; }
static const void *const buffer_vtbl[] = { QueryInterface, AddRef, Release, Lock, Unlock, N, N, N };
static const GUID *const buffer_iids[] = { &IID_IMFMediaBuffer, NULL };

/* ---- IMFSample: one buffer, a time and a duration (100 ns) */
typedef struct { Obj h; Buffer *buf; int64_t time, dur; } Sample;
static void sample_destroy(Obj *o) { Release(&((Sample *)o)->buf->h); }
static HRESULT GetSampleDuration(Sample *s, int64_t *d) { *d = s->dur; return S_OK; }
static HRESULT ConvertToContiguousBuffer(Sample *s, Buffer **b) { AddRef(&s->buf->h); *b = s->buf; return S_OK; }
/* after the 30 attribute slots: GetSampleFlags, SetSampleFlags, GetSampleTime, SetSampleTime,
   GetSampleDuration, SetSampleDuration, GetBufferCount, GetBufferByIndex, ConvertToContiguousBuffer,
   AddBuffer, RemoveBufferByIndex, RemoveAllBuffers, GetTotalLength, CopyToBuffer */
static const void *const sample_vtbl[] = {
  ATTRIBUTES_VTBL, N, N, N, N, GetSampleDuration, N, N, N, ConvertToContiguousBuffer, N, N, N, N, N };
static const GUID *const sample_iids[] = { &IID_IMFAttributes, &IID_IMFSample, NULL };

/* ---- the decoders this PC "has" */
static int missing(const AVCodecDescriptor *d) {
  const char *list = getenv("MF_MISSING_DECODERS");
  if (!d || !list) return 0;
  size_t n = strlen(d->name);
  for (const char *p = list; (p = strstr(p, d->name)) != NULL; p += n)
    if ((p == list || p[-1] == ',' || p[-1] == ' ') && (p[n] == 0 || p[n] == ',' || p[n] == ' ')) return 1;
  return 0;
}
static const AVCodec *decoder_for(enum AVCodecID id) {
  return missing(avcodec_descriptor_get(id)) ? NULL : avcodec_find_decoder(id);
}

/* FourCC of a codec, as Media Foundation's video subtypes carry it in their first four bytes */
static const struct { enum AVCodecID id; const char *cc; } fourccs[] = {
  {AV_CODEC_ID_H264, "H264"}, {AV_CODEC_ID_HEVC, "HEVC"}, {AV_CODEC_ID_VP9, "VP90"},
  {AV_CODEC_ID_VP8, "VP80"}, {AV_CODEC_ID_AV1, "AV01"}, {AV_CODEC_ID_MPEG4, "MP4V"},
  {AV_CODEC_ID_MJPEG, "MJPG"}, {AV_CODEC_ID_VC1, "WVC1"}, {AV_CODEC_ID_WMV1, "WMV1"},
  {AV_CODEC_ID_WMV2, "WMV2"}, {AV_CODEC_ID_WMV3, "WMV3"}, {AV_CODEC_ID_MPEG2VIDEO, "MPG2"},
  {AV_CODEC_ID_H263, "H263"}, {AV_CODEC_ID_NONE, NULL}};

static GUID subtype_of(enum AVCodecID id, uint32_t tag) {
  GUID g = MediaType_Video;
  g.d1 = tag;
  for (int i = 0; fourccs[i].cc; i++)
    if (fourccs[i].id == id) memcpy(&g.d1, fourccs[i].cc, 4);
  return g;
}
static enum AVCodecID codec_of(const GUID *sub) {
  for (int i = 0; fourccs[i].cc; i++)
    if (memcmp(&sub->d1, fourccs[i].cc, 4) == 0) return fourccs[i].id;
  return AV_CODEC_ID_NONE;
}

/* ---- IMFSourceReader over one file's first video stream */
typedef struct {
  Obj h;
  AVFormatContext *fmt;
  int vs;                      /* video stream index, -1 when the file has none */
  AVCodecContext *dec;
  struct SwsContext *sws;
  AVPacket *pkt;
  AVFrame *frame;
  int fw, fh, eof, drained;  /* frame size */
  Obj *current;                /* RGB32 type once set */
} Reader;

static AVStream *vstream(Reader *r) { return r->fmt->streams[r->vs]; }
static int64_t to100ns(Reader *r, int64_t ts) { return av_rescale_q(ts, vstream(r)->time_base, (AVRational){1, 10000000}); }

static void reader_destroy(Obj *o) {
  Reader *r = (Reader *)o;
  if (r->current) Release(r->current);
  sws_freeContext(r->sws);
  av_frame_free(&r->frame);
  av_packet_free(&r->pkt);
  avcodec_free_context(&r->dec);
  avformat_close_input(&r->fmt);
}

static uint64_t pack(uint32_t hi, uint32_t lo) { return ((uint64_t)hi << 32) | lo; }

static void describe(Reader *r, Obj *t) {
  AVStream *st = vstream(r);
  AVRational fr = st->avg_frame_rate.num > 0 && st->avg_frame_rate.den > 0 ? st->avg_frame_rate : st->r_frame_rate;
  AVRational par = st->sample_aspect_ratio.num > 0 ? st->sample_aspect_ratio : st->codecpar->sample_aspect_ratio;
  SetGUID(t, &MT_MAJOR_TYPE, &MediaType_Video);
  SetUINT64(t, &MT_FRAME_SIZE, pack(r->fw, r->fh));
  if (fr.num > 0 && fr.den > 0) SetUINT64(t, &MT_FRAME_RATE, pack(fr.num, fr.den));
  SetUINT64(t, &MT_PIXEL_ASPECT_RATIO, par.num > 0 && par.den > 0 ? pack(par.num, par.den) : pack(1, 1));
}

static HRESULT SetStreamSelection(Reader *r, uint32_t s, int32_t on) {
  (void)on;
  if (s == ALL_STREAMS) return S_OK;
  if ((s == FIRST_VIDEO_STREAM || s == (uint32_t)r->vs) && r->vs >= 0) return S_OK;
  return MF_E_INVALIDSTREAMNUMBER;
}
static HRESULT GetNativeMediaType(Reader *r, uint32_t s, uint32_t index, Obj **out) {
  if (r->vs < 0 || (s != FIRST_VIDEO_STREAM && s != (uint32_t)r->vs)) return MF_E_INVALIDSTREAMNUMBER;
  if (index > 0) return MF_E_NO_MORE_TYPES;
  AVCodecParameters *cp = vstream(r)->codecpar;
  Obj *t = new_mediatype();
  if (!t) return E_OUTOFMEMORY;
  describe(r, t);
  GUID sub = subtype_of(cp->codec_id, cp->codec_tag);
  SetGUID(t, &MT_SUBTYPE, &sub);
  /* The display matrix turns counter-clockwise; the program turns the picture clockwise by this. */
  const uint8_t *m = av_stream_get_side_data(vstream(r), AV_PKT_DATA_DISPLAYMATRIX, NULL);
  if (m) {
    int deg = (int)lround(-av_display_rotation_get((const int32_t *)m));
    SetUINT32(t, &MT_VIDEO_ROTATION, (uint32_t)(((deg % 360) + 360) % 360));
  }
  *out = t;
  return S_OK;
}
static HRESULT GetCurrentMediaType(Reader *r, uint32_t s, Obj **out) {
  if (r->vs < 0 || (s != FIRST_VIDEO_STREAM && s != (uint32_t)r->vs)) return MF_E_INVALIDSTREAMNUMBER;
  if (!r->current) return GetNativeMediaType(r, s, 0, out);
  AddRef(r->current);
  *out = r->current;
  return S_OK;
}
static HRESULT SetCurrentMediaType(Reader *r, uint32_t s, uint32_t *reserved, Obj *type) {
  (void)reserved;
  if (r->vs < 0 || (s != FIRST_VIDEO_STREAM && s != (uint32_t)r->vs)) return MF_E_INVALIDSTREAMNUMBER;
  GUID sub;
  if (GetGUID(type, &MT_SUBTYPE, &sub) < 0 || !same(&sub, &VideoFormat_RGB32)) return MF_E_INVALIDTYPE;
  if (!r->dec) {
    AVCodecParameters *cp = vstream(r)->codecpar;
    const AVCodec *c = decoder_for(cp->codec_id);
    if (!c) return MF_E_TOPO_CODEC_NOT_FOUND;
    r->dec = avcodec_alloc_context3(c);
    if (!r->dec) return E_OUTOFMEMORY;
    r->dec->thread_count = 0;
    r->dec->pkt_timebase = vstream(r)->time_base;
    if (avcodec_parameters_to_context(r->dec, cp) < 0 || avcodec_open2(r->dec, c, NULL) < 0) {
      avcodec_free_context(&r->dec);
      return MF_E_TOPO_CODEC_NOT_FOUND;
    }
  }
  if (!r->current && !(r->current = new_mediatype())) return E_OUTOFMEMORY;
  describe(r, r->current);
  SetGUID(r->current, &MT_SUBTYPE, &VideoFormat_RGB32);
  SetUINT32(r->current, &MT_DEFAULT_STRIDE, (uint32_t)(r->fw * 4));
  return S_OK;
}

typedef struct { uint16_t vt, r1, r2, r3; int64_t val; int64_t pad; } PROPVARIANT;

/* Goes to the key frame at or before the position; the next samples decode on from there. */
static HRESULT SetCurrentPosition(Reader *r, const GUID *format, const PROPVARIANT *pos) {
  if (r->vs < 0) return MF_E_INVALIDREQUEST;
  if (format && !same(format, &(GUID){0})) return E_INVALIDARG;
  int64_t ts = av_rescale_q(pos->val, (AVRational){1, 10000000}, vstream(r)->time_base);
  if (vstream(r)->start_time != AV_NOPTS_VALUE && ts < vstream(r)->start_time) ts = vstream(r)->start_time;
  if (avformat_seek_file(r->fmt, r->vs, INT64_MIN, ts, ts, 0) < 0 &&
      av_seek_frame(r->fmt, r->vs, ts, AVSEEK_FLAG_BACKWARD) < 0)
    return E_FAIL;
  if (r->dec) avcodec_flush_buffers(r->dec);
  r->eof = r->drained = 0;
  return S_OK;
}

/* Decodes the next frame into r->frame: 1 got one, 0 end of stream, <0 read error */
static int next_frame(Reader *r) {
  for (;;) {
    int e = avcodec_receive_frame(r->dec, r->frame);
    if (e == 0) return 1;
    if (e == AVERROR_EOF) { r->drained = 1; return 0; }
    if (e != AVERROR(EAGAIN)) return e;
    if (r->eof) {
      avcodec_send_packet(r->dec, NULL);
      continue;
    }
    e = av_read_frame(r->fmt, r->pkt);
    if (e == AVERROR_EOF || (e == AVERROR(EIO) && avio_feof(r->fmt->pb))) { r->eof = 1; continue; }
    if (e < 0) return e;
    if (r->pkt->stream_index == r->vs) avcodec_send_packet(r->dec, r->pkt);   /* broken packets are skipped */
    av_packet_unref(r->pkt);
  }
}

static HRESULT ReadSample(Reader *r, uint32_t s, uint32_t control, uint32_t *actual, uint32_t *flags,
                          int64_t *time, Sample **out) {
  (void)control;
  *flags = 0; *time = 0; *out = NULL;
  if (actual) *actual = (uint32_t)r->vs;
  if (r->vs < 0 || (s != FIRST_VIDEO_STREAM && s != (uint32_t)r->vs)) return MF_E_INVALIDSTREAMNUMBER;
  if (!r->dec) return MF_E_INVALIDREQUEST;
  int got = r->drained ? 0 : next_frame(r);
  if (got < 0) { *flags = READERF_ERROR; return S_OK; }
  if (got == 0) { *flags = READERF_ENDOFSTREAM; return S_OK; }
  AVFrame *f = r->frame;
  if (f->width != r->fw || f->height != r->fh) {
    r->fw = f->width; r->fh = f->height;
    describe(r, r->current);
    SetUINT32(r->current, &MT_DEFAULT_STRIDE, (uint32_t)(r->fw * 4));
    *flags |= READERF_CURRENTMEDIATYPECHANGED;
  }
  r->sws = sws_getCachedContext(r->sws, f->width, f->height, f->format, r->fw, r->fh, AV_PIX_FMT_BGR0,
                                SWS_BILINEAR, NULL, NULL, NULL);
  Buffer *b = (Buffer *)newobj(sizeof(Buffer), buffer_vtbl, buffer_iids, buffer_destroy);
  Sample *smp = (Sample *)newobj(sizeof(Sample), sample_vtbl, sample_iids, sample_destroy);
  if (b) { b->len = (uint32_t)(r->fw * 4 * r->fh); b->data = av_malloc(b->len); }
  if (!r->sws || !b || !b->data || !smp) {
    if (b) Release(&b->h);
    free(smp);
    av_frame_unref(f);
    return E_OUTOFMEMORY;
  }
  uint8_t *dst[4] = {b->data};
  int dstride[4] = {r->fw * 4};
  sws_scale(r->sws, (const uint8_t *const *)f->data, f->linesize, 0, f->height, dst, dstride);
  smp->buf = b;
  int64_t pts = f->best_effort_timestamp != AV_NOPTS_VALUE ? f->best_effort_timestamp : f->pts;
  smp->time = pts != AV_NOPTS_VALUE ? to100ns(r, pts) : 0;
#if LIBAVUTIL_VERSION_MAJOR >= 58
  int64_t d = f->duration;
#else
  int64_t d = f->pkt_duration;
#endif
  smp->dur = d > 0 ? to100ns(r, d) : 0;   /* 0: the program takes one frame at its rate */
  av_frame_unref(f);
  *time = smp->time;
  *out = smp;
  return S_OK;
}


static HRESULT GetPresentationAttribute(Reader *r, uint32_t s, const GUID *key, PROPVARIANT *v) {
  if (s != MEDIASOURCE) return MF_E_ATTRIBUTENOTFOUND;
  if (!same(key, &PD_DURATION)) return MF_E_ATTRIBUTENOTFOUND;
  int64_t d = r->fmt->duration != AV_NOPTS_VALUE ? r->fmt->duration * 10 : -1;
  if (d < 0 && r->vs >= 0 && vstream(r)->duration != AV_NOPTS_VALUE) d = to100ns(r, vstream(r)->duration);
  if (d < 0) return MF_E_ATTRIBUTENOTFOUND;
  memset(v, 0, sizeof *v);
  v->vt = 21;   /* VT_UI8 */
  v->val = d;
  return S_OK;
}

static const void *const reader_vtbl[] = {
  QueryInterface, AddRef, Release, N, SetStreamSelection, GetNativeMediaType, GetCurrentMediaType,
  SetCurrentMediaType, SetCurrentPosition, ReadSample, N, N, GetPresentationAttribute };
static const GUID *const reader_iids[] = { &IID_IMFSourceReader, NULL };

/* ---- exports */
HRESULT MFStartup(uint32_t version, uint32_t flags) { (void)version; (void)flags; return S_OK; }
HRESULT MFShutdown(void) { return S_OK; }

HRESULT MFCreateAttributes(Obj **out, uint32_t size) {
  (void)size;
  return (*out = newobj(sizeof(Obj), attributes_vtbl, attributes_iids, NULL)) ? S_OK : E_OUTOFMEMORY;
}

HRESULT MFCreateMediaType(Obj **out) { return (*out = new_mediatype()) ? S_OK : E_OUTOFMEMORY; }

/* The URL arrives as UTF-16 (2-byte units), whatever wchar_t is here. */
static char *utf8(const uint16_t *w) {
  size_t n = 0;
  while (w[n]) n++;
  char *s = malloc(n * 3 + 1), *p = s;
  if (!s) return NULL;
  for (size_t i = 0; i < n; i++) {
    uint32_t c = w[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
    if (c < 0x80) *p++ = (char)c;
    else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
  }
  *p = 0;
  return s;
}

HRESULT MFCreateSourceReaderFromURL(const uint16_t *url, Obj *attrs, Reader **out) {
  (void)attrs;
  *out = NULL;
  if (!url) return E_POINTER;
  char *path = utf8(url);
  if (!path) return E_OUTOFMEMORY;
  if (access(path, F_OK) != 0) { int e = errno; free(path); return e == ENOENT ? HR_FILE_NOT_FOUND : HR_PATH_NOT_FOUND; }
  if (access(path, R_OK) != 0) { free(path); return HR_ACCESS_DENIED; }
  av_log_set_level(AV_LOG_QUIET);
  Reader *r = (Reader *)newobj(sizeof(Reader), reader_vtbl, reader_iids, reader_destroy);
  if (!r) { free(path); return E_OUTOFMEMORY; }
  r->vs = -1;
  int e = avformat_open_input(&r->fmt, path, NULL, NULL);
  free(path);
  if (e < 0 || avformat_find_stream_info(r->fmt, NULL) < 0) { Release(&r->h); return MF_E_UNSUPPORTED_BYTESTREAM_TYPE; }
  for (unsigned i = 0; i < r->fmt->nb_streams && r->vs < 0; i++) {
    AVStream *st = r->fmt->streams[i];
    /* cover art in a sound file is no video stream */
    if (st->codecpar->codec_type == AVMEDIA_TYPE_VIDEO && !(st->disposition & AV_DISPOSITION_ATTACHED_PIC)) r->vs = (int)i;
  }
  if (r->vs >= 0) {
    r->fw = vstream(r)->codecpar->width;
    r->fh = vstream(r)->codecpar->height;
    r->pkt = av_packet_alloc();
    r->frame = av_frame_alloc();
    if (!r->pkt || !r->frame) { Release(&r->h); return E_OUTOFMEMORY; }
  }
  *out = r;
  return S_OK;
}

/* Video decoders for one input type: one activation object per decoder this PC "has". */
typedef struct { GUID major, sub; } TypeInfo;
HRESULT MFTEnumEx(GUID category, uint32_t flags, const TypeInfo *in, const TypeInfo *outType, Obj ***acts, uint32_t *count) {
  (void)category; (void)flags; (void)outType;
  *acts = NULL; *count = 0;
  if (!in || !same(&in->major, &MediaType_Video)) return S_OK;
  enum AVCodecID id = codec_of(&in->sub);
  if (id == AV_CODEC_ID_NONE || !decoder_for(id)) return S_OK;
  *acts = malloc(sizeof(Obj *));   /* freed by the caller with CoTaskMemFree: free() here */
  if (!*acts) return E_OUTOFMEMORY;
  if (!((*acts)[0] = newobj(sizeof(Obj), attributes_vtbl, attributes_iids, NULL))) { free(*acts); *acts = NULL; return E_OUTOFMEMORY; }
  *count = 1;
  return S_OK;
}
