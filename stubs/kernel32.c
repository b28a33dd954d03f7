/* Stand-in for the two kernel32 functions the bonus player imports, so it runs under Mono on
 * Linux: SetDllDirectory accepts any folder, LoadLibrary converts the UTF-16 path to UTF-8 and
 * dlopens it with RTLD_NOW | RTLD_GLOBAL, returning NULL on failure. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

int SetDllDirectory(const uint16_t *path) { (void)path; return 1; }

void *LoadLibrary(const uint16_t *path) {
  size_t length = 0;
  while (path[length]) length++;
  /* One UTF-16 unit takes at most three UTF-8 bytes, a surrogate pair four. */
  unsigned char *text = malloc(length * 3 + 1), *out = text;
  if (!text) return NULL;
  for (size_t i = 0; i < length; i++) {
    uint32_t c = path[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
    if (c < 0x80) *out++ = c;
    else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
    else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
  }
  *out = 0;
  void *library = dlopen((const char *)text, RTLD_NOW | RTLD_GLOBAL);
  free(text);
  return library;
}
