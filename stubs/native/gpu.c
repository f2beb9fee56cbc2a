/* Stand-in for the GPU drivers behind kernel32 LoadLibraryExW/GetProcAddress: NVIDIA's nvapi64.dll
   (nvapi_QueryInterface, the DRS calls on the global profile) and AMD's amdadlx64.dll (ADLX 3D settings
   of one adapter). Settings persist in $GARTEMEX_HOST/gpu/nvapi.txt and adlx.txt; a file
   gpu/nvapi.missing or gpu/adlx.missing makes that library absent. Other libraries go to dlopen/dlsym. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

static const char *gpu_path(const char *file)
{
    static char buf[4096];
    const char *root = getenv("GARTEMEX_HOST");
    snprintf(buf, sizeof buf, "%s/gpu", root ? root : ".");
    mkdir(buf, 0755);
    snprintf(buf + strlen(buf), sizeof buf - strlen(buf), "/%s", file);
    return buf;
}

/* NVAPI: rows "id supported present predefined location value default"; the last one (rBAR) is unsupported. */
typedef struct { uint32_t id, supported, present, predefined, location, value, def; } nv_row;
static nv_row nv[32] = {
    {274197361, 1, 1, 1, 0, 0, 0}, {13510289, 1, 1, 1, 0, 0, 0}, {3066610, 1, 1, 0, 0, 0, 0},
    {277041154, 1, 0, 0, 0, 0, 0}, {11041231, 1, 1, 1, 0, 0x60925292, 0x60925292}, {276757595, 1, 1, 0, 0, 1, 0},
    {276089202, 1, 1, 1, 0, 0, 0}, {10011052, 1, 1, 1, 0, 1, 1}, {549528094, 1, 1, 0, 0, 1, 0}, {983226, 0, 0, 0, 0, 0, 0}};
static int nv_count = 10;
enum { NV_SIZE = 12320, NV_ID = 4100, NV_TYPE = 4104, NV_LOCATION = 4108, NV_PREDEFINED = 4112, NV_VALUE = 8220,
       NV_NOT_FOUND = -160, NV_NOT_SUPPORTED = -104, NV_BAD_VERSION = -9 };
static int nv_session;

static void nv_save(void)
{
    FILE *f = fopen(gpu_path("nvapi.txt"), "w");
    if (!f) return;
    for (int i = 0; i < nv_count; i++)
        fprintf(f, "%u %u %u %u %u %u %u\n", nv[i].id, nv[i].supported, nv[i].present, nv[i].predefined, nv[i].location, nv[i].value, nv[i].def);
    fclose(f);
}

static void nv_load(void)
{
    FILE *f = fopen(gpu_path("nvapi.txt"), "r");
    if (!f) { nv_save(); return; }
    nv_row r;
    for (nv_count = 0; nv_count < 32 && fscanf(f, "%u %u %u %u %u %u %u", &r.id, &r.supported, &r.present, &r.predefined, &r.location, &r.value, &r.def) == 7;)
        nv[nv_count++] = r;
    fclose(f);
}

static nv_row *nv_find(uint32_t id)
{
    for (int i = 0; i < nv_count; i++) if (nv[i].id == id) return &nv[i];
    return NULL;
}

#define U32(rec, off) (*(uint32_t *)((char *)(rec) + (off)))
static int nv_init(void) { return 0; }
static int nv_create(void **s) { *s = &nv_session; return 0; }
static int nv_loadsettings(void *s) { nv_load(); return 0; }
static int nv_baseprofile(void *s, void **p) { *p = nv; return 0; }
static int nv_savesettings(void *s) { nv_save(); return 0; }
static int nv_destroy(void *s) { return 0; }

