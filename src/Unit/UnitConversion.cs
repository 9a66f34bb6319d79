/*
 * Converts measurement values between raw base quantities and display units, using the static
 * unit-name arrays both as the list of choices and as the keys matched by string comparison. A
 * caller can pass a raw value to ReturnPerfertUnit to pick a unit, then to ReturnValueWithUnit to
 * scale it, and use ReturnValueWithoutUnit to turn scaled values back. Double.MaxValue serves as
 * an "unknown" marker in ReturnValueWithUnit and Calculate_Antenna_Parameter. All members are
 * static and share no mutable state.
 */
using System;

namespace Unit
{
    // 단위 테이블 클래스
    public class UnitConversion
    {
        #region 단위 상수 정의
        // 주파수 단위
        public static readonly string[] FrequencyUnit = new string[] { "GHz", "MHz", "KHz", "Hz" };
        // Amplitude 단위
        public static readonly string[] AmplitudeUnit = new string[] { "dBm", "dBmV", "dBuV", "dBuV/m", "dBmW/m2" };
        //time 단위
        public static readonly string[] TimeUnit = new string[] { "s", "ms", "us" };
        // Gain 단위
        public static readonly string[] GainUnit = new string[] { "dB" };
        // Antenna Gain 단위
        public static readonly string[] AntennaGainUnit = new string[] { "dBi" };
        // Antenna Factor 단위
        public static readonly string[] AntennaFactorUnit = new string[] { "dB/m" };
        #endregion
        
        // Unit 종류
        public enum UnitType
        {/*
           * 호출측에 정보가 없어서, Unit convertion을 진행할 수 없는 경우
           */
            Null = 0,
            Frequency,
            Amplitude,
            Time,
            Gain,
            AntennaFactor,
            AntennaGain
        }

        /// <summary>
        /// Returns the value tied to an AmplitudeUnit index. Index 1 or 2 gives a fixed constant, 3
        /// adds the antenna factor to 107, and 4 subtracts 8.8 from it. Index 0 or anything outside
        /// 1–4 gives 0. For example, index 3 with an antenna factor of 10 returns 117.
        /// </summary>
        public static double Amplitude_Unit_Conversion(int _UintIndex,double _AntennaFactor)
        {
            double convertedAmplitude=0;
            if (_UintIndex == 1)
                convertedAmplitude = 47;
            else if (_UintIndex == 2)
                convertedAmplitude = 107;
            else if (_UintIndex == 3)
                convertedAmplitude = 107 + _AntennaFactor;
            else if (_UintIndex == 4)
                convertedAmplitude = _AntennaFactor - 8.8;
            return convertedAmplitude;
        }
        /// <summary>
        /// Each ref argument holding Double.MaxValue is recomputed from the other one and from the
        /// frequency in Hz, which is scaled to MHz first. At 100,000,000 Hz, log10(100) is 2, so a
        /// missing factor with a gain of 0 becomes 40 − 29.79 − 0 = 10.21. Any other value is left
        /// unchanged.
        /// </summary>
        public static void Calculate_Antenna_Parameter(ref double _AntennaFactor,ref double _AntennaGain, ulong _Frequency)
        {

            if (_AntennaFactor == Double.MaxValue)
                _AntennaFactor = 20 * Math.Log10(_Frequency / 1000000.0) - 29.79 - _AntennaGain;
            if (_AntennaGain == Double.MaxValue)
                _AntennaGain = 20 * Math.Log10(_Frequency / 1000000.0) - 29.79 - _AntennaFactor;
        }


