/* Stand-in for xinput1_4's XInputGetState, a plain stand-in controller: no controller is
 * connected (1167, ERROR_DEVICE_NOT_CONNECTED), unless the environment variable XINPUT_STUB names
 * a file: then user 0 is connected and its buttons are the hexadecimal number in that file, read
 * at each call, so writing the file drives the player's gamepad code. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t packet; uint16_t buttons; uint8_t left_trigger, right_trigger; int16_t lx, ly, rx, ry; } State;

uint32_t XInputGetState(uint32_t user, State *state) {
  const char *path = getenv("XINPUT_STUB");
  FILE *file = user == 0 && path ? fopen(path, "r") : NULL;
  if (!file) return 1167;
  unsigned buttons = 0;
  if (fscanf(file, "%x", &buttons) != 1) buttons = 0;
  fclose(file);
  memset(state, 0, sizeof *state);
  state->buttons = (uint16_t)buttons;
  return 0;
}
