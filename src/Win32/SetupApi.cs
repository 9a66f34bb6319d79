using System;
using System.Runtime.InteropServices;

namespace Win32
{
  [StructLayout(LayoutKind.Sequential)]
  public struct SP_DEVICE_INTERFACE_DATA
  {
    /// <summary>
    /// cbSize must be set to Marshal.SizeOf of this struct before enumerating, or the call fails.
    /// </summary>
    public Int32 cbSize;
    public Guid InterfaceClassGuid;
    public Int32 Flags;
    public IntPtr Reserved;
  }

  /// <summary>
  /// setupapi.dll, as HIDDevice enumerates the HID device interfaces with it.
  /// </summary>
  public static class SetupApi
  {
    /// <summary>
    /// DIGCF_PRESENT limits the set to devices now attached. DIGCF_DEVICEINTERFACE makes the GUID
    /// an interface class.
    /// </summary>
    public const UInt32 DIGCF_PRESENT = 0x00000002;
    public const UInt32 DIGCF_DEVICEINTERFACE = 0x00000010;

    /// <summary>
    /// The returned set must be released with SetupDiDestroyDeviceInfoList.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode)]
    public static extern IntPtr SetupDiGetClassDevs(ref Guid _ClassGuid, String _Enumerator, IntPtr _hwndParent, UInt32 _Flags);

    /// <summary>
    /// Returns false once _MemberIndex passes the last interface, which ends the enumeration loop.
    /// </summary>
    [DllImport("setupapi.dll")]
    public static extern Boolean SetupDiEnumDeviceInterfaces(IntPtr _DeviceInfoSet, IntPtr _DeviceInfoData, ref Guid _InterfaceClassGuid, UInt32 _MemberIndex, ref SP_DEVICE_INTERFACE_DATA _DeviceInterfaceData);

    /// <summary>
    /// _DeviceInterfaceDetailData points to an SP_DEVICE_INTERFACE_DETAIL_DATA_W: a cbSize word, then
    /// the UTF-16 device path.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode)]
    public static extern Boolean SetupDiGetDeviceInterfaceDetail(IntPtr _DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA _DeviceInterfaceData, IntPtr _DeviceInterfaceDetailData, Int32 _DeviceInterfaceDetailDataSize, ref Int32 _RequiredSize, IntPtr _DeviceInfoData);

    /// <summary>
    /// Only call this on a set that SetupDiGetClassDevs returned successfully.
    /// </summary>
    [DllImport("setupapi.dll")]
    public static extern Boolean SetupDiDestroyDeviceInfoList(IntPtr _DeviceInfoSet);
  }
}
