using System;
using Unit;
using Xunit;

namespace TSG2019.Tests
{
  public class UnitConversionTests
  {
    [Fact]
    public void PicksTheDisplayUnitForEachType()
    {
      // Time values are in microseconds, so 2500 displays as ms.
      Assert.Equal("GHz", UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Frequency, 2450000000UL));
      Assert.Equal("ms", UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Time, 2500UL));
      Assert.Equal("dBm", UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Amplitude, -5.0));
      Assert.Equal("dB/m", UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.AntennaFactor, 0));
      Assert.Equal(String.Empty, UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Null, 0));
    }

    [Fact]
    public void ScalesIntoAndOutOfAUnit()
    {
      // ReturnValueWithoutUnit(2.5, "s") gives 2,500,000, since the base unit is microseconds.
      Assert.Equal(2.5, UnitConversion.ReturnValueWithUnit(2500000UL, "MHz"));
      Assert.Equal(2500000, UnitConversion.ReturnValueWithoutUnit(2.5, "MHz"));
      Assert.Equal(2.5, UnitConversion.ReturnValueWithUnit(2500, "ms"));
      Assert.Equal(2500000, UnitConversion.ReturnValueWithoutUnit(2.5, "s"));
    }

    /// <summary>
    /// The Int32 overload sizes by magnitude (-2500000 gives MHz). A negative Int64 throws
    /// OverflowException instead.
    /// </summary>
    [Fact]
    public void SizesAnIntFrequencyByMagnitudeButNotAnUnsignedOne()
    {
      Assert.Equal("MHz", UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Frequency, -2500000));
      Assert.Throws<OverflowException>(() => UnitConversion.ReturnPerfertUnit(UnitConversion.UnitType.Frequency, -2500000L));
    }

    /// <summary>
    /// Unit names are case-sensitive. An unknown one yields Double.MaxValue going in and the
    /// unscaled value coming out.
    /// </summary>
    [Fact]
    public void FlagsAnUnknownUnitGoingInAndLeavesItUnscaledComingOut()
    {
      Assert.Equal(Double.MaxValue, UnitConversion.ReturnValueWithUnit(5, "mhz"));
      Assert.Equal(5.0, UnitConversion.ReturnValueWithoutUnit(5.0, "mhz"));
    }

    [Fact]
    public void OffsetsAmplitudeUnitsAndDerivesTheAntennaFactor()
    {
      // From 10, index 1 gives 47, index 3 gives 117 and index 4 gives 1.2. Indexes outside 1 to 4
      // give 0.
      Assert.Equal(47, UnitConversion.Amplitude_Unit_Conversion(1, 10));
      Assert.Equal(117, UnitConversion.Amplitude_Unit_Conversion(3, 10));
      Assert.Equal(1.2, UnitConversion.Amplitude_Unit_Conversion(4, 10), 9);

      // Double.MaxValue marks which parameter to derive, and the other is left unchanged. A gain
      // of 5 at 1 GHz gives a factor of 25.21, and the reverse holds.
      Double antennaFactor = Double.MaxValue, antennaGain = 5;
      UnitConversion.Calculate_Antenna_Parameter(ref antennaFactor, ref antennaGain, 1000000000);
      Assert.Equal(25.21, antennaFactor, 9);
      Assert.Equal(5, antennaGain);
    }

    [Fact]
    public void GivesNoOffsetForAnIndexOutsideOneToFour()
    {
      Assert.Equal(0, UnitConversion.Amplitude_Unit_Conversion(0, 10));
      Assert.Equal(0, UnitConversion.Amplitude_Unit_Conversion(5, 10));
    }

    [Fact]
    public void DerivesTheAntennaGainWhenItIsTheMarkedOne()
    {
      Double antennaFactor = 25.21, antennaGain = Double.MaxValue;
      UnitConversion.Calculate_Antenna_Parameter(ref antennaFactor, ref antennaGain, 1000000000);
      Assert.Equal(5, antennaGain, 9);
      Assert.Equal(25.21, antennaFactor);
    }
  }
}
