/* Stand-in for d3d11.dll: D3D11CreateDeviceAndSwapChain and the COM objects ScreenCapture walks by
   vtable slot (swap chain, texture, device, immediate context), with reference counts that Release
   honours. Textures are CPU memory; Map hands out a row pitch wider than width x 4, as drivers do.
   The stand-in renderer paints the back buffer on each Present with a picture that changes with
   the frame count: the top half light, the bottom half dark, a bar that moves across. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define SLOTS 64
#define E_NOTIMPL ((int)0x80004001)
#define E_INVALIDARG ((int)0x80070057)
#define USAGE_STAGING 3

typedef struct {
    uint32_t Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags,
        CpuAccessFlags, MiscFlags;
} TextureDesc;

typedef struct {
    uint32_t Width, Height, RefreshNumerator, RefreshDenominator, Format, ScanlineOrdering, Scaling;
    uint32_t SampleCount, SampleQuality, BufferUsage, BufferCount;
    void *OutputWindow;
    int Windowed;
    uint32_t SwapEffect, Flags;
} SwapChainDesc;

typedef struct { void *pData; uint32_t RowPitch, DepthPitch; } Mapped;

typedef struct Object Object;
struct Object {
    void **vtbl;
    int refs;
    Object *device;  /* texture, context, swap chain: the device; device: its context */
    Object *buffer;  /* swap chain: its back buffer */
    TextureDesc desc;
    uint8_t *pixels;
    uint32_t pitch, frame;
};

static void *swapVtbl[SLOTS], *textureVtbl[SLOTS], *deviceVtbl[SLOTS], *contextVtbl[SLOTS];

static int notimpl(void) { return E_NOTIMPL; }
static int query(Object *o, const void *iid, void **out) { *out = 0; return (int)0x80004002; }
static uint32_t addref(Object *o) { return (uint32_t)++o->refs; }

/* A texture or swap chain holds its device; the device owns its context and frees it with itself. */
static uint32_t release(Object *o)
{
    int left = --o->refs;
    if (left == 0 && o->vtbl != contextVtbl) {
        if (o->vtbl == deviceVtbl) free(o->device);
        else release(o->device);
        if (o->buffer) release(o->buffer);
        free(o->pixels);
        free(o);
    }
    return (uint32_t)left;
}

static Object *make(void **vtbl, Object *device)
{
    Object *o = calloc(1, sizeof *o);
    o->vtbl = vtbl;
    o->refs = 1;
    if (device) { addref(device); o->device = device; }
    return o;
}

static uint32_t bytes_per_pixel(uint32_t format) { return format == 10 ? 8 : 4; }

static Object *texture(Object *device, const TextureDesc *desc)
{
    Object *t = make(textureVtbl, device);
    t->desc = *desc;
    t->pitch = (desc->Width * bytes_per_pixel(desc->Format) + 64 + 255) & ~255u;
    t->pixels = calloc(desc->Height ? desc->Height : 1, t->pitch);
    return t;
}

/* IDXGISwapChain */
static int present(Object *sc, uint32_t sync, uint32_t flags)
{
    Object *b = sc->buffer;
    uint32_t w = b->desc.Width, h = b->desc.Height, f = ++sc->frame;
    for (uint32_t y = 0; y < h; y++)
        for (uint32_t x = 0; x < w; x++) {
            uint8_t *p = b->pixels + y * b->pitch + x * 4;
            int bar = (x + f) % w < w / 8;
            p[0] = bar ? 255 : 40;              /* B or R for an RGBA target */
            p[1] = y < h / 2 ? 200 : 60;       /* G: light top, dark bottom */
            p[2] = (uint8_t)(x * 255 / (w ? w : 1));
            p[3] = 255;
        }
    return 0;
}

static int get_buffer(Object *sc, uint32_t index, const void *iid, void **out)
{
    if (index != 0 || !out) return E_INVALIDARG;
    addref(sc->buffer);
    *out = sc->buffer;
    return 0;
}

/* ID3D11Texture2D */
static void get_device(Object *t, void **out) { addref(t->device); *out = t->device; }
static void get_desc(Object *t, TextureDesc *out) { *out = t->desc; }