        /// <summary>
        /// Picks the largest unit whose threshold the value reaches, so frequency is read as Hz and
        /// time as microseconds. For example, 2,500 as Time gives "ms". Amplitude and the gain
        /// types return the first entry of their arrays, and UnitType.Null returns an empty string.
        /// </summary>
        public static string ReturnPerfertUnit(UnitType _UnitType, object _Value)
        {
            if (_UnitType == UnitType.Frequency)
            {
                if (_Value is int)
                {
                    if (Math.Abs(Convert.ToInt32(_Value)) >= 1000000000)
                        return FrequencyUnit[0];
                    else if (Math.Abs(Convert.ToInt32(_Value)) >= 1000000)
                        return FrequencyUnit[1];
                    else if (Math.Abs(Convert.ToInt32(_Value)) >= 1000)
                        return FrequencyUnit[2];
                    else
                        return FrequencyUnit[3];
                }
                else
                {
                    // A non-int value, such as a ulong above the int range, goes through
                    // Convert.ToUInt64 and is compared without taking an absolute value.
                    if (Convert.ToUInt64(_Value) >= 1000000000)
                        return FrequencyUnit[0];
                    else if (Convert.ToUInt64(_Value) >= 1000000)
                        return FrequencyUnit[1];
                    else if (Convert.ToUInt64(_Value) >= 1000)
                        return FrequencyUnit[2];
                    else
                        return FrequencyUnit[3];
                }
            }
            else if (_UnitType == UnitType.Time)
            {
                if (Convert.ToUInt64(_Value) >= 1000000)
                    return TimeUnit[0];
                else if (Convert.ToUInt64(_Value) >= 1000)
                    return TimeUnit[1];
                else
                    return TimeUnit[2];
            }
            else if (_UnitType == UnitType.Amplitude)
                return AmplitudeUnit[0];
            else if (_UnitType == UnitType.Gain)
                return GainUnit[0];
            else if (_UnitType == UnitType.AntennaFactor)
                return AntennaFactorUnit[0];
            else if (_UnitType == UnitType.AntennaGain)
                return AntennaGainUnit[0];

            return String.Empty;
        }
        /// <summary>
        /// Divides a raw Hz or microsecond value into the named unit, so 2,500 with "ms" gives 2.5.
        /// Names match only by exact, case-sensitive equality, and any other unit returns
        /// Double.MaxValue.
        /// </summary>
        public static double ReturnValueWithUnit(object _Value, string _Unit)
        {
            if (_Unit == FrequencyUnit[0])
                return Convert.ToDouble(_Value) / 1000 / 1000 / 1000;
            else if (_Unit == FrequencyUnit[1])
                return Convert.ToDouble(_Value) / 1000 / 1000;
            else if (_Unit == FrequencyUnit[2])
                return Convert.ToDouble(_Value) / 1000;
            else if (_Unit == FrequencyUnit[3])
                return Convert.ToDouble(_Value);
            else if (_Unit == TimeUnit[0])
                return Convert.ToDouble(_Value) / 1000 / 1000;
            else if (_Unit == TimeUnit[1])
                return Convert.ToDouble(_Value) / 1000;
            else if (_Unit == TimeUnit[2])
                return Convert.ToDouble(_Value);
            return Double.MaxValue;
        }

        /// <summary>
        /// Reverses ReturnValueWithUnit by multiplying back to Hz or microseconds, so 2.5 with
        /// "MHz" gives 2,500,000.
        /// </summary>
        public static double ReturnValueWithoutUnit(double _Value, string _Unit)
        {
            try
            {
                if (_Unit == FrequencyUnit[0])
                    return _Value * 1000 * 1000 * 1000;
                else if (_Unit == FrequencyUnit[1])
                    return _Value * 1000 * 1000;
                else if (_Unit == FrequencyUnit[2])
                    return _Value * 1000;
                else if (_Unit == FrequencyUnit[3])
                    return _Value;
                else if (_Unit == TimeUnit[0])
                    return _Value * 1000 * 1000;
                else if (_Unit == TimeUnit[1])
                    return _Value * 1000;
                else if (_Unit == TimeUnit[2])
                    return _Value;
                // An unrecognised unit, including every amplitude and gain name, returns the value
                // unscaled rather than a marker.
                return _Value;
            }
            catch
            {
                return UInt64.MaxValue;
            }
        }
    } // End of UnitConversion Class
}
