using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace TSG2019.Tests
{
  /// <summary>
  /// Drives SignalGenerator as a caller does, against the stand-in in stubs/, and reads back the
  /// frames that reached it. Frame: [2]=ID, [3..4]=SubID, [5]=data length, [6..]=data.
  /// </summary>
  public class SignalGeneratorTests
  {
    #region "Stand-in"
    /// <summary>
    /// These entry points come from the kernel32.dll the test process loads. PlugIn presents a
    /// device with the given serial, Unplug removes it, SetReplyStatus sets the status replies
    /// carry, and TakeFrames drains the frames written.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern void Stub_PlugIn(String _SerialNumber);
    [DllImport("kernel32.dll")] private static extern void Stub_Unplug();
    [DllImport("kernel32.dll")] private static extern void Stub_SetReplyStatus(Byte _Status);
    [DllImport("kernel32.dll")] private static extern Int32 Stub_TakeFrames(Byte[] _Buffer, Int32 _Max);

    /// <summary>
    /// The two serials select dongle types that differ in timer limits and attenuation reference.
    /// GetSerialNumber reports only the first 10 characters.
    /// </summary>
    private const String SerialOfVSG6G2 = "SG628TEST0001";
    private const String SerialOfVSG2G5 = "SG228TEST0001";

    /// <summary>
    /// Frames are 65 bytes each, and at most 16 are read per call.
    /// </summary>
    private static Byte[][] TakeFrames()
    {
      Byte[] buffer = new Byte[65 * 16];
      Int32 count = Stub_TakeFrames(buffer, 16);
      return Enumerable.Range(0, count).Select(i => buffer.Skip(65 * i).Take(65).ToArray()).ToArray();
    }

    /// <summary>
    /// BitConverter uses host byte order, which is little-endian on x86/x64.
    /// </summary>
    private static UInt16 SubID(Byte[] _Frame) { return BitConverter.ToUInt16(_Frame, 3); }

    /// <summary>
    /// Drains the defaults frame sent on capture, so a test sees only its own frames.
    /// </summary>
    private static SignalGenerator Capture(String _SerialNumber)
    {
      Stub_PlugIn(_SerialNumber);
      SignalGenerator generator = new SignalGenerator();
      Assert.True(generator.GetUSBDongleHandle());
      TakeFrames();
      return generator;
    }

    /// <summary>
    /// Calls ExcuteRxPacket once a reply, each expected to answer status 0, and keeps the progress.
    /// </summary>
    private static List<Double> ReadReplies(SignalGenerator _Generator, Int32 _Count)
    {
      List<Double> progress = new List<Double>();
      Double value = 0;
      for (Int32 i = 0; i < _Count; i++)
      {
        // Each call consumes one reply. The progress value is the fraction of frames acknowledged
        // so far.
        Assert.Equal(0, _Generator.ExcuteRxPacket(ref value));
        progress.Add(value);
      }
      return progress;
    }

    private static String WriteLines(IEnumerable<String> _Lines)
    {
      String path = Path.GetTempFileName();
      File.WriteAllLines(path, _Lines);
      return path;
    }
    #endregion

    /// <summary>
    /// Capture sends exactly one frame: ID 1, SubID 0xFFFF, 35 data bytes, with the 1 GHz start
    /// frequency at data byte 2.
    /// </summary>
    [Fact]
    public void CapturesTheDongleAndPushesTheDefaults()
    {
      Stub_PlugIn(SerialOfVSG6G2);
      SignalGenerator generator = new SignalGenerator();

      Assert.True(generator.GetUSBDongleHandle());
      Assert.Equal("SG628TEST0", generator.GetSerialNumber());
      Byte[] frame = Assert.Single(TakeFrames());
      Assert.Equal(0x01, frame[2]);
      Assert.Equal(0xFFFF, SubID(frame));
      Assert.Equal(35, frame[5]);
      Assert.Equal(1000000000UL, BitConverter.ToUInt64(frame, 8));
    }

    /// <summary>
    /// Draining first clears frames left over from earlier tests. Without a handle, setters return
    /// Int32.MaxValue and write nothing.
    /// </summary>
    [Fact]
    public void WithoutADongleCaptureFailsAndLaterCallsGiveMaxValue()
    {
      Stub_Unplug();
      TakeFrames();
      SignalGenerator generator = new SignalGenerator();

      Assert.False(generator.GetUSBDongleHandle());
      Assert.Equal(String.Empty, generator.GetSerialNumber());
      Assert.Equal(Int32.MaxValue, generator.SetAmplitude(-5));
      Assert.Empty(TakeFrames());
    }

    /// <summary>
    /// Status 1 means the dongle must be captured again. That holds before the first capture and
    /// after unplugging.
    /// </summary>
    [Fact]
    public void TellsWhenTheDongleMustBeCapturedAgain()
    {
      Stub_PlugIn(SerialOfVSG6G2);
      SignalGenerator generator = new SignalGenerator();
      Assert.Equal(1, generator.GetDongleStatus());

      generator.GetUSBDongleHandle();
      Assert.Equal(0, generator.GetDongleStatus());

      Stub_Unplug();
      Assert.Equal(1, generator.GetDongleStatus());
    }

    /// <summary>
    /// SetDefault restores every setting and sends one full 35-byte frame.
    /// </summary>
    [Fact]
    public void SetDefaultResetsEverySettingAndSendsTheFullConfiguration()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      generator.SetFrequency(2000000000, 5000000, 7);
      generator.SetWorkingMode(3);
      generator.SetAmplitude(-5);
      TakeFrames();

      Assert.Equal(1, generator.SetDefault());
      Byte[] frame = Assert.Single(TakeFrames());
      Assert.Equal(0xFFFF, SubID(frame));
      Assert.Equal(35, frame[5]);

      UInt64 mainInterval = 0, pulseInterval = 0, delayInterval = 0;
      Byte pulseNumber = 0;
      generator.GetTimerSetting(ref mainInterval, ref pulseInterval, ref delayInterval, ref pulseNumber);
      Assert.Equal(new UInt64[] { 10000000, 1000000, 1000000, 1 }, new UInt64[] { mainInterval, pulseInterval, delayInterval, pulseNumber });
      Assert.Equal(1000000000UL, generator.GetStartFrequency());
      Assert.Equal(1000000U, generator.GetStepFrequency());
      Assert.Equal(1, generator.GetFrequencyPoints());
      Assert.Equal(0, generator.GetAmplitude());
      Assert.Equal(200U, generator.GetIQStepCount());
      Assert.Equal(new[] { 0, 1, 0 }, new[] { generator.GetWorkingModeCurrentIndex(), generator.GetClockModeCurrentIndex(), generator.GetIQModeCurrentIndex() });
      Assert.False(generator.RfIsOn());
      Assert.False(generator.LowBandIsOn());
      Assert.Equal("Single Frequency with Pulse Mod", generator.GetWorkingModeDesc()[3]);
      Assert.Equal("External", generator.GetClockModeDesc()[2]);
      Assert.Equal("Internal", generator.GetIQModeDesc()[1]);
    }

    /// <summary>
    /// SubID 1 carries these settings in one 2-byte word. Turning the low band on adds 0x0008, so
    /// 0x9014 becomes 0x901C.
    /// </summary>
    [Fact]
    public void PacksRfWorkingModeClockLowBandAndIqModeInOneWord()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      generator.SetWorkingMode(3);
      generator.SetIQMode(1);
      generator.SetClockMode(1);
      Assert.Equal(1, generator.SetRfOn(true));
      Byte[] frame = TakeFrames().Last();
      Assert.Equal(0x01, SubID(frame));
      Assert.Equal(2, frame[5]);
      Assert.Equal(0x9014, BitConverter.ToUInt16(frame, 6));

      generator.SetLowBand(true);
      Assert.Equal(0x901C, BitConverter.ToUInt16(TakeFrames().Last(), 6));
      Assert.True(generator.RfIsOn());
      Assert.True(generator.LowBandIsOn());
    }

    /// <summary>
    /// SubID 2 carries 14 bytes: an 8-byte start, a 4-byte step and a 2-byte point count.
    /// </summary>
    [Fact]
    public void SendsStartFrequencyStepAndPoints()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);

      Assert.Equal(1, generator.SetFrequency(2450000000, 1000000, 10));
      Byte[] frame = Assert.Single(TakeFrames());
      Assert.Equal(0x02, SubID(frame));
      Assert.Equal(14, frame[5]);
      Assert.Equal(2450000000UL, BitConverter.ToUInt64(frame, 6));
      Assert.Equal(1000000U, BitConverter.ToUInt32(frame, 14));
      Assert.Equal(10, BitConverter.ToUInt16(frame, 18));
      Assert.Equal(2450000000UL, generator.GetStartFrequency());
    }

    /// <summary>
    /// SubID 4 carries 13 bytes: a UInt32 at byte 6, four UInt16 at bytes 10 to 17, and the pulse
    /// count at byte 18.
    /// </summary>
    [Fact]
    public void EncodesTheTimerWithPrescalerOrRapidCode()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);

      Assert.Equal(1, generator.SetTimer(10000500, 1000000, 1000000, 3));
      Byte[] frame = Assert.Single(TakeFrames());
      Assert.Equal(0x04, SubID(frame));
      Assert.Equal(13, frame[5]);
      Assert.Equal(720000U, BitConverter.ToUInt32(frame, 6));
      Assert.Equal(new UInt16[] { 1986, 36, 1954, 36 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt16(frame, 10 + 2 * i)));
      Assert.Equal(3, frame[18]);

      // A width under 30000 ns takes the rapid code (prescaler 0) and pulls the delay under it too.
      generator.SetTimer(1000000, 1300, 50000, 1);
      frame = Assert.Single(TakeFrames());
      Assert.Equal(new UInt16[] { 7, 0, 232, 0 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt16(frame, 10 + 2 * i)));
      UInt64 mainInterval = 0, pulseInterval = 0, delayInterval = 0;
      Byte pulseNumber = 0;
      generator.GetTimerSetting(ref mainInterval, ref pulseInterval, ref delayInterval, ref pulseNumber);
      Assert.Equal(new UInt64[] { 1000000, 1300, 29875, 1 }, new UInt64[] { mainInterval, pulseInterval, delayInterval, pulseNumber });
    }

    /// <summary>
    /// On the first type, requests are raised to a main interval of 40000, a width of 250, a delay
    /// of 710 and a count of 1. Working mode 1 raises the main interval to 400000. On the other
    /// type, values are capped at 20e9, 5e9 and a count of 250, and the delay is raised to 60000.
    /// </summary>
    [Fact]
    public void ClampsTheTimerToTheDongleTypesLimits()
    {
      UInt64 mainInterval = 0, pulseInterval = 0, delayInterval = 0;
      Byte pulseNumber = 0;
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      generator.SetTimer(1000, 100, 100, 0);
      generator.GetTimerSetting(ref mainInterval, ref pulseInterval, ref delayInterval, ref pulseNumber);
      Assert.Equal(new UInt64[] { 40000, 250, 710, 1 }, new UInt64[] { mainInterval, pulseInterval, delayInterval, pulseNumber });

      generator.SetWorkingMode(1);
      generator.SetTimer(1000, 100, 100, 0);
      generator.GetTimerSetting(ref mainInterval, ref pulseInterval, ref delayInterval, ref pulseNumber);
      Assert.Equal(400000UL, mainInterval);

      generator = Capture(SerialOfVSG2G5);
      generator.SetTimer(30000000000, 6000000000, 100, 255);
      generator.GetTimerSetting(ref mainInterval, ref pulseInterval, ref delayInterval, ref pulseNumber);
      Assert.Equal(new UInt64[] { 20000000000, 5000000000, 60000, 250 }, new UInt64[] { mainInterval, pulseInterval, delayInterval, pulseNumber });
    }

    /// <summary>
    /// The same -5 dBm is sent as 60 on one dongle type and 80 on the other.
    /// </summary>
    [Fact]
    public void SendsTheAttenuationFromTheDongleTypesReference()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      Assert.Equal(1, generator.SetAmplitude(-5));
      Byte[] frame = Assert.Single(TakeFrames());
      Assert.Equal(0x08, SubID(frame));
      Assert.Equal(60, BitConverter.ToUInt16(frame, 6));
      Assert.Equal(-5, generator.GetAmplitude());

      generator = Capture(SerialOfVSG2G5);
      generator.SetAmplitude(-5);
      Assert.Equal(80, BitConverter.ToUInt16(Assert.Single(TakeFrames()), 6));
    }

    /// <summary>
    /// At 4 GHz, +10 dBm is clamped to 0 (sent as 40). On the low band, -60 is clamped to -50 (sent
    /// as 200).
    /// </summary>
    [Fact]
    public void ClampsTheAttenuationPerBandAndAtFourGigahertz()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      generator.SetFrequency(4000000000, 1000000, 1);
      generator.SetAmplitude(10);
      Assert.Equal(40, BitConverter.ToUInt16(TakeFrames().Last(), 6));
      Assert.Equal(0, generator.GetAmplitude());

      generator.SetLowBand(true);
      generator.SetAmplitude(-60);
      Assert.Equal(200, BitConverter.ToUInt16(TakeFrames().Last(), 6));
      Assert.Equal(-50, generator.GetAmplitude());
    }

    /// <summary>
    /// Sends 500 as 499. The getter still reports 500.
    /// </summary>
    [Fact]
    public void SendsTheIqStepCountLessOne()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);

      Assert.Equal(1, generator.SetIqStepCount(500));
      Byte[] frame = Assert.Single(TakeFrames());
      Assert.Equal(0x10, SubID(frame));
      Assert.Equal(4, frame[5]);
      Assert.Equal(499U, BitConverter.ToUInt32(frame, 6));
      Assert.Equal(500U, generator.GetIQStepCount());
    }

    /// <summary>
    /// 20 frequencies produce a header frame (SubID 0x8000, count 20) and four data frames, 0x8001
    /// to 0x8004. Each of the five replies adds 0.2 to progress.
    /// </summary>
    [Fact]
    public void UploadsAHoppingListBlockByBlock()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      List<UInt64> hopping = Enumerable.Range(0, 20).Select(i => 1000000000UL + 1000000UL * (UInt64)i).ToList();
      String path = WriteLines(hopping.Select(f => f.ToString()));

      Assert.Equal(1, generator.SendHoppingFile(path));
      List<Double> progress = ReadReplies(generator, 5);
      File.Delete(path);

      Assert.Equal(new[] { 0.2, 0.4, 0.6, 0.8, 1.0 }, progress);
      Byte[][] frames = TakeFrames();
      Assert.Equal(new UInt16[] { 0x8000, 0x8001, 0x8002, 0x8003, 0x8004 }, frames.Select(SubID));
      Assert.All(frames, f => Assert.Equal(0x04, f[2]));
      Assert.Equal(20, BitConverter.ToUInt16(frames[0], 6));
      Assert.Equal(hopping, frames.Skip(1).SelectMany(f => Enumerable.Range(0, f[5] / 8).Select(k => BitConverter.ToUInt64(f, 6 + 8 * k))));
    }

    /// <summary>
    /// A non-numeric line or a missing file returns Int32.MaxValue before any frame is sent.
    /// </summary>
    [Fact]
    public void RefusesAHoppingFileWithABadLineOrMissing()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      String path = WriteLines(new[] { "1000000000", "abc", "2000000000" });

      Assert.Equal(Int32.MaxValue, generator.SendHoppingFile(path));
      File.Delete(path);
      Assert.Equal(Int32.MaxValue, generator.SendHoppingFile(path));
      Assert.Empty(TakeFrames());
    }

    /// <summary>
    /// A nonzero status is returned as is, progress stays 0, and only the header frame goes out.
    /// </summary>
    [Fact]
    public void ANonZeroReplyStatusIsReturnedAndStopsTheUpload()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      String path = WriteLines(new[] { "1000000000", "2000000000" });
      Stub_SetReplyStatus(3);

      generator.SendHoppingFile(path);
      Double progress = 0;
      Assert.Equal(3, generator.ExcuteRxPacket(ref progress));
      File.Delete(path);

      Assert.Equal(0, progress);
      Assert.Single(TakeFrames());
    }

    /// <summary>
    /// 30 pairs go out as a 4-byte count frame, then 13, 13 and 4 words, each packed as first
    /// &lt;&lt; 16 | second.
    /// </summary>
    [Fact]
    public void UploadsIqRawDataBlockByBlock()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      String path = WriteLines(Enumerable.Range(0, 30).Select(i => i + "," + (4095 - i)));

      Assert.Equal(1, generator.SendIQRawDataFile(path));
      List<Double> progress = ReadReplies(generator, 4);
      File.Delete(path);

      Assert.Equal(new[] { 0.25, 0.5, 0.75, 1.0 }, progress);
      Byte[][] frames = TakeFrames();
      Assert.Equal(new Byte[] { 4, 52, 52, 16 }, frames.Select(f => f[5]));
      Assert.All(frames, f => Assert.Equal(0x05, f[2]));
      Assert.Equal(30U, BitConverter.ToUInt32(frames[0], 6));
      Assert.Equal(Enumerable.Range(0, 30).Select(i => ((UInt32)i << 16) | (UInt32)(4095 - i)),
                   frames.Skip(1).SelectMany(f => Enumerable.Range(0, f[5] / 4).Select(k => BitConverter.ToUInt32(f, 6 + 4 * k))));
    }

    [Fact]
    public void ReadsAConfigurationRepliesStatus()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      Stub_SetReplyStatus(2);

      generator.SetRfOn(true);
      Double progress = 0;
      Assert.Equal(2, generator.ExcuteRxPacket(ref progress));
    }

    /// <summary>
    /// 100 send and read cycles may leave at most 10 more pinned objects, so every buffer must be
    /// unpinned after use.
    /// </summary>
    [Fact]
    public void LeavesNoBufferPinnedAfterSendingAndReading()
    {
      SignalGenerator generator = Capture(SerialOfVSG6G2);
      Double progress = 0;
      GC.Collect();
      Int64 pinnedBefore = GC.GetGCMemoryInfo(GCKind.FullBlocking).PinnedObjectsCount;
      for (Int32 i = 0; i < 100; i++)
      {
        generator.SetRfOn(true);
        generator.ExcuteRxPacket(ref progress);
      }
      GC.Collect();
      Assert.InRange(GC.GetGCMemoryInfo(GCKind.FullBlocking).PinnedObjectsCount, 0, pinnedBefore + 10);
    }
  }
}
