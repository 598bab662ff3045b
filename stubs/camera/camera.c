/* Stand-in for libEvrizaCamera, the small native camera bridge that Webcam.cs calls (AVFoundation on
 * the Mac). This machine has no camera: this one offers a single camera that serves frames of a drawn
 * test card, a dark scribble on light paper that moves a little from frame to frame.
 * Built to libEvrizaCamera.so beside the program by EvrizaDrop.csproj where cc is present.
 * API: every pointer it returns (JSON, error text, frame) goes back to fbcam_vrij.
 *   char *fbcam_apparaten(void)                    JSON list [{"id":..,"naam":..}]
 *   char *fbcam_start(const char *id)              NULL = started, else an error text (id NULL = default)
 *   unsigned char *fbcam_beeld(int *b, int *h)     newest frame, RGBA, or NULL while warming up / stopped
 *   void fbcam_stop(void)
 *   void fbcam_vrij(void *p)
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define BREEDTE 1280
#define HOOGTE 720
#define ID "standin-testbeeld"
#define OPWARMEN 0.15 /* seconds without a frame after start, as a real camera warms up */

static int aan;
static double begin;

static double nu(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static char *kopie(const char *s) {
    char *p = malloc(strlen(s) + 1);
    if (p) strcpy(p, s);
    return p;
}

char *fbcam_apparaten(void) {
    return kopie("[{\"id\":\"" ID "\",\"naam\":\"Test card (stand-in camera)\"}]");
}

char *fbcam_start(const char *id) {
    if (id && *id && strcmp(id, ID) != 0) return kopie("This camera is not connected.");
    aan = 1;
    begin = nu();
    return NULL;
}

void fbcam_stop(void) { aan = 0; }

void fbcam_vrij(void *p) { free(p); }

/* A round pen tip of radius r at (x, y), in ink colour. */
static void stip(unsigned char *px, double x, double y, double r) {
    int x0 = (int)(x - r), x1 = (int)(x + r) + 1, y0 = (int)(y - r), y1 = (int)(y + r) + 1;
    for (int j = y0 < 0 ? 0 : y0; j <= y1 && j < HOOGTE; j++)
        for (int i = x0 < 0 ? 0 : x0; i <= x1 && i < BREEDTE; i++) {
            double dx = i - x, dy = j - y;
            if (dx * dx + dy * dy > r * r) continue;
            unsigned char *p = px + 4 * (j * BREEDTE + i);
            p[0] = 25; p[1] = 30; p[2] = 60; p[3] = 255;
        }
}

unsigned char *fbcam_beeld(int *breedte, int *hoogte) {
    *breedte = 0; *hoogte = 0;
    if (!aan) return NULL;
    double t = nu() - begin;
    if (t < OPWARMEN) return NULL;
    unsigned char *px = malloc(BREEDTE * HOOGTE * 4);
    if (!px) return NULL;

    /* Light paper, a little darker towards the edges, on a light desk. */
    for (int j = 0; j < HOOGTE; j++)
        for (int i = 0; i < BREEDTE; i++) {
            unsigned char *p = px + 4 * (j * BREEDTE + i);
            int papier = i > 140 && i < BREEDTE - 140 && j > 100 && j < HOOGTE - 100;
            double dx = (i - BREEDTE / 2.0) / BREEDTE, dy = (j - HOOGTE / 2.0) / HOOGTE;
            int v = papier ? (int)(240 - 60 * (dx * dx + dy * dy)) : 200;
            p[0] = (unsigned char)v; p[1] = (unsigned char)v; p[2] = (unsigned char)(v - 6); p[3] = 255;
        }

    /* The scribble: a looping line across the paper, drawn as a string of pen tips; it sways slowly. */
    double zwaai = 6 * sin(t * 2);
    for (double s = 0; s < 1; s += 0.0004) {
        double x = 260 + 760 * s + 45 * cos(s * 40);
        double y = HOOGTE / 2.0 + zwaai + 90 * sin(s * 9) * (1 - s) - 55 * sin(s * 40);
        stip(px, x, y, 4);
    }
    *breedte = BREEDTE; *hoogte = HOOGTE;
    return px;
}
