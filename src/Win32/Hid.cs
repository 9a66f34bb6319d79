using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32
{
  [StructLayout(LayoutKind.Sequential)]
  public struct HIDD_ATTRIBUTES
  {
    public Int32 Size;
    public UInt16 VendorID;
    public UInt16 ProductID;
    public UInt16 VersionNumber;
  }

  /// <summary>
  /// hid.dll, as HIDDevice and USBDongle call it. Its BOOLEAN results are one byte.
  /// </summary>
  public static class Hid
  {
    [DllImport("hid.dll")]
    public static extern void HidD_GetHidGuid(out Guid _HidGuid);

    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern Boolean HidD_GetAttributes(IntPtr _HidDeviceObject, ref HIDD_ATTRIBUTES _Attributes);

    /// <summary>
    /// _BufferLength is in bytes; the serial comes back as UTF-16.
    /// </summary>
    [DllImport("hid.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern Boolean HidD_GetSerialNumberString(IntPtr _HidDeviceObject, StringBuilder _Buffer, Int32 _BufferLength);
  }
}
