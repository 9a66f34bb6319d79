using System;
using System.Runtime.InteropServices;

namespace DeviceManagement
{
  /// <summary>
  /// The captured dongle: its serial number and its open HID handle (IntPtr.Zero when none).
  /// </summary>
  public struct USBDongleInfo
  {
    public String SerialNumber;
    public IntPtr DeviceHandle;
  }

  public static class USBDongle
  {
    /// <summary>
    /// 1 when there is no handle or the captured dongle no longer answers, 0 while it answers.
    /// </summary>
    public static Int32 NeedToRecaptureDongle(USBDongleInfo _DongleInfo)
    {
      if (_DongleInfo.DeviceHandle == IntPtr.Zero) return 1;

      Win32.HIDD_ATTRIBUTES attributes = new Win32.HIDD_ATTRIBUTES();
      attributes.Size = Marshal.SizeOf(attributes);
      return Win32.Hid.HidD_GetAttributes(_DongleInfo.DeviceHandle, ref attributes) ? 0 : 1;
    }
  }
}
