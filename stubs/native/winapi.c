/* Stand-in for the Windows API functions GarteMex calls in user32, uxtheme, psapi, winmm and
   powrprof (stubs/host maps those DLLs here through MONO_CONFIG). Power plans are kept in
   $GARTEMEX_HOST/power, the files stubs/bin/powercfg.exe reads and writes. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int ShowScrollBar(void *window, int bar, int show) { return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wParam, void *lParam) { return 0; }
int RedrawWindow(void *window, void *rect, void *region, unsigned flags) { return 1; }
int SetWindowTheme(void *window, const void *subApp, const void *subIdList) { return 0; }
int EmptyWorkingSet(void *process) { return 1; }

static FILE *state(const char *name, const char *mode)
{
    char path[1024];
    snprintf(path, sizeof path, "%s/%s", getenv("GARTEMEX_HOST") ?: ".", name);
    return fopen(path, mode);
}

/* The volume is kept as the DWORD the caller passed: left channel low word, right high word. */
unsigned waveOutSetVolume(void *device, uint32_t volume)
{
    FILE *f = state("volume", "w");
    if (!f) return 1;
    fprintf(f, "0x%08x\n", volume);
    fclose(f);
    return 0;
}

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

static void text(char *s, const GUID *g)
{
    sprintf(s, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->Data1, g->Data2, g->Data3,
        g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
}

/* A scheme exists when its GUID starts a line of power/schemes ("guid name"). */
static int known(const GUID *scheme)
{
    char want[40], line[256];
    int found = 0;
    FILE *f = state("power/schemes", "r");
    text(want, scheme);
    while (f && !found && fgets(line, sizeof line, f)) found = strncmp(line, want, 36) == 0;
    if (f) fclose(f);
    return found;
}

/* power/<scheme>.<subgroup>.<setting> holds "ac dc" in decimal; a missing file reads as 0 0. */
static FILE *setting(const GUID *scheme, const GUID *group, const GUID *id, const char *mode)
{
    char name[160];
    strcpy(name, "power/");
    text(name + 6, scheme); name[42] = '.';
    text(name + 43, group); name[79] = '.';
    text(name + 80, id);
    return state(name, mode);
}

static uint32_t readIndex(const GUID *scheme, const GUID *group, const GUID *id, int dc, uint32_t *value)
{
    uint32_t v[2] = { 0, 0 };
    FILE *f;
    if (!known(scheme)) return 2;
    if ((f = setting(scheme, group, id, "r"))) { if (fscanf(f, "%u %u", &v[0], &v[1]) != 2) v[0] = v[1] = 0; fclose(f); }
    *value = v[dc];
    return 0;
}

static uint32_t writeIndex(const GUID *scheme, const GUID *group, const GUID *id, int dc, uint32_t value)
{
    uint32_t v[2];
    FILE *f;
    if (readIndex(scheme, group, id, 0, &v[0]) || readIndex(scheme, group, id, 1, &v[1])) return 2;
    v[dc] = value;
    if (!(f = setting(scheme, group, id, "w"))) return 5;
    fprintf(f, "%u %u\n", v[0], v[1]);
    fclose(f);
    return 0;
}

uint32_t PowerGetActiveScheme(void *root, GUID **scheme)
{
    unsigned x[11], i;
    FILE *f = state("power/active", "r");
    int n = f ? fscanf(f, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &x[0], &x[1], &x[2], &x[3], &x[4],
        &x[5], &x[6], &x[7], &x[8], &x[9], &x[10]) : 0;
    if (f) fclose(f);
    if (n != 11) return 2;
    /* The caller frees this with LocalFree (Marshal.FreeHGlobal, which is free() under Mono). */
    *scheme = malloc(sizeof(GUID));
    (*scheme)->Data1 = x[0]; (*scheme)->Data2 = x[1]; (*scheme)->Data3 = x[2];
    for (i = 0; i < 8; i++) (*scheme)->Data4[i] = x[3 + i];
    return 0;
}

uint32_t PowerSetActiveScheme(void *root, const GUID *scheme)
{
    char s[40];
    FILE *f;
    if (!known(scheme)) return 2;
    if (!(f = state("power/active", "w"))) return 5;
    text(s, scheme);
    fprintf(f, "%s\n", s);
    fclose(f);
    return 0;
}

uint32_t PowerReadACValueIndex(void *root, const GUID *scheme, const GUID *group, const GUID *id, uint32_t *value) { return readIndex(scheme, group, id, 0, value); }
uint32_t PowerReadDCValueIndex(void *root, const GUID *scheme, const GUID *group, const GUID *id, uint32_t *value) { return readIndex(scheme, group, id, 1, value); }
uint32_t PowerWriteACValueIndex(void *root, const GUID *scheme, const GUID *group, const GUID *id, uint32_t value) { return writeIndex(scheme, group, id, 0, value); }
uint32_t PowerWriteDCValueIndex(void *root, const GUID *scheme, const GUID *group, const GUID *id, uint32_t value) { return writeIndex(scheme, group, id, 1, value); }