static int nv_get(void *s, void *p, uint32_t id, void *rec)
{
    if (U32(rec, 0) != (NV_SIZE | 1 << 16)) return NV_BAD_VERSION;
    nv_row *r = nv_find(id);
    if (r && !r->supported) return NV_NOT_SUPPORTED;
    if (!r || !r->present) return NV_NOT_FOUND;
    U32(rec, NV_TYPE) = 0; U32(rec, NV_LOCATION) = r->location; U32(rec, NV_PREDEFINED) = r->predefined; U32(rec, NV_VALUE) = r->value;
    return 0;
}

static int nv_set(void *s, void *p, void *rec)
{
    if (U32(rec, 0) != (NV_SIZE | 1 << 16)) return NV_BAD_VERSION;
    nv_row *r = nv_find(U32(rec, NV_ID));
    if (!r || !r->supported || U32(rec, NV_TYPE) != 0) return NV_NOT_SUPPORTED;
    r->value = U32(rec, NV_VALUE); r->present = 1; r->predefined = 0; r->location = 0;
    return 0;
}

static int nv_delete(void *s, void *p, uint32_t id)
{
    nv_row *r = nv_find(id);
    if (!r || !r->present) return NV_NOT_FOUND;
    r->present = 0;
    return 0;
}

static int nv_restoredefault(void *s, void *p, uint32_t id)
{
    nv_row *r = nv_find(id);
    if (!r || !r->supported) return NV_NOT_SUPPORTED;
    r->value = r->def; r->present = 1; r->predefined = 1; r->location = 0;
    return 0;
}

static void *nvapi_QueryInterface(uint32_t id)
{
    switch (id)
    {
    case 0x0150E828: return nv_init;
    case 0x0694D52E: return nv_create;
    case 0x375DBD6B: return nv_loadsettings;
    case 0xDA8466A0: return nv_baseprofile;
    case 0x73BF8338: return nv_get;
    case 0x577DD202: return nv_set;
    case 0xE4A26362: return nv_delete;
    case 0x53F0381E: return nv_restoredefault;
    case 0xFCBC7E14: return nv_savesettings;
    case 0xDAD9CFF8: return nv_destroy;
    default: return NULL;
    }
}

/* ADLX: every object starts with one shared vtable whose thunks dispatch on (kind, slot). Features are
   the 3D settings services slots; "mode" ones read/write int, the others bool. adlx.txt: "slot supported value". */
enum { SYSTEM, LIST, GPU, SERVICES, FEATURE };
typedef struct { void **vt; int kind, index; } ax_obj;
typedef struct { int slot, mode, read, write; uint32_t supported, value; } ax_feature;
static ax_feature ax[] = {
    {3, 0, 4, 5, 1, 0}, {4, 0, 4, 8, 1, 1}, {5, 0, 4, 7, 1, 0}, {7, 0, 4, 5, 1, 0}, {8, 1, 5, 6, 1, 1},
    {9, 0, 4, 7, 1, 1}, {10, 1, 4, 7, 1, 1}, {11, 0, 4, 5, 1, 1}, {12, 0, 4, 6, 1, 1}, {13, 1, 4, 6, 1, 1}};
enum { AX_COUNT = sizeof ax / sizeof ax[0], AX_OK = 0, AX_FAIL = 1 };
static void *ax_vt[17];
static ax_obj ax_system = {ax_vt, SYSTEM}, ax_list = {ax_vt, LIST}, ax_gpu = {ax_vt, GPU}, ax_services = {ax_vt, SERVICES}, ax_features[AX_COUNT];

static void ax_save(void)
{
    FILE *f = fopen(gpu_path("adlx.txt"), "w");
    if (!f) return;
    for (int i = 0; i < AX_COUNT; i++) fprintf(f, "%d %u %u\n", ax[i].slot, ax[i].supported, ax[i].value);
    fclose(f);
}

static void ax_load(void)
{
    FILE *f = fopen(gpu_path("adlx.txt"), "r");
    if (!f) { ax_save(); return; }
    int slot; uint32_t supported, value;
    while (fscanf(f, "%d %u %u", &slot, &supported, &value) == 3)
        for (int i = 0; i < AX_COUNT; i++) if (ax[i].slot == slot) { ax[i].supported = supported; ax[i].value = value; }
    fclose(f);
}

