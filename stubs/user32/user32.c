/*
 * Stand-in for Windows' user32 (not here), built by the test project with cc: only what
 * BrowserInput and RefreshRateDetector import. MapVirtualKey gives a US keyboard's scan codes for
 * digits, letters and the three modifiers. There is one display; its refresh rate is the number
 * in the environment variable USER32_STUB_REFRESH_RATE, and with none set EnumDisplaySettings fails.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAPVK_VK_TO_VSC 0
#define VK_SHIFT 0x10
#define VK_CONTROL 0x11
#define VK_MENU 0x12

typedef struct {
    int32_t Size, MonitorLeft, MonitorTop, MonitorRight, MonitorBottom, WorkLeft, WorkTop, WorkRight, WorkBottom, Flags;
    uint16_t DeviceName[32];
} MonitorInfoEx;

typedef struct {
    uint16_t DeviceName[32];
    int16_t SpecVersion, DriverVersion, Size, DriverExtra;
    int32_t Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
    int16_t Color, Duplex, YResolution, TtOption, Collate;
    uint16_t FormName[32];
    int16_t LogPixels;
    int32_t BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
    int32_t IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
} DeviceMode;

/* Scan codes of the US layout's letter rows, in keyboard order from the top left. */
static const char *const Rows[] = { "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" };
static const uint32_t RowStart[] = { 0x10, 0x1E, 0x2C };

uint32_t MapVirtualKey(uint32_t code, uint32_t mapType)
{
    if (mapType != MAPVK_VK_TO_VSC) return 0;
    if (code == VK_SHIFT) return 0x2A;
    if (code == VK_CONTROL) return 0x1D;
    if (code == VK_MENU) return 0x38;
    if (code >= '1' && code <= '9') return 0x02 + (code - '1');
    if (code == '0') return 0x0B;
    for (int row = 0; row < 3; row++) {
        const char *at = code >= 'A' && code <= 'Z' ? strchr(Rows[row], (int)code) : NULL;
        if (at) return RowStart[row] + (uint32_t)(at - Rows[row]);
    }
    return 0;
}

void *MonitorFromWindow(void *window, int32_t flags)
{
    (void)flags;
    return window ? (void *)1 : NULL;
}

int32_t GetMonitorInfoW(void *monitor, MonitorInfoEx *info)
{
    static const char name[] = "\\\\.\\DISPLAY1";
    if (!monitor || !info) return 0;
    memset(info->DeviceName, 0, sizeof info->DeviceName);
    for (size_t i = 0; i < sizeof name - 1; i++) info->DeviceName[i] = (uint16_t)name[i];
    return 1;
}

int32_t EnumDisplaySettingsW(const uint16_t *device, int32_t mode, DeviceMode *settings)
{
    (void)device; (void)mode;
    const char *rate = getenv("USER32_STUB_REFRESH_RATE");
    if (!rate || !*rate || !settings) return 0;
    settings->DisplayFrequency = atoi(rate);
    return 1;
}

int32_t GetMonitorInfo(void *monitor, MonitorInfoEx *info) { return GetMonitorInfoW(monitor, info); }
int32_t EnumDisplaySettings(const uint16_t *device, int32_t mode, DeviceMode *settings) { return EnumDisplaySettingsW(device, mode, settings); }
