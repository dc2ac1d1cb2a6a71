/* Stand-in for runtime/beatles-input.dll, the controller helper. It reports one controller while
   beatles-input.txt lies beside it, and reads that controller's inputs from the file, one line a
   kind, for example:
     buttons 0 4      pressed buttons, numbered from 0
     hats 1           one direction mask a hat: 1 up, 2 right, 4 down, 8 left, 0 released
     axes 0 -20000    one value an axis, from -32768 to 32767
   Without the file no controller is connected. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char id[128]; char name[256]; int32_t buttons, axes, hats; } Device;
typedef struct { uint64_t buttons; int32_t axes[16]; uint8_t hats[4]; int32_t axis_count, hat_count; } State;
static const char ID[] = "standin-guitar-1";

static FILE *open_state(void) {
    Dl_info info;
    char path[4096];
    if (!dladdr((void *)open_state, &info)) return NULL;
    snprintf(path, sizeof path, "%s", info.dli_fname);
    char *name = strrchr(path, '/');
    name = name ? name + 1 : path;
    snprintf(name, sizeof path - (size_t)(name - path), "beatles-input.txt");
    return fopen(path, "r");
}

int BR_List(Device *devices, int capacity) {
    FILE *file = open_state();
    if (!file) return 0;
    fclose(file);
    if (capacity < 1) return 1;
    memset(devices, 0, sizeof *devices);
    strcpy(devices->id, ID);
    strcpy(devices->name, "Stand-in guitar controller");
    devices->buttons = 64; devices->axes = 16; devices->hats = 4;
    return 1;
}

int BR_Read(const char *id, State *state) {
    FILE *file = strcmp(id, ID) ? NULL : open_state();
    char line[1024];
    memset(state, 0, sizeof *state);
    if (!file) return 0;
    while (fgets(line, sizeof line, file)) {
        char *kind = strtok(line, " \t\r\n"), *value;
        while (kind && (value = strtok(NULL, " \t\r\n"))) {
            long n = strtol(value, NULL, 10);
            if (!strcmp(kind, "buttons") && n >= 0 && n < 64) state->buttons |= 1ULL << n;
            else if (!strcmp(kind, "hats") && state->hat_count < 4) state->hats[state->hat_count++] = (uint8_t)n;
            else if (!strcmp(kind, "axes") && state->axis_count < 16) state->axes[state->axis_count++] = (int32_t)n;
        }
    }
    fclose(file);
    return 1;
}