static intptr_t ax_call(ax_obj *o, int slot, intptr_t a, intptr_t b)
{
    switch (o->kind)
    {
    case SYSTEM:
        if (slot == 1) { *(void **)a = &ax_list; return AX_OK; }
        if (slot == 7) { *(void **)a = &ax_services; return AX_OK; }
        return AX_FAIL;
    case LIST:
        if (slot == 3) return 1;
        if (slot == 11 && a == 0) { *(void **)b = &ax_gpu; return AX_OK; }
        break;
    case SERVICES:
        for (int i = 0; i < AX_COUNT; i++)
            if (ax[i].slot == slot) { ax_features[i] = (ax_obj){ax_vt, FEATURE, i}; *(void **)b = &ax_features[i]; return AX_OK; }
        break;
    case FEATURE:
    {
        ax_feature *f = &ax[o->index];
        if (slot == 3) { *(uint8_t *)a = f->supported != 0; return AX_OK; }
        if (!f->supported) return AX_FAIL;
        if (slot == f->read) { if (f->mode) *(int32_t *)a = f->value; else *(uint8_t *)a = f->value != 0; return AX_OK; }
        if (slot == f->write) { f->value = f->mode ? (uint32_t)(int32_t)a : (uint8_t)a != 0; ax_save(); return AX_OK; }
        break;
    }
    }
    /* Slot 1 of every interface but the system is Release; the objects are static. */
    return slot == 1 ? 0 : AX_FAIL;
}

#define AX_THUNK(n) static intptr_t ax_##n(ax_obj *o, intptr_t a, intptr_t b) { return ax_call(o, n, a, b); }
AX_THUNK(0) AX_THUNK(1) AX_THUNK(2) AX_THUNK(3) AX_THUNK(4) AX_THUNK(5) AX_THUNK(6) AX_THUNK(7) AX_THUNK(8)
AX_THUNK(9) AX_THUNK(10) AX_THUNK(11) AX_THUNK(12) AX_THUNK(13) AX_THUNK(14) AX_THUNK(15) AX_THUNK(16)
static void *ax_vt[17] = {ax_0, ax_1, ax_2, ax_3, ax_4, ax_5, ax_6, ax_7, ax_8, ax_9, ax_10, ax_11, ax_12, ax_13, ax_14, ax_15, ax_16};

static int ADLXQueryFullVersion(uint64_t *version) { *version = 0x0001000300000000ULL; return AX_OK; }
static int ADLXInitialize(uint64_t version, void **system) { ax_load(); *system = &ax_system; return AX_OK; }
static int ADLXTerminate(void) { return AX_OK; }

/* kernel32 */
static char nv_module, ax_module;

void *LoadLibraryExW(const uint16_t *file, void *reserved, uint32_t flags)
{
    char name[4096], *base;
    size_t n = 0;
    for (; file[n] && n < sizeof name - 1; n++) name[n] = (char)file[n];
    name[n] = 0;
    base = strrchr(name, '\\') ? strrchr(name, '\\') + 1 : strrchr(name, '/') ? strrchr(name, '/') + 1 : name;
    struct stat st;
    if (!strcasecmp(base, "nvapi64.dll")) return stat(gpu_path("nvapi.missing"), &st) ? &nv_module : NULL;
    if (!strcasecmp(base, "amdadlx64.dll")) return stat(gpu_path("adlx.missing"), &st) ? &ax_module : NULL;
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    if (module == &nv_module) return strcmp(name, "nvapi_QueryInterface") ? NULL : (void *)nvapi_QueryInterface;
    if (module == &ax_module)
        return !strcmp(name, "ADLXQueryFullVersion") ? (void *)ADLXQueryFullVersion : !strcmp(name, "ADLXInitialize") ? (void *)ADLXInitialize
             : !strcmp(name, "ADLXTerminate") ? (void *)ADLXTerminate : NULL;
    return dlsym(module, name);
}
