/*
 * Stand-in for the NDI runtime library (libndi.so.5 from NDI Tools / the NDI SDK), which can't be
 * had here. It implements the five functions NdiOutputService calls, with the struct layouts it
 * marshals. Instead of sending video over the network it counts the frames each sender is given
 * and writes the last one to a PPM file named after the sender:
 *   ${TELRIRIX_NDI_FRAME_DIR:-${TMPDIR:-/tmp}}/ndi-<stream name>.ppm
 * (characters other than letters, digits, '-', '_' and '.' in the name become '_'). The file is
 * rewritten at most every 200 ms while frames arrive and once more when the sender is destroyed;
 * its header comment holds the stream name, the frame count and the FourCC. Alpha is dropped.
 * The folder is created, with its parents, where it doesn't exist.
 * Built by build.sh beside this file into bin/libndi.so.5, where LD_LIBRARY_PATH finds it.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef struct {
    const char *p_ndi_name;
    const char *p_groups;
    bool clock_video;
    bool clock_audio;
} NDIlib_send_create_t;

typedef struct {
    int xres, yres;
    int FourCC;
    int frame_rate_N, frame_rate_D;
    float picture_aspect_ratio;
    int frame_format_type;
    int64_t timecode;
    uint8_t *p_data;
    int line_stride_in_bytes;
    const char *p_metadata;
    int64_t timestamp;
} NDIlib_video_frame_v2_t;

typedef struct {
    char name[256];
    char path[4096];
    long long frames;
    int xres, yres, stride, fourcc;
    uint8_t *last;       /* copy of the last frame's pixels */
    size_t last_size;
    double last_write;   /* monotonic seconds of the last file write */
} sender_t;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

bool NDIlib_initialize(void) { return true; }

void NDIlib_destroy(void) { }

void *NDIlib_send_create(const NDIlib_send_create_t *settings)
{
    sender_t *s = calloc(1, sizeof *s);
    if (!s) return NULL;
    snprintf(s->name, sizeof s->name, "%s", settings && settings->p_ndi_name ? settings->p_ndi_name : "");

    char safe[256];
    size_t i = 0;
    for (; s->name[i] && i < sizeof safe - 1; i++) {
        char c = s->name[i];
        bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.';
        safe[i] = ok ? c : '_';
    }
    safe[i] = '\0';

    const char *dir = getenv("TELRIRIX_NDI_FRAME_DIR");
    if (!dir || !*dir) dir = getenv("TMPDIR");
    if (!dir || !*dir) dir = "/tmp";
    char made[4096];   /* the folder and its parents are made where missing */
    snprintf(made, sizeof made, "%s", dir);
    for (char *p = made + 1; *p; p++)
        if (*p == '/') { *p = '\0'; mkdir(made, 0777); *p = '/'; }
    mkdir(made, 0777);
    snprintf(s->path, sizeof s->path, "%s/ndi-%s.ppm", dir, safe);
    fprintf(stderr, "NDI stand-in: sender '%s' writes its frames to %s\n", s->name, s->path);
    return s;
}

static void write_frame(sender_t *s)
{
    if (!s->last) return;
    char tmp[4200];
    snprintf(tmp, sizeof tmp, "%s.tmp", s->path);
    FILE *f = fopen(tmp, "wb");
    if (!f) return;
    char fourcc[5] = { (char)(s->fourcc & 0xff), (char)((s->fourcc >> 8) & 0xff),
                       (char)((s->fourcc >> 16) & 0xff), (char)((s->fourcc >> 24) & 0xff), 0 };
    fprintf(f, "P6\n# ndi-stream %s\n# frames %lld\n# fourcc %s\n%d %d\n255\n",
            s->name, s->frames, fourcc, s->xres, s->yres);
    uint8_t *row = malloc((size_t)s->xres * 3);
    for (int y = 0; row && y < s->yres; y++) {
        const uint8_t *src = s->last + (size_t)y * s->stride;
        for (int x = 0; x < s->xres; x++) {   /* BGRA/BGRX to RGB */
            row[x * 3] = src[x * 4 + 2];
            row[x * 3 + 1] = src[x * 4 + 1];
            row[x * 3 + 2] = src[x * 4];
        }
        fwrite(row, 3, (size_t)s->xres, f);
    }
    free(row);
    fclose(f);
    rename(tmp, s->path);
    s->last_write = now_seconds();
}

void NDIlib_send_send_video_v2(void *instance, const NDIlib_video_frame_v2_t *frame)
{
    sender_t *s = instance;
    if (!s || !frame || !frame->p_data || frame->xres <= 0 || frame->yres <= 0) return;

    size_t size = (size_t)frame->line_stride_in_bytes * frame->yres;
    if (size != s->last_size) {
        free(s->last);
        s->last = malloc(size);
        s->last_size = s->last ? size : 0;
    }
    if (!s->last) return;
    memcpy(s->last, frame->p_data, size);
    s->xres = frame->xres;
    s->yres = frame->yres;
    s->stride = frame->line_stride_in_bytes;
    s->fourcc = frame->FourCC;
    s->frames++;

    if (s->frames == 1 || now_seconds() - s->last_write >= 0.2)
        write_frame(s);
}

void NDIlib_send_destroy(void *instance)
{
    sender_t *s = instance;
    if (!s) return;
    write_frame(s);
    fprintf(stderr, "NDI stand-in: sender '%s' sent %lld frames\n", s->name, s->frames);
    free(s->last);
    free(s);
}
