/* Stand-in for Windows' winmm.dll (wave-in devices and their mixer lines), built into
   libwinmm.so so that NAudio's calls resolve under Mono. The devices are read from the text
   file named by AUDIO_DEVICES, one a line, tab-separated: state, name, device path. Wave-in
   device N is the N-th Active line. Each has one mixer line with one unsigned volume control
   (0 to 65535), whose value is kept per device path while the process runs. The structures
   are laid out as NAudio 1.10 marshals them under Mono: packed, with one-byte characters. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_BADDEVICEID 2
#define VOLUME_CONTROL_TYPE 0x50030001u
#define MAX_VOLUMES 64

#pragma pack(push, 1)
typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    char szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels, wReserved1;
    unsigned char guids[48];
} WAVEINCAPS;

typedef struct {
    int32_t cbStruct, dwDestination, dwSource, dwLineID, fdwLine;
    intptr_t dwUser;
    int32_t dwComponentType, cChannels, cConnections, cControls;
    char szShortName[16], szName[64];
    uint32_t dwType, dwDeviceID;
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    char szPname[32];
} MIXERLINE;

typedef struct {
    int32_t cbStruct, dwLineID, dwControlID, cControls, cbmxctrl;
    void *pamxctrl;
} MIXERLINECONTROLS;

typedef struct {
    uint32_t cbStruct;
    int32_t dwControlID;
    uint32_t dwControlType, fdwControl, cMultipleItems;
    char szShortName[16], szName[64];
    int32_t bounds[6], metrics[6];
} MIXERCONTROL;

typedef struct {
    int32_t cbStruct, dwControlID, cChannels;
    intptr_t hwndOwner;
    int32_t cbDetails;
    uint32_t *paDetails;
} MIXERCONTROLDETAILS;
#pragma pack(pop)

static struct { char path[512]; uint32_t value; } volumes[MAX_VOLUMES];
static int volume_count;

/* Finds the N-th Active line of the device file; fills name and path. Returns 0 when found. */
static int find_device(int number, char *name, size_t name_size, char *path, size_t path_size)
{
    const char *file_name = getenv("AUDIO_DEVICES");
    FILE *file = file_name ? fopen(file_name, "r") : NULL;
    char line[1024];
    int active = 0, result = -1;
    if (!file) return -1;
    while (result != 0 && fgets(line, sizeof line, file)) {
        char *state = strtok(line, "\t"), *device_name = strtok(NULL, "\t"), *device_path = strtok(NULL, "\r\n");
        if (!state || !device_name || strcmp(state, "Active") != 0) continue;
        if (active++ == number) {
            snprintf(name, name_size, "%s", device_name);
            snprintf(path, path_size, "%s", device_path ? device_path : "");
            result = 0;
        }
    }
    fclose(file);
    return result;
}

static int count_devices(void)
{
    char name[256], path[512];
    int count = 0;
    while (find_device(count, name, sizeof name, path, sizeof path) == 0) count++;
    return count;
}

static uint32_t *volume_of(const char *path)
{
    for (int i = 0; i < volume_count; i++)
        if (strcmp(volumes[i].path, path) == 0) return &volumes[i].value;
    if (volume_count == MAX_VOLUMES) return NULL;
    snprintf(volumes[volume_count].path, sizeof volumes[volume_count].path, "%s", path);
    volumes[volume_count].value = 65535;
    return &volumes[volume_count++].value;
}

int waveInGetNumDevs(void)
{
    return count_devices();
}

int waveInGetDevCaps(intptr_t device, WAVEINCAPS *caps, int size)
{
    char name[256], path[512];
    if (find_device((int)device, name, sizeof name, path, sizeof path) != 0) return MMSYSERR_BADDEVICEID;
    memset(caps, 0, sizeof *caps);
    snprintf(caps->szPname, sizeof caps->szPname, "%s", name);
    caps->wChannels = 1;
    return 0;
}

int waveInReset(intptr_t handle) { return 0; }

int waveInClose(intptr_t handle) { return 0; }

/* The mixer handle is the wave-in device number (NAudio passes MIXER_OBJECTF_WAVEIN). */
int mixerGetLineInfo(intptr_t mixer, MIXERLINE *line, int flags)
{
    char name[256], path[512];
    if (find_device((int)mixer, name, sizeof name, path, sizeof path) != 0) return MMSYSERR_BADDEVICEID;
    line->dwSource = 0;
    line->dwLineID = (int32_t)mixer;
    line->fdwLine = 1;
    line->cChannels = 1;
    line->cConnections = 0;
    line->cControls = 1;
    snprintf(line->szShortName, sizeof line->szShortName, "%s", name);
    snprintf(line->szName, sizeof line->szName, "%s", name);
    snprintf(line->szPname, sizeof line->szPname, "%s", name);
    line->dwDeviceID = (uint32_t)mixer;
    return 0;
}

int mixerGetLineControls(intptr_t mixer, MIXERLINECONTROLS *controls, int flags)
{
    char name[256], path[512];
    MIXERCONTROL *control = controls->pamxctrl;
    if (find_device((int)mixer, name, sizeof name, path, sizeof path) != 0) return MMSYSERR_BADDEVICEID;
    memset(control, 0, sizeof *control);
    control->cbStruct = sizeof *control;
    control->dwControlID = (int32_t)mixer;
    control->dwControlType = VOLUME_CONTROL_TYPE;
    control->fdwControl = 1;
    snprintf(control->szShortName, sizeof control->szShortName, "Volume");
    snprintf(control->szName, sizeof control->szName, "Volume");
    control->bounds[1] = 65535;
    control->metrics[0] = 65536;
    return 0;
}

/* The volume of the mixer's device, or NULL where there is none; name gets the device's name. */
static uint32_t *device_volume(intptr_t mixer, char *name, size_t name_size)
{
    char path[512];
    return find_device((int)mixer, name, name_size, path, sizeof path) == 0 ? volume_of(path) : NULL;
}

int mixerGetControlDetails(intptr_t mixer, MIXERCONTROLDETAILS *details, int flags)
{
    char name[256];
    uint32_t *volume = device_volume(mixer, name, sizeof name);
    if (!volume) return MMSYSERR_BADDEVICEID;
    for (int i = 0; i < details->cChannels; i++) details->paDetails[i] = *volume;
    return 0;
}

int mixerSetControlDetails(intptr_t mixer, MIXERCONTROLDETAILS *details, int flags)
{
    char name[256];
    uint32_t *volume = device_volume(mixer, name, sizeof name);
    if (!volume) return MMSYSERR_BADDEVICEID;
    *volume = details->paDetails[0];
    fprintf(stderr, "winmm: volume of %s set to %u of 65535\n", name, *volume);
    return 0;
}
