/*
 * STAND-IN, not the real thing: a small replacement for the Windows HID API (hid.dll,
 * setupapi.dll, kernel32.dll) with one USB card reader behind it, so that CUSBLib and the
 * HIDMSR utility run on a machine without Windows or the reader. Only the functions that
 * CApiDeclare declares are here. The reader answers the feature-report commands of
 * reader-protocol.md; its settings live only as long as the process.
 * Settings, read at each use:
 *   HIDSTUB_DEVICE  the IDs of the one device presented, as in a Windows HID path
 *                   (default vid_0483&pid_5750); "none" presents no device
 *   HIDSTUB_INPUT   a text file of card swipes: each completed ReadFile takes its next line
 *                   as one input report (report ID 0, then the line's bytes, at most 64)
 * Mono's dllmap in CUSBLib.dll.config points the three Windows DLL names at this library.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TRUE 1
#define FALSE 0
#define INPUT_LENGTH 65
#define OUTPUT_LENGTH 65
#define FEATURE_LENGTH 132
#define MAX_HANDLES 256
#define HANDLE_BASE 0x100
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_IO_PENDING 997
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED (-1)
#define HIDP_STATUS_SUCCESS 0x00110000
#define FIRMWARE_VERSION "STUB-MSR 1.00"

typedef struct
{
    uint32_t Internal, InternalHigh, Offset, OffsetHigh;
    intptr_t Event;
} OVERLAPPED;

typedef struct
{
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
    uint16_t Reserved[17];
    uint16_t Counts[10];
} HIDP_CAPS;

enum { FREE_SLOT, DEVICE_SLOT, EVENT_SLOT };

/* Open handles: a device or an event, with the event's signalled state. */
static struct { int kind, signalled; } g_handles[MAX_HANDLES];
/* The reader's settings: codes 0x01 to 0x0F keep what follows the 3 header bytes of their set command. */
static uint8_t g_settings[0x10][FEATURE_LENGTH - 3];
static uint8_t g_keymap[512];
/* Answers waiting for GetFeature: codes, first at g_nextAnswer. */
static int g_answers[13], g_answerCount, g_nextAnswer;
/* Swipes already delivered from the file named by HIDSTUB_INPUT. */
static char g_inputPath[4096];
static long g_linesUsed;

static const char *device_ids(void)
{
    const char *ids = getenv("HIDSTUB_DEVICE");
    if (ids == NULL || ids[0] == 0)
        return "vid_0483&pid_5750";
    return strcmp(ids, "none") == 0 ? NULL : ids;
}

static int slot_of(intptr_t h, int kind)
{
    int i = (int)(h - HANDLE_BASE);
    if (i < 0 || i >= MAX_HANDLES || g_handles[i].kind != kind)
    {
        errno = ERROR_INVALID_HANDLE;
        return -1;
    }
    return i;
}

static intptr_t new_handle(int kind, int signalled)
{
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (g_handles[i].kind == FREE_SLOT)
        {
            g_handles[i].kind = kind;
            g_handles[i].signalled = signalled;
            return HANDLE_BASE + i;
        }
    }
    errno = ERROR_INVALID_HANDLE;
    return -1;
}

/* An open device handle while the device is still presented; sets the error otherwise. */
static int device_ok(intptr_t h)
{
    if (slot_of(h, DEVICE_SLOT) < 0)
        return FALSE;
    if (device_ids() == NULL)
    {
        errno = ERROR_DEVICE_NOT_CONNECTED;
        return FALSE;
    }
    return TRUE;
}

/* ---- hid.dll ---- */

