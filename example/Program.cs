using System;
using System.Globalization;
using TSG2019;
using Unit;

namespace Example
{
  /// <summary>
  /// Captures the dongle, sets frequency, amplitude, working mode 3 and RF on, prints the settings
  /// read back, and uploads a hopping file and an IQ file when given.
  /// </summary>
  internal static class Program
  {
    private static Int32 Main(String[] _Args)
    {
      UInt64 startFrequency;
      Double amplitude;
      if (_Args.Length < 2 || !UInt64.TryParse(_Args[0], out startFrequency) || !Double.TryParse(_Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out amplitude))
      {
        Console.WriteLine("usage: dotnet run --project example -- <start frequency Hz> <amplitude dBm> [hopping file] [IQ file]");
        return 2;
      }

      SignalGenerator generator = new SignalGenerator();
      if (!generator.GetUSBDongleHandle())
      {
        Console.WriteLine("No dongle found.");
        return 1;
      }
      Console.WriteLine("Serial number: " + generator.GetSerialNumber());

      generator.SetFrequency(startFrequency, 1000000, 1);
      generator.SetAmplitude(amplitude);
      generator.SetWorkingMode(3);
      generator.SetRfOn(true);

      String frequencyUnit = UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Frequency, generator.GetStartFrequency());
      Console.WriteLine("Start frequency: " + UnitConversion.ReturnValueWithUnit(generator.GetStartFrequency(), frequencyUnit) + " " + frequencyUnit);
      Console.WriteLine("Amplitude: " + generator.GetAmplitude() + " " + UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Amplitude, generator.GetAmplitude()));
      Console.WriteLine("Working mode: " + generator.GetWorkingModeDesc()[generator.GetWorkingModeCurrentIndex()]);

      if (_Args.Length > 2) Upload("Hopping list", generator.SendHoppingFile(_Args[2]), generator);
      if (_Args.Length > 3) Upload("IQ data", generator.SendIQRawDataFile(_Args[3]), generator);
      return 0;
    }

    /// <summary>
    /// Reads each reply, which sends the next block, until the progress reaches 1 or a reply
    /// status is not 0.
    /// </summary>
    private static void Upload(String _Name, Int32 _Sent, SignalGenerator _Generator)
    {
      if (_Sent == Int32.MaxValue)
      {
        Console.WriteLine(_Name + ": the library refused the file.");
        return;
      }
      Double progress = 0;
      Int32 status = 0;
      while (progress < 1 && status == 0)
      {
        status = _Generator.ExcuteRxPacket(ref progress);
        Console.WriteLine(_Name + " progress: " + progress + (status == 0 ? "" : ", reply status " + status));
      }
    }
  }
}
