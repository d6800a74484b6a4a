/*
 * Stand-in for the MIL device library (mil.dll), built as libmil.so, with only the functions the
 * GigE explorer calls. Its cameras are the lines of the text file that MILSTUB_CAMERAS names,
 * "system-number MAC IPv4" (0 00-1A-2B-3C-4D-5E 192.168.10.21), read afresh at each count inquiry.
 * Build: gcc -shared -fPIC -o libmil.so mil.c
 */
#include <stdio.h>
#include <stdlib.h>

typedef long long MIL_INT;

#define M_NULL 0
/* The same numbers as in src/GigeExplorer.cs. */
#define M_GIGE_CAMERA_COUNT 0x7010
#define M_GIGE_CAMERA_SYSTEM_NUM 0x8000
#define M_GIGE_CAMERA_MAC_HIGH 0x9000
#define M_GIGE_CAMERA_MAC_LOW 0xA000
#define M_GIGE_CAMERA_IP_ADDRESS 0xB000
#define CAMERA_CODE_RANGE 0x1000

#define MAX_SYSTEMS 16
#define MAX_CAMERAS 256
#define MAX_CONTROLS 64

struct camera { MIL_INT system_num, mac_high, mac_low, ip; };

static MIL_INT next_id = 1, app_id = M_NULL;
static MIL_INT systems[MAX_SYSTEMS];            /* system id by number, M_NULL when free */
static struct camera seen[MAX_CAMERAS];         /* cameras on allocated systems at the last count */
static int seen_count;
static MIL_INT control_type[MAX_CONTROLS], control_value[MAX_CONTROLS];
static int control_count;

static int read_cameras(struct camera *out)
{
    const char *path = getenv("MILSTUB_CAMERAS");
    char line[256];
    unsigned m[6], a, b, c, d;
    long long num;
    int n = 0;
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return 0;
    while (n < MAX_CAMERAS && fgets(line, sizeof line, f))
        if (sscanf(line, "%lld %x-%x-%x-%x-%x-%x %u.%u.%u.%u", &num, &m[0], &m[1], &m[2], &m[3], &m[4], &m[5],
                   &a, &b, &c, &d) == 11) {
            out[n].system_num = num;
            out[n].mac_high = m[0] << 8 | m[1];
            out[n].mac_low = (MIL_INT)m[2] << 24 | m[3] << 16 | m[4] << 8 | m[5];
            out[n].ip = (MIL_INT)a << 24 | b << 16 | c << 8 | d;
            n++;
        }
    fclose(f);
    return n;
}

MIL_INT MappAllocW(const unsigned short *server, MIL_INT flag, MIL_INT *id)
{
    app_id = next_id++;
    if (id)
        *id = app_id;
    return app_id;
}

void MappFree(MIL_INT id)
{
    if (id == app_id)
        app_id = M_NULL;
}

/* Succeeds when the file lists a camera on this system number or a higher one. */
MIL_INT MsysAllocW(MIL_INT context, const unsigned short *descriptor, MIL_INT num, MIL_INT flag, MIL_INT *id)
{
    struct camera all[MAX_CAMERAS];
    int i, n = read_cameras(all);
    MIL_INT sys = M_NULL;
    for (i = 0; i < n && num >= 0 && num < MAX_SYSTEMS; i++)
        if (all[i].system_num >= num) {
            sys = systems[num] = next_id++;
            break;
        }
    if (id)
        *id = sys;
    return sys;
}

void MsysFree(MIL_INT id)
{
    int i;
    for (i = 0; i < MAX_SYSTEMS; i++)
        if (systems[i] == id)
            systems[i] = M_NULL;
}

void MappControl(MIL_INT context, MIL_INT type, MIL_INT value)
{
    int i;
    for (i = 0; i < control_count && control_type[i] != type; i++)
        ;
    if (i == MAX_CONTROLS)
        return;
    control_type[i] = type;
    control_value[i] = value;
    if (i == control_count)
        control_count++;
}

MIL_INT MappInquire(MIL_INT context, MIL_INT type, void *result)
{
    struct camera all[MAX_CAMERAS];
    MIL_INT value = 0, index = type % CAMERA_CODE_RANGE;
    int i, n;
    if (type == M_GIGE_CAMERA_COUNT) {
        n = read_cameras(all);
        for (i = seen_count = 0; i < n; i++)
            if (all[i].system_num >= 0 && all[i].system_num < MAX_SYSTEMS && systems[all[i].system_num] != M_NULL)
                seen[seen_count++] = all[i];
        value = seen_count;
    } else if (type >= M_GIGE_CAMERA_SYSTEM_NUM && type < M_GIGE_CAMERA_IP_ADDRESS + CAMERA_CODE_RANGE) {
        if (index < seen_count)
            switch (type - index) {
            case M_GIGE_CAMERA_SYSTEM_NUM: value = seen[index].system_num; break;
            case M_GIGE_CAMERA_MAC_HIGH: value = seen[index].mac_high; break;
            case M_GIGE_CAMERA_MAC_LOW: value = seen[index].mac_low; break;
            default: value = seen[index].ip; break;
            }
    } else
        for (i = 0; i < control_count; i++)
            if (control_type[i] == type)
                value = control_value[i];
    if (result)
        *(MIL_INT *)result = value;
    return value;
}