void HidD_GetHidGuid(uint8_t *guid)
{
    static const uint8_t hidGuid[16] = { 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11,
                                         0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
    memcpy(guid, hidGuid, sizeof hidGuid);
}

int HidD_GetPreparsedData(intptr_t h, int *preparsed)
{
    if (!device_ok(h))
        return FALSE;
    *preparsed = (int)h;
    return TRUE;
}

int HidD_FreePreparsedData(int *preparsed)
{
    (void)preparsed;
    return TRUE;
}

int HidP_GetCaps(int preparsed, HIDP_CAPS *caps)
{
    (void)preparsed;
    memset(caps, 0, sizeof *caps);
    caps->InputReportByteLength = INPUT_LENGTH;
    caps->OutputReportByteLength = OUTPUT_LENGTH;
    caps->FeatureReportByteLength = FEATURE_LENGTH;
    return HIDP_STATUS_SUCCESS;
}

int HidD_SetFeature(intptr_t h, const uint8_t *report, int length)
{
    int code;
    if (!device_ok(h))
        return FALSE;
    if (length != FEATURE_LENGTH)
    {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    code = report[1];
    if (code >= 0x01 && code <= 0x0F)
    {
        memcpy(g_settings[code], report + 3, sizeof g_settings[code]);
    }
    else if (code == 0x10 && report[3] <= 3)
    {
        memcpy(g_keymap + 128 * report[3], report + 4, 128);
    }
    else if (code == 0x83)
    {
        for (g_answerCount = 0; g_answerCount < 13; g_answerCount++)
            g_answers[g_answerCount] = 0x03 + g_answerCount;
        g_nextAnswer = 0;
    }
    else if ((code >= 0x81 && code <= 0x8F) || code == 0x91)
    {
        g_answers[0] = code - 0x80;
        g_answerCount = 1;
        g_nextAnswer = 0;
    }
    else
    {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    return TRUE;
}

int HidD_GetFeature(intptr_t h, uint8_t *report, int length)
{
    int code;
    if (!device_ok(h))
        return FALSE;
    if (length < FEATURE_LENGTH)
    {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    memset(report, 0, length);
    if (g_nextAnswer >= g_answerCount)
        return TRUE;
    code = g_answers[g_nextAnswer++];
    report[1] = (uint8_t)code;
    report[2] = 4;
    if (code == 0x11)
    {
        report[3] = (uint8_t)strlen(FIRMWARE_VERSION);
        memcpy(report + 4, FIRMWARE_VERSION, report[3]);
    }
    else
    {
        memcpy(report + 3, g_settings[code], sizeof g_settings[code]);
    }
    return TRUE;
}

/* ---- setupapi.dll ---- */

static void device_path(char *path, size_t size)
{
    snprintf(path, size, "\\\\?\\hid#%s#stub&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", device_ids());
}

intptr_t SetupDiGetClassDevs(const uint8_t *guid, const char *enumerator, int hwndParent, int flags)
{
    (void)guid; (void)enumerator; (void)hwndParent; (void)flags;
    return 0x300;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, int devInfo, const uint8_t *guid, uint32_t index, void *data)
{
    (void)set; (void)devInfo; (void)guid; (void)data;
    if (index == 0 && device_ids() != NULL)
        return TRUE;
    errno = ERROR_NO_MORE_ITEMS;
    return FALSE;
}

int SetupDiGetDeviceInterfaceDetail(intptr_t set, void *data, uint8_t *detail, uint32_t size, uint32_t *required, void *devInfo)
{
    char path[512];
    uint32_t need;
    (void)set; (void)data; (void)devInfo;
    if (device_ids() == NULL)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return FALSE;
    }
    device_path(path, sizeof path);
    need = 4 + (uint32_t)strlen(path) + 1;
    if (required != NULL)
        *required = need;
    if (detail == NULL || size < need)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return FALSE;
    }
    memcpy(detail + 4, path, strlen(path) + 1);
    return TRUE;
}

int SetupDiDestroyDeviceInfoList(intptr_t set)
{
    return set == 0x300;
}

/* ---- kernel32.dll ---- */

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, int security, uint32_t creation, uint32_t flags, int templateFile)
{
    char path[512];
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)templateFile;
    if (device_ids() != NULL)
    {
        device_path(path, sizeof path);
        if (name != NULL && strcmp(name, path) == 0)
            return new_handle(DEVICE_SLOT, FALSE);
    }
    errno = ERROR_FILE_NOT_FOUND;
    return -1;
}

int CloseHandle(intptr_t h)
{
    int i = slot_of(h, DEVICE_SLOT);
    if (i < 0)
        i = slot_of(h, EVENT_SLOT);
    if (i < 0)
        return FALSE;
    g_handles[i].kind = FREE_SLOT;
    return TRUE;
}

int CancelIo(intptr_t h)
{
    return device_ok(h);
}

intptr_t CreateEvent(int security, int manualReset, int initialState, const char *name)
{
    (void)security; (void)manualReset; (void)name;
    return new_handle(EVENT_SLOT, initialState != 0);
}

static int set_event(intptr_t h, int signalled)
{
    int i = slot_of(h, EVENT_SLOT);
    if (i < 0)
        return FALSE;
    g_handles[i].signalled = signalled;
    return TRUE;
}

int ResetEvent(intptr_t h)
{
    return set_event(h, FALSE);
}

/* The next unread line of HIDSTUB_INPUT, at most max bytes, into out; -1 when none is left. */
static int next_swipe(uint8_t *out, int max)
{
    const char *path = getenv("HIDSTUB_INPUT");
    char line[1024];
    long index = 0;
    int length = -1;
    FILE *file;
    if (path == NULL || (file = fopen(path, "r")) == NULL)
        return -1;
    if (strcmp(path, g_inputPath) != 0)
    {
        snprintf(g_inputPath, sizeof g_inputPath, "%s", path);
        g_linesUsed = 0;
    }
    while (fgets(line, sizeof line, file) != NULL)
    {
        if (index++ < g_linesUsed)
            continue;
        length = (int)strcspn(line, "\r\n");
        if (length > max)
            length = max;
        memcpy(out, line, length);
        g_linesUsed++;
        break;
    }
    fclose(file);
    return length;
}

/* Completes at once when a swipe is waiting, else stays pending; either way it reports
 * ERROR_IO_PENDING, and the event tells whether the report is there. */
int ReadFile(intptr_t h, uint8_t *buffer, int count, int *read, OVERLAPPED *overlapped)
{
    if (!device_ok(h))
        return FALSE;
    memset(buffer, 0, count);
    *read = 0;
    if (count >= INPUT_LENGTH && next_swipe(buffer + 1, INPUT_LENGTH - 1) >= 0)
    {
        overlapped->Internal = 0;
        overlapped->InternalHigh = INPUT_LENGTH;
        set_event(overlapped->Event, TRUE);
    }
    errno = ERROR_IO_PENDING;
    return FALSE;
}

/* Output reports are taken and dropped: the reader has no use for them. */
int WriteFile(intptr_t h, const uint8_t *buffer, int count, int *written, OVERLAPPED *overlapped)
{
    (void)buffer;
    if (!device_ok(h))
        return FALSE;
    *written = count;
    overlapped->InternalHigh = (uint32_t)count;
    set_event(overlapped->Event, TRUE);
    return TRUE;
}

int WaitForSingleObject(intptr_t h, int milliseconds)
{
    int i = slot_of(h, EVENT_SLOT);
    (void)milliseconds;
    if (i < 0)
        return WAIT_FAILED;
    return g_handles[i].signalled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}

int GetOverlappedResult(intptr_t h, OVERLAPPED *overlapped, int *transferred, int wait)
{
    (void)wait;
    if (!device_ok(h))
        return FALSE;
    *transferred = (int)overlapped->InternalHigh;
    return TRUE;
}
