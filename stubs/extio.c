/* Stand-in for an ExtIO receiver driver and its radio: it streams a computed complex tone in the
   sample type it reports, so the bridge's code runs without hardware. Settings come from the
   environment: EXTIO_TYPE (sample type, 3 or 7), EXTIO_RATE (Hz), EXTIO_TONE (offset, Hz) and
   EXTIO_CONTROL (a file of changes read before each block, standing in for the driver's window). */
#include <math.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define BLOCK 512

typedef int (*callback_t)(int count, int status, float offset, void *data);

static callback_t cb;
static int type, rate, tone, lo;
static volatile bool running;
static pthread_t thread;

static int setting(const char *name, int value)
{
  const char *v = getenv(name);
  return v ? atoi(v) : value;
}

bool InitHW(char *name, char *model, int *t)
{
  type = setting("EXTIO_TYPE", 3);
  rate = setting("EXTIO_RATE", 48000);
  tone = setting("EXTIO_TONE", 1000);
  strcpy(name, "Stand-in radio");
  strcpy(model, "Tone generator");
  *t = type;
  return true;
}

bool OpenHW(void) { return true; }
void SetCallback(callback_t c) { cb = c; }
int GetHWSR(void) { return rate; }
int GetHWLO(void) { return lo; }
void CloseHW(void) {}

/* Applies the lines "rate N", "lo N" and "swap 1|0" of the control file, if there is one, and
   tells the bridge of each change with its status event. */
static void control(void)
{
  const char *path = getenv("EXTIO_CONTROL");
  FILE *f = path ? fopen(path, "r") : NULL;
  if (!f) return;
  remove(path);
  char key[16];
  int v;
  while (fscanf(f, "%15s %d", key, &v) == 2)
  {
    if (!strcmp(key, "rate")) { rate = v; cb(-1, 100, 0, NULL); }
    else if (!strcmp(key, "lo")) { lo = v; cb(-1, 101, 0, NULL); }
    else if (!strcmp(key, "swap")) cb(-1, v ? 116 : 117, 0, NULL);
  }
  fclose(f);
}

static void *run(void *arg)
{
  short s16[2 * BLOCK];
  float f32[2 * BLOCK];
  long long n = 0;
  while (running)
  {
    /* Like a radio, a block is handed on once its duration has passed. */
    usleep(BLOCK * 1000000LL / rate);
    control();
    for (int i = 0; i < BLOCK; i++, n++)
    {
      double a = 2 * M_PI * tone * n / rate, I = 0.5 * cos(a), Q = 0.5 * sin(a);
      if (type == 7) { f32[2 * i] = I; f32[2 * i + 1] = Q; }
      else { s16[2 * i] = I * 32767; s16[2 * i + 1] = Q * 32767; }
    }
    cb(BLOCK, 0, 0, type == 7 ? (void *)f32 : (void *)s16);
  }
  return arg;
}

/* Tunes to hz rounded down to the radio's 1 kHz step and starts streaming. */
int StartHW(int hz)
{
  lo = hz - hz % 1000;
  running = true;
  pthread_create(&thread, NULL, run, NULL);
  return BLOCK;
}

void StopHW(void)
{
  if (!running) return;
  running = false;
  pthread_join(thread, NULL);
}
