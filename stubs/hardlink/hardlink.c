/*
 * Stand-in for kernel32.dll's CreateHardLink under Mono, which has no kernel32. install.sh builds
 * it as ~/.local/lib/libquarivik-hardlink.so and maps the call here with a <dllmap> in
 * ~/.mono/config, so every NorveRia.exe of the user reaches it. It makes a real hard link with
 * link(2) from the UTF-16 names and returns false on any failure, so UpdateEngine.Install falls
 * back to File.Copy.
 */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

static char *utf8(const uint16_t *text) {
  size_t length = 0;
  while (text[length]) length++;
  char *out = malloc(length * 3 + 1), *p = out;
  if (!out) return NULL;
  for (size_t i = 0; i < length; i++) {
    uint32_t c = text[i];
    if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
    if (c < 0x80) *p++ = (char)c;
    else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
  }
  *p = 0;
  return out;
}

int CreateHardLink(const uint16_t *newName, const uint16_t *existing, void *reserved) {
  (void)reserved;
  char *name = utf8(newName), *target = utf8(existing);
  int ok = name && target && link(target, name) == 0;
  free(name);
  free(target);
  return ok;
}
