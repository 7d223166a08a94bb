/*
 * Native stand-in for vpxmd, the Windows build of libvpx that the binding was generated against.
 * It exports every name the binding imports and hands each call on to Debian's libvpx:
 * - the plain vpx_* functions, with the binding's 32-bit flags, duration and deadline widened to
 *   libvpx's 64-bit ones;
 * - the encoder configuration calls, which work on the binding's 384-byte block (libvpx 1.12 has
 *   504 bytes, with the same layout up to temporal_layering_mode): libvpx only ever sees a full
 *   configuration of its own, built from the caller's first 380 bytes, and never writes past them;
 * - the 18 vpx_codec_control_* functions (static inline in libvpx's headers) and the 7 copy
 *   constructors under their MSVC-decorated names; the C names carry '$' for '@', which
 *   fixnames.py turns back after linking;
 * - writable copies of the VP8/VP9 decoder interface descriptors (libvpx keeps its own in
 *   read-only memory), which vpx_codec_vp8_dx/vp9_dx return and the binding reads and overwrites.
 * Calls go through a handle of libvpx because this file defines functions of the same names.
 */
#include <dlfcn.h>
#include <string.h>
#include <vpx/vpx_decoder.h>
#include <vpx/vpx_encoder.h>

#define CFG_HEAD 380 /* bytes shared with the binding's block: up to the end of temporal_layering_mode */
#define IFACE_SIZE 152 /* sizeof(struct vpx_codec_iface) in libvpx 1.12 */

static void *real(const char *name) {
  static void *lib;
  if (!lib) lib = dlopen(LIBVPX_SONAME, RTLD_NOW | RTLD_LOCAL);
  return lib ? dlsym(lib, name) : NULL;
}
#define REAL(name) ((__typeof__(&name))real(#name))

#define FWD(ret, name, params, args) \
  ret name params;                   \
  ret name params { return REAL(name) args; }

FWD(vpx_codec_iface_t *, vpx_codec_vp8_cx, (void), ())
FWD(vpx_codec_iface_t *, vpx_codec_vp9_cx, (void), ())
FWD(vpx_codec_err_t, vpx_codec_set_cx_data_buf, (vpx_codec_ctx_t *c, const vpx_fixed_buf_t *b, unsigned int pb, unsigned int pa), (c, b, pb, pa))
FWD(const vpx_codec_cx_pkt_t *, vpx_codec_get_cx_data, (vpx_codec_ctx_t *c, vpx_codec_iter_t *it), (c, it))
FWD(const vpx_image_t *, vpx_codec_get_preview_frame, (vpx_codec_ctx_t *c), (c))
FWD(vpx_fixed_buf_t *, vpx_codec_get_global_headers, (vpx_codec_ctx_t *c), (c))
FWD(vpx_image_t *, vpx_img_wrap, (vpx_image_t *img, vpx_img_fmt_t fmt, unsigned int w, unsigned int h, unsigned int align, unsigned char *data), (img, fmt, w, h, align, data))

/* Named by asm label where the binding's int parameters differ from libvpx's long ones. */
vpx_codec_err_t encode(vpx_codec_ctx_t *, const vpx_image_t *, vpx_codec_pts_t, unsigned int, int, unsigned int) __asm__("vpx_codec_encode");
vpx_codec_err_t encode(vpx_codec_ctx_t *c, const vpx_image_t *img, vpx_codec_pts_t pts, unsigned int duration, int flags, unsigned int deadline) {
  return REAL(vpx_codec_encode)(c, img, pts, duration, flags, deadline);
}

vpx_codec_err_t dec_init(vpx_codec_ctx_t *, vpx_codec_iface_t *, const vpx_codec_dec_cfg_t *, int, int) __asm__("vpx_codec_dec_init_ver");
vpx_codec_err_t dec_init(vpx_codec_ctx_t *c, vpx_codec_iface_t *i, const vpx_codec_dec_cfg_t *cfg, int flags, int ver) {
  return REAL(vpx_codec_dec_init_ver)(c, i, cfg, flags, ver);
}

/* Writable descriptors, filled from libvpx's when the library is loaded. */
__attribute__((aligned(32))) unsigned char vp8_dx_algo[IFACE_SIZE] __asm__("vpx_codec_vp8_dx_algo");
__attribute__((aligned(32))) unsigned char vp9_dx_algo[IFACE_SIZE] __asm__("vpx_codec_vp9_dx_algo");
vpx_codec_iface_t *vpx_codec_vp8_dx(void) { return (vpx_codec_iface_t *)vp8_dx_algo; }
vpx_codec_iface_t *vpx_codec_vp9_dx(void) { return (vpx_codec_iface_t *)vp9_dx_algo; }

__attribute__((constructor)) static void load(void) {
  memcpy(vp8_dx_algo, real("vpx_codec_vp8_dx_algo"), IFACE_SIZE);
  memcpy(vp9_dx_algo, real("vpx_codec_vp9_dx_algo"), IFACE_SIZE);
}

vpx_codec_err_t vpx_codec_enc_config_default(vpx_codec_iface_t *i, vpx_codec_enc_cfg_t *cfg, unsigned int usage) {
  vpx_codec_enc_cfg_t full;
  vpx_codec_err_t r = REAL(vpx_codec_enc_config_default)(i, cfg ? &full : NULL, usage);
  if (r == VPX_CODEC_OK) memcpy(cfg, &full, CFG_HEAD);
  return r;
}

