using System;
using System.Collections.Generic;

namespace DongleParameter
{
  /// <summary>
  /// The cached settings of one dongle, in the units SignalGenerator keeps them: register values
  /// for periods, prescalers and attenuation, ns for intervals, Hz for frequencies.
  /// </summary>
  public struct VSG2018ParameterInfo
  {
    public Byte WorkingMode;
    public Byte IQMode;
    public Byte ClockMode;
    public Byte PulseNumber;
    public Boolean LowBand;
    public Boolean RfOn;
    public Double AmIndex;
    public Double Amplitude;
    public UInt32 FmIndex;
    public UInt32 PmIndex;
    public UInt16 AttValue;
    public UInt16 Points;
    public UInt16 SignalOnPeriod;
    public UInt16 SignalOnPrescaler;
    public UInt16 SignalOffPeriod;
    public UInt16 SignalOffPrescaler;
    public UInt16 IQSequence;
    public UInt16 HoppingSequence;
    public UInt32 StepFrequency;
    public UInt32 IQStep;
    public UInt32 MainPeriod;
    public UInt64 Frequency;
    public UInt64 WaveFrequency;
    public UInt64 MainInterval;
    public UInt64 SignalOnInterval;
    public UInt64 SignalOffInterval;
    public List<UInt64> HoppingFrequency;
    public List<UInt32> IQ;
  }

  /// <summary>
  /// One captured dongle: its USB handle and serial number, and its settings.
  /// </summary>
  public struct TSGDongleInfo
  {
    public DeviceManagement.USBDongleInfo USBDongleInfo;
    public VSG2018ParameterInfo VSG2018Para;
  }
}
