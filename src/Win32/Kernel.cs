using System;
using System.Runtime.InteropServices;

namespace Win32
{
  /// <summary>
  /// Sequential layout mirrors the native OVERLAPPED. The IntPtr fields keep pointer size on both
  /// 32- and 64-bit processes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct OVERLAPPED
  {
    public IntPtr Internal;
    public IntPtr InternalHigh;
    /// <summary>
    /// Offset and OffsetHigh together form the 64-bit file position, low word first.
    /// </summary>
    public UInt32 Offset;
    public UInt32 OffsetHigh;
    public IntPtr hEvent;
  }

  /// <summary>
  /// kernel32.dll, as SignalGenerator and HIDDevice call it.
  /// </summary>
  public static class Kernel
  {
    public const UInt32 GENERIC_READ = 0x80000000;
    public const UInt32 GENERIC_WRITE = 0x40000000;
    public const UInt32 FILE_SHARE_READ = 0x00000001;
    public const UInt32 FILE_SHARE_WRITE = 0x00000002;
    public const UInt32 OPEN_EXISTING = 3;
    /// <summary>
    /// CreateFile returns this value, not zero, on failure.
    /// </summary>
    public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    /// <summary>
    /// CharSet.Unicode marshals the path as UTF-16 to match the W entry point.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode)]
    public static extern IntPtr CreateFile(String _FileName, UInt32 _DesiredAccess, UInt32 _ShareMode, IntPtr _SecurityAttributes, UInt32 _CreationDisposition, UInt32 _FlagsAndAttributes, IntPtr _TemplateFile);

    [DllImport("kernel32.dll")]
    public static extern Int32 CloseHandle(IntPtr _Handle);

    [DllImport("kernel32.dll")]
    public static extern Int32 PurgeComm(IntPtr _Handle, UInt32 _Flags);

    /// <summary>
    /// The buffer behind _Buffer must stay valid until the operation completes, not just until the
    /// call returns.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern Int32 WriteFile(IntPtr _Handle, IntPtr _Buffer, Int32 _NumberOfBytesToWrite, ref Int32 _NumberOfBytesWritten, ref OVERLAPPED _Overlapped);

    [DllImport("kernel32.dll")]
    public static extern Int32 ReadFile(IntPtr _Handle, IntPtr _Buffer, Int32 _NumberOfBytesToRead, ref Int32 _NumberOfBytesRead, ref OVERLAPPED _Overlapped);
  }
}