/* ID3D11Device */
static int create_texture(Object *dev, const TextureDesc *desc, const void *init, void **out)
{
    if (!desc || !out || desc->Width == 0 || desc->Height == 0 || desc->SampleCount == 0) return E_INVALIDARG;
    if (desc->Usage == USAGE_STAGING && desc->SampleCount != 1) return E_INVALIDARG;
    *out = texture(dev, desc);
    return 0;
}

static void immediate_context(Object *dev, void **out) { addref(dev->device); *out = dev->device; }

/* ID3D11DeviceContext */
static int map(Object *ctx, Object *t, uint32_t sub, uint32_t type, uint32_t flags, Mapped *m)
{
    if (!t || !m || t->desc.Usage != USAGE_STAGING || sub != 0) return E_INVALIDARG;
    m->pData = t->pixels;
    m->RowPitch = t->pitch;
    m->DepthPitch = t->pitch * t->desc.Height;
    return 0;
}

static void unmap(Object *ctx, Object *t, uint32_t sub) { }

static void copy(Object *dst, Object *src)
{
    uint32_t row = src->desc.Width * bytes_per_pixel(src->desc.Format);
    for (uint32_t y = 0; y < src->desc.Height; y++)
        memcpy(dst->pixels + y * dst->pitch, src->pixels + y * src->pitch, row);
}

/* As on a real device, a copy between textures of another size, format or sample count does nothing. */
static void copy_resource(Object *ctx, Object *dst, Object *src)
{
    if (dst->desc.Width == src->desc.Width && dst->desc.Height == src->desc.Height
        && dst->desc.Format == src->desc.Format && dst->desc.SampleCount == src->desc.SampleCount)
        copy(dst, src);
}

static void resolve(Object *ctx, Object *dst, uint32_t dsub, Object *src, uint32_t ssub, uint32_t format)
{
    if (dst->desc.SampleCount == 1 && dst->desc.Width == src->desc.Width && dst->desc.Height == src->desc.Height)
        copy(dst, src);
}

static void fill(void **vtbl)
{
    for (int i = 0; i < SLOTS; i++) vtbl[i] = (void *)notimpl;
    vtbl[0] = (void *)query;
    vtbl[1] = (void *)addref;
    vtbl[2] = (void *)release;
}

int D3D11CreateDeviceAndSwapChain(void *adapter, int driverType, void *software, uint32_t flags,
    const int *levels, uint32_t levelCount, uint32_t sdk, const SwapChainDesc *desc,
    void **swapChain, void **device, int *level, void **context)
{
    if (!swapVtbl[0]) {
        fill(swapVtbl); fill(textureVtbl); fill(deviceVtbl); fill(contextVtbl);
        swapVtbl[8] = (void *)present;
        swapVtbl[9] = (void *)get_buffer;
        textureVtbl[3] = (void *)get_device;
        textureVtbl[10] = (void *)get_desc;
        deviceVtbl[5] = (void *)create_texture;
        deviceVtbl[40] = (void *)immediate_context;
        contextVtbl[14] = (void *)map;
        contextVtbl[15] = (void *)unmap;
        contextVtbl[47] = (void *)copy_resource;
        contextVtbl[57] = (void *)resolve;
    }
    if (swapChain && (!desc || desc->Width == 0 || desc->Height == 0)) return E_INVALIDARG;
    Object *dev = make(deviceVtbl, 0);
    dev->device = make(contextVtbl, 0);
    dev->device->device = dev;
    if (swapChain) {
        TextureDesc t = { desc->Width, desc->Height, 1, 1, desc->Format, desc->SampleCount ? desc->SampleCount : 1,
            desc->SampleQuality, 0, 0x20, 0, 0 };
        Object *sc = make(swapVtbl, dev);
        sc->buffer = texture(dev, &t);
        *swapChain = sc;
    }
    if (context) *context = dev->device;
    else dev->device->refs--;
    if (level) *level = 0xb000;
    if (device) *device = dev;
    else release(dev);
    return 0;
}
