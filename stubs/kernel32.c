/* Stand-in for the three kernel32 calls the bridge makes (SetDllDirectory, LoadLibrary,
   GetProcAddress), so that Mono on Linux can load a driver built as a shared library. */
#include <dlfcn.h>
#include <errno.h>
#include <iconv.h>
#include <stdio.h>
#include <string.h>

static char dir[4096];

/* Mono passes CharSet.Unicode strings as UTF-16. */
static void utf8(const unsigned short *w, char *out, size_t size)
{
  size_t n = 0;
  while (w[n]) n++;
  size_t in = n * 2, left = size - 1;
  char *src = (char *)w, *dst = out;
  iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
  iconv(cd, &src, &in, &dst, &left);
  iconv_close(cd);
  *dst = 0;
}

int SetDllDirectory(const unsigned short *name)
{
  utf8(name, dir, sizeof dir);
  return 1;
}

void *LoadLibrary(const unsigned short *name)
{
  char path[4096], full[8192];
  utf8(name, path, sizeof path);
  /* A name without a slash is looked for in the folder SetDllDirectory gave. */
  if (!strchr(path, '/') && dir[0]) snprintf(full, sizeof full, "%s/%s", dir, path);
  else snprintf(full, sizeof full, "%s", path);
  void *h = dlopen(full, RTLD_NOW);
  if (!h) errno = 126; /* Windows' "module not found", which Mono hands to GetLastWin32Error */
  return h;
}

void *GetProcAddress(void *h, const char *name)
{
  return dlsym(h, name);
}