/* libvpx's defaults for the interface and usage, overlaid with the caller's shared fields. */
static void full_cfg(vpx_codec_iface_t *i, const vpx_codec_enc_cfg_t *cfg, vpx_codec_enc_cfg_t *full) {
  memset(full, 0, sizeof *full);
  REAL(vpx_codec_enc_config_default)(i, full, cfg->g_usage);
  memcpy(full, cfg, CFG_HEAD);
}

vpx_codec_err_t enc_init(vpx_codec_ctx_t *, vpx_codec_iface_t *, const vpx_codec_enc_cfg_t *, int, int) __asm__("vpx_codec_enc_init_ver");
vpx_codec_err_t enc_init(vpx_codec_ctx_t *c, vpx_codec_iface_t *i, const vpx_codec_enc_cfg_t *cfg, int flags, int ver) {
  vpx_codec_enc_cfg_t full; /* the encoders copy it during init */
  if (cfg) full_cfg(i, cfg, &full);
  return REAL(vpx_codec_enc_init_ver)(c, i, cfg ? &full : NULL, flags, ver);
}

vpx_codec_err_t enc_init_multi(vpx_codec_ctx_t *, vpx_codec_iface_t *, vpx_codec_enc_cfg_t *, int, int, vpx_rational_t *, int) __asm__("vpx_codec_enc_init_multi_ver");
vpx_codec_err_t enc_init_multi(vpx_codec_ctx_t *c, vpx_codec_iface_t *i, vpx_codec_enc_cfg_t *cfg, int n, int flags, vpx_rational_t *dsf, int ver) {
  vpx_codec_enc_cfg_t full[16];
  int ok = cfg && n >= 1 && n <= 16;
  for (int k = 0; ok && k < n; k++) full_cfg(i, (const vpx_codec_enc_cfg_t *)((const char *)cfg + 384 * k), &full[k]);
  return REAL(vpx_codec_enc_init_multi_ver)(c, i, ok ? full : NULL, n, flags, dsf, ver);
}

vpx_codec_err_t vpx_codec_enc_config_set(vpx_codec_ctx_t *c, const vpx_codec_enc_cfg_t *cfg) {
  vpx_codec_enc_cfg_t full;
  if (!c || !c->priv || !cfg || !(REAL(vpx_codec_get_caps)(c->iface) & VPX_CODEC_CAP_ENCODER))
    return REAL(vpx_codec_enc_config_set)(c, cfg); /* libvpx's own checks answer; a decoder has no enc config */
  full = *c->config.enc; /* the encoder's current full configuration */
  memcpy(&full, cfg, CFG_HEAD);
  return REAL(vpx_codec_enc_config_set)(c, &full);
}

#define CTL(id, typ, sig)                                                                         \
  vpx_codec_err_t ctl_##id(vpx_codec_ctx_t *, int, typ) __asm__("\"?vpx_codec_control_" #id sig "\"");  \
  vpx_codec_err_t ctl_##id(vpx_codec_ctx_t *c, int i, typ d) { return REAL(vpx_codec_control_)(c, i, d); }
#define PRE "$$YA?AW4vpx_codec_err_t$$PEAUvpx_codec_ctx$$H"
CTL(VP8_SET_REFERENCE, void *, PRE "PEAUvpx_ref_frame$$$Z")
CTL(VP8_COPY_REFERENCE, void *, PRE "PEAUvpx_ref_frame$$$Z")
CTL(VP8_SET_POSTPROC, void *, PRE "PEAUvp8_postproc_cfg$$$Z")
CTL(VP9_GET_REFERENCE, void *, PRE "PEAUvp9_ref_frame$$$Z")
CTL(VP8D_GET_LAST_REF_UPDATES, int *, PRE "PEAH$Z")
CTL(VP8D_GET_FRAME_CORRUPTED, int *, PRE "PEAH$Z")
CTL(VP8D_GET_LAST_REF_USED, int *, PRE "PEAH$Z")
CTL(VPXD_GET_LAST_QUANTIZER, int *, PRE "PEAH$Z")
CTL(VPXD_SET_DECRYPTOR, void *, PRE "PEAUvpx_decrypt_init$$$Z")
CTL(VP8D_SET_DECRYPTOR, void *, PRE "PEAUvpx_decrypt_init$$$Z")
CTL(VP9D_GET_DISPLAY_SIZE, int *, PRE "PEAH$Z")
CTL(VP9D_GET_BIT_DEPTH, unsigned int *, PRE "PEAI$Z")
CTL(VP9D_GET_FRAME_SIZE, int *, PRE "PEAH$Z")
CTL(VP9_INVERT_TILE_DECODE_ORDER, int, PRE "H$Z")
CTL(VP9_DECODE_SVC_SPATIAL_LAYER, int, PRE "H$Z")
CTL(VP9_SET_SKIP_LOOP_FILTER, int, PRE "H$Z")
CTL(VP9D_SET_ROW_MT, int, PRE "H$Z")
CTL(VP9D_SET_LOOP_FILTER_OPT, int, PRE "H$Z")

/* Copy constructors of the plain structs: a byte copy, returning the destination. */
#define CCTOR(name, size)                                                        \
  void *cc_##name(void *, const void *) __asm__("\"??0" #name "$$QEAA$AEBU0$$Z\""); \
  void *cc_##name(void *t, const void *s) { return memcpy(t, s, size); }
CCTOR(vpx_rational, 8)
CCTOR(vpx_codec_enc_cfg, 384)
CCTOR(vpx_svc_parameters, 244)
CCTOR(vp8_postproc_cfg, 12)
CCTOR(vpx_ref_frame, 144)
CCTOR(vp9_ref_frame, 144)
CCTOR(vpx_decrypt_init, 16)
