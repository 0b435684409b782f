using System;
using System.Linq;
using System.Runtime.InteropServices;
namespace Automation;

/// <summary>Detects the refresh rate of the monitor that shows a window.</summary>
public static class RefreshRateDetector
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public int MonitorLeft;
        public int MonitorTop;
        public int MonitorRight;
        public int MonitorBottom;
        public int WorkLeft;
        public int WorkTop;
        public int WorkRight;
        public int WorkBottom;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public short SpecVersion;
        public short DriverVersion;
        public short Size;
        public short DriverExtra;
        public int Fields;
        public int PositionX;
        public int PositionY;
        public int DisplayOrientation;
        public int DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TtOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FormName;
        public short LogPixels;
        public int BitsPerPel;
        public int PelsWidth;
        public int PelsHeight;
        public int DisplayFlags;
        public int DisplayFrequency;
        public int IcmMethod;
        public int IcmIntent;
        public int MediaType;
        public int DitherType;
        public int Reserved1;
        public int Reserved2;
        public int PanningWidth;
        public int PanningHeight;
    }
    private static readonly int[] CommonRates = [30, 48, 50, 60, 72, 75, 90, 100, 120, 144, 165, 170, 175, 180, 200, 240, 280, 360];
    private const int MonitorDefaultToNearest = 2;
    private const int EnumCurrentSettings = -1;
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, int flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNumber, ref DeviceMode mode);

    /// <summary>Returns the refresh rate of the window's monitor (or the primary display), snapped to a common rate when close.</summary>
    public static int GetRefreshRate(IntPtr windowHandle)
    {
        var monitor = windowHandle == IntPtr.Zero ? IntPtr.Zero : MonitorFromWindow(windowHandle, MonitorDefaultToNearest);
        string deviceName = null;
        if (monitor != IntPtr.Zero)
        {
            var info = new MonitorInfoEx
            {
                Size = Marshal.SizeOf<MonitorInfoEx>()
            };
            if (GetMonitorInfo(monitor, ref info))
            {
                deviceName = info.DeviceName;
            }
        }
        var mode = new DeviceMode
        {
            Size = (short)Marshal.SizeOf<DeviceMode>()
        };
        if (!EnumDisplaySettings(deviceName, EnumCurrentSettings, ref mode) || mode.DisplayFrequency <= 1)
        {
            return 60;
        }

        var detectedRate = mode.DisplayFrequency;
        var nearest = CommonRates.OrderBy(rate => Math.Abs(rate - detectedRate)).First();
        if (Math.Abs(nearest - detectedRate) > 2)
        {
            return Math.Clamp(detectedRate, 30, 360);
        }

        return nearest;
    }
}
