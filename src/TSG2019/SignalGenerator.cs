/*
 * Drives a USB signal-generator dongle through a HID handle: setters change one shared parameter
 * record, Make_Command encodes the affected field group into the 65-byte TxBuffer, and
 * SendCommandPacket writes it to the handle. GetUSBDongleHandle must succeed first, since every
 * send uses the handle it stores. Hopping and IQ lists are read from text files and sent as a
 * count header plus numbered blocks, each later block sent by ExcuteRxPacket after the dongle
 * acknowledges the one before. Pulse timing converts between nanosecond intervals and either
 * rapid-pulse codes or 72 MHz prescaler/period pairs, split at 30000 ns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TSG2019
{
  /// <summary>
  /// Holds one dongle's state in curTSGDongle plus two reusable report buffers, so an instance
  /// serves a single device and all its calls share those buffers; the Set and Send methods return
  /// the write result, a reply status byte, or int.MaxValue when an exception or invalid input
  /// stops them.
  /// </summary>
  public class SignalGenerator
  {
    //================================================================
    #region "Definition"
    private enum DongleType
    {
      VSG6G2  = 0x0,  //VSG4030H/VSG6030E/VSG8030E can be recognized as VSG6G2
      VSG2G5  = 0x1,  //VSG5020L/VSG6020A can be recognized as VSG2G5
      UNKNOWN = 0x2
    };

    /// <summary>
    /// Command identifiers placed in byte 2 of a packet; each reply code is the matching request
    /// code with bit 7 set, e.g. 0x04 becomes 0x84, which is how ExcuteRxPacket recognises
    /// acknowledgements.
    /// </summary>
    private enum ID
    {
      Set_Configuration_To_Dongle     = 0x01,
      Set_Offline_To_Dongle           = 0x02,
      Set_Calibration_To_Dongle       = 0x03,
      Set_Hopping_To_Dongle           = 0x04,
      Set_IQ_To_Dongle                = 0x05,
      Query_Configuration_To_Dongle   = 0x07,
      Query_Offline_to_Dongle         = 0x08,
      Query_Calibration_To_Dongle     = 0x09,
      Query_Hopping_To_Dongle         = 0x0A,
      Query_IQ_To_Dongle              = 0x0B,
      Preset_To_Dongle                = 0x0C,
      Set_Configuration_From_Dongle   = 0x81,
      Set_Offline_From_Dongle         = 0x82,
      Set_Calibration_From_Dongle     = 0x83,
      Set_Hopping_From_Dongle         = 0x84,
      Set_IQ_From_Dongle              = 0x85,
      Query_Configuration_From_Dongle = 0x87,
      Query_Offline_From_Dongle       = 0x88,
      Query_Calibration_From_Dongle   = 0x89,
      Query_Hopping_From_Dongle       = 0x8A,
      Query_IQ_From_Dongle            = 0x8B,
      Preset_From_Dongle              = 0x8C
    };

    /// <summary>
    /// Bit flags for the low sub-ID byte of a configuration command; Make_Config_Data_Field appends
    /// one field group per set bit in ascending bit order, so 0x01 through 0x10 each select one
    /// group and 0xFF selects all five. Preset (0x40) adds no bytes there.
    /// </summary>
    private enum SubIDOption
    {
      None                      = 0x00,
      Working_Mode              = 0x01,
      Frequency                 = 0x02,
      Timer                     = 0x04,
      Amplitude                 = 0x08,
      IQ_Step_Count             = 0x10,
      Preset                    = 0x40
    };
    #endregion

    #region "Constant"
    // Firmware Version Variation
    private uint[] RapidPulseWidth = new uint[6] { 250, //ns
                                                   550, //ns
                                                   660, //ns
                                                   780, //ns
                                                   910, //ns
                                                  1040  //ns
                                                };

    /// <summary>
    /// Extra nanoseconds in a signal-off (delay) interval in rapid mode: Return_Delay_Para adds it
    /// to every table bound and to the 1040 ns step base when SignalOff is true, and the decoding
    /// Return_Timer_Para adds it back. RapidPulseWidth holds the widths for codes 0 to 5; above
    /// code 5 each code adds 125 ns to 1040 ns.
    /// </summary>
    private uint RapidPulseDelayConst = 460; // ns
    /// <summary>
    /// Intervals below this many nanoseconds become rapid codes with prescaler 0 via
    /// Return_Delay_Para; intervals at or above it become prescaler/period pairs via
    /// Return_Timer_Para.
    /// </summary>
    private uint RapidPulseThreshold = 30000; // ns

    /// <summary>
    /// Timer clock; the timer arithmetic uses it as the literal 72 ticks per microsecond rather
    /// than reading this constant.
    /// </summary>
    private const uint fplk2 = 72000000;  //Hz
    /// <summary>
    /// Per-type microsecond offsets: Return_Timer_Para subtracts the pulse offset from a signal-on
    /// interval and the delay offset from a signal-off interval before converting to ticks, and the
    /// decoding overload adds them back. Dongle types other than VSG6G2 and VSG2G5 use zero.
    /// </summary>
    private const uint PulseOffsetOfVSG6G1 = 7;     //us
    private const uint DelayOffsetOfVSG6G1 = 23;    //us
    private const uint PulseOffsetOfVSG2G5 = 41;    //us
    private const uint DelayOffsetOfVSG2G5 = 52;    //us

    //Register Limit
    private const UInt64 Time_Period_Max_Value = 20000000000; //ns
    /// <summary>
    /// Shortest main period on VSG6G2: the first value applies in working modes 0 and 3 and the
    /// second in every other mode; VSG2G5 has a single minimum.
    /// </summary>
    private const UInt64 Time_Period_Min_Value1_Of_VSG6G1 = 40000; //ns
    private const UInt64 Time_Period_Min_Value2_Of_VSG6G1 = 400000; //ns
    private const UInt64 Time_Period_Min_Value1_Of_VSG2G5 = 100000; //ns
    private const UInt64 Pulse_Width_Max_Value = 5000000000; //ns
    private const UInt64 Pulse_Width_Min_Value_Of_VSG6G1 = 250; //ns
    private const UInt64 Pulse_Width_Min_Value_Of_VSG2G5 = 50000; //ns
    private const UInt64 Pulse_Delay_Max_Value = 5000000000; //ns
    private const UInt64 Pulse_Delay_Min_Value_Of_VSG6G1 = 710; //ns
    private const UInt64 Pulse_Delay_Min_Value_Of_VSG2G5 = 60000; //ns
    /// <summary>
    /// Pulse count range enforced by SetTimer, which clamps rather than rejects, so 0 becomes 1 and
    /// 251 or more becomes 250.
    /// </summary>
    private const byte Pulse_Number_Max_Value = 250;
    private const byte Pulse_Number_Min_Value = 1;
    /// <summary>
    /// Accepted range for each line of a hopping file, in Hz; SetFrequency does not check it.
    /// </summary>
    private const UInt64 Frequency_6G_Max_Value = 6100000000; //Hz
    private const UInt64 Frequency_6G_Min_Value = 1000000; //Hz
    private const UInt16 IQ_Max_Value = 4095;
    /// <summary>
    /// Framing bytes: every command starts with DLE at index 1 and ends with DLE, ETX after four
    /// 0xAA bytes.
    /// </summary>
    private const Byte DLE = 0x10;
    private const Byte ETX = 0x03;

    //Amplitude Setting
    private const UInt16 Amp_6G_Max_Value = 440;
    /// <summary>
    /// Attenuation count caps used by SetAmplitude, in quarter steps: 200 allows low band down to 0
    /// - 50, 440 allows a VSG6G2 down to 10 - 110 = -100, and 340 allows a VSG2G5 down to 15 - 85 =
    /// -70.
    /// </summary>
    private const UInt16 Amp_Lowband_Max_Value = 200;
    private const UInt16 Amp_2G_Max_Value = 340;
    private const UInt16 Amp_Min_Value = 0;
    #endregion

    #region "Variable"
    /// <summary>
    /// Reused for every command and reply; each packet is written whole at 65 bytes. Make_Command
    /// never writes byte 0 and never clears bytes after ETX, so those keep what an earlier, longer
    /// packet left.
    /// </summary>
    private Byte[] TxBuffer = new Byte[65];
    private Byte[] RxBuffer = new Byte[65];
    /// <summary>
    /// The single parameter record all setters and getters share; its USBDongleInfo holds the
    /// handle and serial number that GetDongleType and every send read, so GetUSBDongleHandle has
    /// to fill it before any set call.
    /// </summary>
    private DongleParameter.TSGDongleInfo curTSGDongle = new DongleParameter.TSGDongleInfo();
    #endregion

    #region "private function"
    /// <summary>
    /// Classifies by the three characters at positions 2 to 4 of the serial number; a null serial
    /// or one shorter than five characters throws, which the public setters catch and turn into
    /// int.MaxValue.
    /// </summary>
    private DongleType GetDongleType(String serialNumber)
    {
      if (serialNumber.Substring(2, 3) == "628")
      {
        return DongleType.VSG6G2;
      }
      else if (serialNumber.Substring(2, 3) == "228")
      {
        return DongleType.VSG2G5;
      }
      else
        return DongleType.UNKNOWN;
    }

    /// <summary>
    /// Loads one decimal frequency in Hz per line, requiring every line to parse and lie in 1 MHz
    /// to 6.1 GHz, with at most 1024 lines. Any bad line, an empty file or a missing file returns
    /// false and leaves Hopping empty, so a failed load also wipes the list held in curTSGDongle.
    /// </summary>
    private Boolean Read_Hopping_File(String FilePath, ref List<UInt64> Hopping)
    {
      Boolean valid = true;
      if (System.IO.File.Exists(FilePath))
      {
        Hopping.Clear();
        System.IO.StreamReader file = new System.IO.StreamReader(FilePath);
        do
        {
          String buffer = file.ReadLine();

          // An empty file yields null on the first read; once valid is false, later lines are
          // still read but nothing more is added.
          if (buffer == null) { valid = false; }

          if (valid)
          {
            // Checked before parsing, so the 1025th line fails the whole load.
            if (Hopping.Count >= 1024) { valid = false; } //Count Limit Check
            else //Frequency Check
            {
              UInt64 freq = 0;
              if (!(UInt64.TryParse(buffer, out freq))) { valid = false; }
              else
              {
                if ((freq < Frequency_6G_Min_Value) || (freq > Frequency_6G_Max_Value))
                {
                  valid = false;
                }
              }
            }

          }

          if (valid)
          {
            // Re-parses the line already validated by TryParse above.
            Hopping.Add(Convert.ToUInt64(buffer));

          }
        } while (file.EndOfStream == false);

        file.Close();

      }
      else
      {
        valid = false;
      }

      if (!(valid))
      {
        Hopping.Clear();
      }

      return valid;
    }

    /// <summary>
    /// Loads lines of the form "i,q", each value 0 to 4095, at most 102,400 samples, packed into
    /// one 32-bit word per line. Failure follows the same rule as Read_Hopping_File: false and an
    /// empty list.
    /// </summary>
    private Boolean Read_RawData_File(string FilePath, ref List<UInt32> IQ)
    {
      Boolean valid = true;
      if (System.IO.File.Exists(FilePath))
      {
        IQ.Clear();
        System.IO.StreamReader file = new System.IO.StreamReader(FilePath);

        do
        {
          String buffer = file.ReadLine();

          if (buffer == null) { valid = false; }

          if (valid)
          {
            Char[] parser = new Char[] { ',' };
            String[] word = buffer.Split(parser);
            // The split must give exactly two fields; a line with no comma or with two commas
            // fails.
            if (word.GetLength(0) != 2)
            {
              valid = false; //Invalid file format
            }
            else
            {
              if (IQ.Count >= 102400) // IQ.Count >= 4096 * 25
                valid = false; //count limited
              else
              {
                for (int i = word.GetLowerBound(0); i <= word.GetUpperBound(0); i++) //Limit Check
                {
                  UInt16 iqValue = 0;
                  if (UInt16.TryParse(word[i], out iqValue))
                  {
                    if (iqValue > IQ_Max_Value)
                    {
                      valid = false; //exceed IQ i/q limit
                    }
                  }
                  else
                  {
                    valid = false; //format error
                  }

                }
              }
            }

            if (valid)
            {
              IQ.Add((Convert.ToUInt32(word[0]) << 16) | Convert.ToUInt32(word[1]));
            }
          }
        }
        while (file.EndOfStream == false);
        file.Close();
      }
      else
      {
        valid = false;
      }

      if (!(valid))
      {
        IQ.Clear();
      }

      return valid;
    }

    /// <summary>
    /// Resets every parameter to the profile SetDefault sends in one command. The timer registers
    /// match the intervals: main 720000 ticks / 72 = 10000 us = MainInterval 10,000,000 ns, and
    /// on/off 36 x 2000 / 72 = 1000 us, matching the 1,000,000 ns the frequency minimum constant
    /// supplies for the intervals.
    /// </summary>
    private static void Set_Default_Value(ref DongleParameter.TSGDongleInfo _TSGDongle)
    {

      _TSGDongle.VSG2018Para.WorkingMode = 0;
      _TSGDongle.VSG2018Para.IQMode = 0;
      _TSGDongle.VSG2018Para.LowBand = false;
      _TSGDongle.VSG2018Para.RfOn = false;
      _TSGDongle.VSG2018Para.AmIndex = 0.8;
      _TSGDongle.VSG2018Para.AttValue = 40;
      _TSGDongle.VSG2018Para.ClockMode = 1;
      _TSGDongle.VSG2018Para.FmIndex = 7500;
      _TSGDongle.VSG2018Para.Frequency = 1000000000;
      _TSGDongle.VSG2018Para.HoppingFrequency = new List<ulong>();
      _TSGDongle.VSG2018Para.IQ = new List<uint>();
      // Stored minus one, so GetIQStepCount reports 200.
      _TSGDongle.VSG2018Para.IQStep = 199;
      _TSGDongle.VSG2018Para.MainPeriod = 720000;
      _TSGDongle.VSG2018Para.PmIndex = 10;
      _TSGDongle.VSG2018Para.Points = 1;
      _TSGDongle.VSG2018Para.PulseNumber = 1;
      _TSGDongle.VSG2018Para.SignalOffPeriod = 36;
      _TSGDongle.VSG2018Para.SignalOffPrescaler = 2000;
      _TSGDongle.VSG2018Para.SignalOnPeriod = 36;
      _TSGDongle.VSG2018Para.SignalOnPrescaler = 2000;
      _TSGDongle.VSG2018Para.StepFrequency = 1000000;
      _TSGDongle.VSG2018Para.WaveFrequency = Frequency_6G_Min_Value;
      _TSGDongle.VSG2018Para.IQSequence = 0;
      _TSGDongle.VSG2018Para.HoppingSequence = 0;

      _TSGDongle.VSG2018Para.MainInterval = 10000000;
      _TSGDongle.VSG2018Para.SignalOnInterval = Frequency_6G_Min_Value;
      _TSGDongle.VSG2018Para.SignalOffInterval = Frequency_6G_Min_Value;
      _TSGDongle.VSG2018Para.Amplitude = 0;
    }

    /// <summary>
    /// Frames a command: DLE at 1, ID at 2, sub-ID little-endian at 3 and 4, data length at 5, data
    /// from 6, then four 0xAA, DLE, ETX. Only set-hopping, set-IQ and set-configuration get a data
    /// field; calibration, query and preset commands go out with length 0. The data builders read
    /// the sub-ID back from bytes 3 and 4, so those are written first.
    /// </summary>
    private void Make_Command(DongleParameter.VSG2018ParameterInfo _TSGDongle, ref Byte[] _Buffer, Byte _ID, UInt16 _SubID)
    {
      _Buffer[1] = DLE;
      _Buffer[2] = _ID; //ID
      _Buffer[3] = Convert.ToByte(_SubID & 0xFF);
      _Buffer[4] = Convert.ToByte((_SubID >> 8) & 0xFF);

      Byte i = 0x0;

      if (_ID == Convert.ToByte(ID.Set_Hopping_To_Dongle))
      {
        i = Make_Data_Field(_TSGDongle.HoppingFrequency, ref _Buffer);
      }
      else if (_ID == Convert.ToByte(ID.Set_IQ_To_Dongle))
      {
        i = Make_Data_Field(_TSGDongle.IQ, ref _Buffer);
      }
      else if (_ID == Convert.ToByte(ID.Set_Configuration_To_Dongle))
      {
        i = Make_Config_Data_Field(_TSGDongle, ref _Buffer);
      }
      else if (_ID == Convert.ToByte(ID.Set_Calibration_To_Dongle))
      {
      }
      _Buffer[5] = i;

      // The trailer follows the data, so with the largest field (52 bytes of IQ) ETX lands at
      // index 63, inside the 65-byte buffer.
      _Buffer[6 + i] = 0xAA;
      _Buffer[7 + i] = 0xAA;
      _Buffer[8 + i] = 0xAA;
      _Buffer[9 + i] = 0xAA;
      _Buffer[10 + i] = DLE;
      _Buffer[11 + i] = ETX;
    }

    /// <summary>
    /// Walks bits 0 to 7 of the low sub-ID byte; Mask is incremented inside the shift, so Mask==1
    /// means bit 0 was set, Mask==2 bit 1, and so on. Groups are appended in that fixed order,
    /// little-endian, and the return is the byte count: 2 + 14 + 13 + 2 + 4 = 35 when all five are
    /// selected. Bits 5 to 7 and the high sub-ID byte add nothing.
    /// </summary>
    private Byte Make_Config_Data_Field(DongleParameter.VSG2018ParameterInfo _TSGDongle, ref Byte[] _Buffer)
    {
      Byte SubID = _Buffer[3];
      Byte Mask = 0x0;
      Byte i = 6;

      do
      {
        if (((SubID >> Mask++) & 0x1) == 0x1)
        {
          if (Mask == 0x1) //SubID = 1 , Working Mode
          {
            UInt16 ElementTemp = _TSGDongle.WorkingMode;
            // The encoded mode skips 3: modes 0 to 2 pass through and 3 to 5 are sent as 4 to 6.
            // Example: mode 3, IQ mode 1, clock mode 1, RF on, low band off gives 4 | 0x10 |
            // 0x1000 | 0x8000 = 0x9014, sent as 0x14, 0x90.
            if (ElementTemp >= 0x3) ElementTemp++;
            // Convert.ToUInt16 throws on a result above 65535, e.g. a clock mode of 16 or more,
            // and the public caller then returns int.MaxValue.
            ElementTemp = Convert.ToUInt16(ElementTemp | (_TSGDongle.IQMode << 4));
            if (_TSGDongle.LowBand) ElementTemp = Convert.ToUInt16(ElementTemp | 0x08);
            ElementTemp = Convert.ToUInt16(ElementTemp | (_TSGDongle.ClockMode << 12));
            if (_TSGDongle.RfOn) ElementTemp = Convert.ToUInt16(ElementTemp | 0x8000);
            _Buffer[i++] = Convert.ToByte(ElementTemp & 0xFF);
            _Buffer[i++] = Convert.ToByte((ElementTemp >> 8) & 0xFF);

          }
          else if (Mask == 0x2) //SubID = 2,  Frequency Setting
          {
            // Start frequency as 8 bytes, then step as 4 and point count as 2, 14 bytes in all.
            _Buffer[i++] = (Convert.ToByte(_TSGDongle.Frequency & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.Frequency >> 8) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.Frequency >> 16) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.Frequency >> 24) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.Frequency >> 32) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.Frequency >> 40) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.Frequency >> 48) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.Frequency >> 56) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.StepFrequency & 0xFF)));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.StepFrequency >> 8) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.StepFrequency >> 16) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.StepFrequency >> 24) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.Points & 0xFF)));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.Points >> 8) & 0xFF));
          }
          else if (Mask == 0x3) //SubID = 4, Timer
          {
            // MainPeriod as 4 bytes, then on period, on prescaler, off period and off prescaler at
            // 2 bytes each, then the pulse count as 1 byte, 13 bytes in all. A prescaler of 0
            // marks its period as a rapid code from Return_Delay_Para.
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.MainPeriod & 0xFF)));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.MainPeriod >> 8) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.MainPeriod >> 16) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.MainPeriod >> 24) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.SignalOnPeriod & 0xFF)));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.SignalOnPeriod >> 8) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.SignalOnPrescaler & 0xFF)));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.SignalOnPrescaler >> 8) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.SignalOffPeriod & 0xFF)));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.SignalOffPeriod >> 8) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.SignalOffPrescaler & 0xFF)));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.SignalOffPrescaler >> 8) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.PulseNumber & 0xFF)));
          }
          else if (Mask == 0x4) //SubID = 8, Amplitude
          {
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.AttValue & 0xFF)));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.AttValue >> 8) & 0xFF));
          } 
          else if (Mask == 0x5) //SubID = 16, IQ Step count
          {
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.IQStep & 0xFF)));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.IQStep >> 8) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.IQStep >> 16) & 0xFF));
            _Buffer[i++] = (Convert.ToByte((_TSGDongle.IQStep >> 24) & 0xFF));
          }
        }
      } while (Mask < 8);

      return (Convert.ToByte(i - 6));
    }

    /// <summary>
    /// Fills one hopping block. Block is the sub-ID with bit 15 masked off: block 0 carries the
    /// list length as 2 bytes, block n carries up to six 8-byte frequencies from index (n-1)*6.
    /// With 20 entries blocks 1 to 3 carry 6 each and block 4 carries 20 - 18 = 2, 16 bytes. A
    /// block past the end makes the element count negative and Convert.ToByte throws.
    /// </summary>
    private Byte Make_Data_Field(List<ulong> _Array, ref Byte[] _Buffer)
    {

      UInt16 Block = Convert.ToUInt16((_Buffer[3] | (_Buffer[4] << 8)) & 0x7FFF);

      Byte ElementPerBlock = 6;
      Byte cnt = 6;

      if (Block == 0)
      {
        _Buffer[cnt] = Convert.ToByte(_Array.Count & 0xFF);
        _Buffer[cnt + 1] = Convert.ToByte((_Array.Count >> 8) & 0xFF);
        cnt = (byte)(cnt + 2);
      }
      else
      {
        Byte Number_Of_Element = 0;

        if (_Array.Count > Block * ElementPerBlock)
        {
          Number_Of_Element = ElementPerBlock;
        }
        else
        {
          Number_Of_Element = Convert.ToByte(_Array.Count - (Block - 1) * ElementPerBlock);
        }

        for (Byte i = 0; i < Number_Of_Element; i++)
        {
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock]) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 8) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 16) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 24) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 32) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 40) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 48) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 56) & 0xFF);
        }
      }
      return (Convert.ToByte(cnt - 6));
    }

    /// <summary>
    /// Same block scheme as the hopping overload, with 13 four-byte IQ words per block (52 bytes)
    /// and a 4-byte count in block 0. 102,400 samples need 7877 blocks, within the 15 bits of the
    /// block number.
    /// </summary>
    private Byte Make_Data_Field(List<uint> _Array, ref Byte[] _Buffer)
    {

      UInt16 Block = Convert.ToUInt16((_Buffer[3] | (_Buffer[4] << 8)) & 0x7FFF);

      Byte ElementPerBlock = 13;
      Byte cnt = 6;

      if (Block == 0)
      {
        _Buffer[cnt] = Convert.ToByte(_Array.Count & 0xFF);
        _Buffer[cnt + 1] = Convert.ToByte((_Array.Count >> 8) & 0xFF);
        _Buffer[cnt + 2] = Convert.ToByte((_Array.Count >> 16) & 0xFF);
        _Buffer[cnt + 3] = Convert.ToByte((_Array.Count >> 24) & 0xFF);
        cnt = (byte)(cnt + 4);
      }
      else
      {
        Byte Number_Of_Element = 0;

        if (_Array.Count > Block * ElementPerBlock)
        {
          Number_Of_Element = ElementPerBlock;
        }
        else
        {
          Number_Of_Element = Convert.ToByte(_Array.Count - (Block - 1) * ElementPerBlock);
        }

        for (Byte i = 0; i < Number_Of_Element; i++)
        {
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock]) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 8) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 16) & 0xFF);
          _Buffer[cnt++] = Convert.ToByte((_Array[i + (Block - 1) * ElementPerBlock] >> 24) & 0xFF);
        }
      }
      return (Convert.ToByte(cnt - 6));
    }

    /// <summary>
    /// Converts whole microseconds to timer registers for the 72 MHz clock. For "main" the period
    /// is the tick count and the prescaler 0: 10000 us gives 720000. For "signal_on"/"signal_off"
    /// the type offset is subtracted, then the smallest prescaler of 36, 360, 3600, 36000 is picked
    /// whose range keeps ticks / prescaler below 65536. On VSG6G2, a 100 us pulse becomes 93 us,
    /// 6696 ticks, prescaler 36, period 186.
    /// </summary>
    private void Return_Timer_Para(String _name, UInt32 _interval, ref UInt32 _period, ref UInt16 _prescaler)
    {
      UInt32 offset = 0;    //us
      UInt32 delayOffset = 0;
      if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG6G2)
      {
        offset = PulseOffsetOfVSG6G1;
        delayOffset = DelayOffsetOfVSG6G1;
      }
      else if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG2G5)
      {
        offset = PulseOffsetOfVSG2G5;
        delayOffset = DelayOffsetOfVSG2G5;
      }

      // SetTimer only calls the signal cases with at least 30 us, and its minimums keep values
      // above the offsets, so this unsigned subtraction does not wrap.
      UInt32 cal = _interval;
      if (_name == "signal_on")
        cal = cal - offset;
      else if (_name == "signal_off")
        cal = cal - delayOffset;

      // UInt32 holds this: the largest main interval, 20,000,000 us, gives 1.44e9 ticks.
      UInt32 cnt = cal * 72; // fplk2 = 72 000 000 Hz

      if (_name == "main")
      {
        _period = cnt;
        _prescaler = 0;
      }
      else if ((_name == "signal_on") || (_name == "signal_off"))
      {
        // At or above 32,768,000 us no branch matches and _prescaler keeps the value passed in;
        // SetTimer's 5,000,000 us cap on pulse and delay keeps inputs below that.
        if (cal < 32768.0)
        {
          _prescaler = 36;
        }
        else if (cal < 327680)
        {
          _prescaler = 360;
        }
        else if (cal < 3276800)
        {
          _prescaler = 3600;
        }
        else if (cal < 32768000)
        {
          _prescaler = 36000;
        }
        _period = cnt / _prescaler;
      }
    }

    /// <summary>
    /// Inverse of the two encoders, returning nanoseconds. "main" divides ticks by 72 in integers
    /// before scaling, so 720000 gives 10,000,000. Prescaler 0 means a rapid code: table widths for
    /// 0 to 5, else (code - 5) x 125 + 1040, plus 460 for signal_off. Otherwise whole microseconds
    /// of ticks x prescaler / 72, times 1000, plus the offset: period 186, prescaler 36 on VSG6G2
    /// gives 93000 + 7000 = 100,000. Other names return 0.
    /// </summary>
    private UInt64 Return_Timer_Para(String _name, UInt32 _period, ushort _prescaler)
    {
      if (_name == "main")
      {
        return (UInt64)(_period / 72 * 1000.0);
      }
      else if ((_name == "signal_on") || (_name == "signal_off"))
      {
        if (_prescaler == 0)
        {
          UInt32 rst = 0;
          if (_period <=5)
            rst = RapidPulseWidth[_period];
          else
            rst = ((_period - 5) * 125 + 1040);
          if (_name == "signal_off") rst = rst + RapidPulseDelayConst;

          return rst;
        }
        else
        {
          UInt32 offset = 0;    //us
          UInt32 delayOffset = 0;
          if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG6G2)
          {
            offset = PulseOffsetOfVSG6G1;
            delayOffset = DelayOffsetOfVSG6G1;
          }
          else if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG2G5)
          {
            offset = PulseOffsetOfVSG2G5;
            delayOffset = DelayOffsetOfVSG2G5;
          }
          UInt64 cal = _period * _prescaler / 72ul * 1000ul;
          if (_name == "signal_on")
            cal += offset * 1000;
          else if (_name == "signal_off")
            cal += delayOffset * 1000;
          return cal;
        }
      }
      else
      {
        return 0;
      }
    }

    /// <summary>
    /// Picks the rapid code for an interval below the threshold: the first of the six table widths
    /// not less than the interval (each raised by 460 ns for a delay), otherwise a 125 ns step
    /// above 1040 ns, rounded to the nearer step with ties going down.
    /// </summary>
    private void Return_Delay_Para(UInt32 _interval, ref UInt32 _delay, bool SignalOff)
    {
      // A 700 ns delay is at most 250 + 460 = 710, so it gets code 0.
      if (_interval <= RapidPulseWidth[0] + (SignalOff ? RapidPulseDelayConst : 0))
        _delay = 0;
      else if (_interval <= RapidPulseWidth[1] + (SignalOff ? RapidPulseDelayConst : 0))
        _delay = 1;
      else if (_interval <= RapidPulseWidth[2] + (SignalOff ? RapidPulseDelayConst : 0))
        _delay = 2;
      else if (_interval <= RapidPulseWidth[3] + (SignalOff ? RapidPulseDelayConst : 0))
        _delay = 3;
      else if (_interval <= RapidPulseWidth[4] + (SignalOff ? RapidPulseDelayConst : 0))
        _delay = 4;
      else if (_interval <= RapidPulseWidth[5] + (SignalOff ? RapidPulseDelayConst : 0))
        _delay = 5;
      else
      {
        // Example: on, 1300 ns gives code = 260/125 + 5 = 7. The bounds are 1290 and 1415, and
        // 1300 is closer to 1290, so the code stays 7.
        UInt32 code = (_interval - (SignalOff ? RapidPulseDelayConst : 0) - 1040) / 125 + 5;
        UInt32 lowBound = (code - 5) * 125 + 1040;
        UInt32 highBound = (code + 1 - 5) * 125 + 1040;
        // Near the threshold rounding is skipped: 29990 ns gives code 236 with bounds 29915 and
        // 30040; it is nearer 30040, but since 30040 is not below 30000 the code stays 236.
        if (highBound < RapidPulseThreshold)
        {
          UInt32 netInterval = _interval - (SignalOff ? RapidPulseDelayConst : 0);
          if (netInterval - lowBound > highBound - netInterval)
            _delay = code + 1;
          else
            _delay = code;
        }
        else
          _delay = code;
      }
    }

    /// <summary>
    /// Pins the managed buffer so WriteFile gets a fixed address, purges the handle with the
    /// combined flags, writes _txBufferSize bytes and releases the pin in finally even if the call
    /// throws. Returns WriteFile's result, which the public setters pass on to their callers.
    /// </summary>
    private int SendCommandPacket(IntPtr _handle,Byte[] _txBuffer,int _txBufferSize)
    {
      //clear overlapped structure before call
      Win32.OVERLAPPED overlap = new Win32.OVERLAPPED();

      GCHandle gch = GCHandle.Alloc(_txBuffer, GCHandleType.Pinned);
      IntPtr ptr = gch.AddrOfPinnedObject();

      int txSize = 0;

      Win32.Kernel.PurgeComm(_handle, 0x0001 | 0x0002 | 0x0004 | 0x0008);
      try
      {
        return (Win32.Kernel.WriteFile(_handle, ptr, _txBufferSize, ref txSize, ref overlap));
      }
      finally
      {
        gch.Free();
      }
    }

    /// <summary>
    /// Reads up to the buffer length into _rxBuffer with the same pinning pattern; callers ignore
    /// the result and inspect RxBuffer directly.
    /// </summary>
    private int ReceivePacket(IntPtr _handle,ref Byte[] _rxBuffer)
    {
      //clear overlapped structure before call
      Win32.OVERLAPPED overlap = new Win32.OVERLAPPED();

      GCHandle gch = GCHandle.Alloc(_rxBuffer, GCHandleType.Pinned);
      IntPtr ptr = gch.AddrOfPinnedObject();

      int rxSize = 0;

      try
      {
        return (Win32.Kernel.ReadFile(_handle, ptr, _rxBuffer.Length, ref rxSize, ref overlap));
      }
      finally
      {
        gch.Free();
      }
    }
    #endregion


    #region "public function"
    /// <summary>
    /// Passes the stored device info to DeviceManagement and returns its status unchanged.
    /// </summary>
    public int GetDongleStatus()
    {
      return DeviceManagement.USBDongle.NeedToRecaptureDongle(curTSGDongle.USBDongleInfo);
    }

    /// <summary>
    /// Acquires the HID handle into curTSGDongle.USBDongleInfo. On success it sends the full
    /// default configuration and reads one report, using neither SetDefault's result nor the reply
    /// contents; on failure it replaces the info with a fresh instance.
    /// </summary>
    public Boolean GetUSBDongleHandle()
    {
      Boolean bRet = DeviceManagement.HIDDevice.Catch_HID_Handle(ref curTSGDongle.USBDongleInfo);
      if (bRet)
      {
        SetDefault();
        ReceivePacket(curTSGDongle.USBDongleInfo.DeviceHandle, ref RxBuffer);
      }
      else
      {
        curTSGDongle.USBDongleInfo = new DeviceManagement.USBDongleInfo();
      }
      return bRet;
    }

    /// <summary>
    /// First ten characters of the serial number, or an empty string when it is null or shorter
    /// than ten.
    /// </summary>
    public String GetSerialNumber()
    {
      try
      {
        return curTSGDongle.USBDongleInfo.SerialNumber.Substring(0, 10);
      }
      catch
      {
        return (string.Empty);
      }
    }
    #region "Dongle Control"
    /// <summary>
    /// Resets the local parameters and sends them all: sub-ID 0xFFFF selects every group, 35 data
    /// bytes.
    /// </summary>
    public Int32 SetDefault()
    {
      try
      {
        Set_Default_Value(ref curTSGDongle);
        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), 0xFFFF);
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// RF on, working mode, clock mode, low band and IQ mode share one 16-bit word, so each of
    /// these setters resends that whole word with the other fields' current values.
    /// </summary>
    public Int32 SetRfOn(Boolean RfOn)
    {
      try
      {
        curTSGDongle.VSG2018Para.RfOn = RfOn;
        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), Convert.ToUInt16(SubIDOption.Working_Mode));
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// No range check here; the stored mode also picks the main-period minimum in SetTimer and the
    /// 4 GHz attenuation floor in SetAmplitude.
    /// </summary>
    public Int32 SetWorkingMode(Byte WorkingMode)
    {
      try
      {
        curTSGDongle.VSG2018Para.WorkingMode = WorkingMode;
        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), Convert.ToUInt16(SubIDOption.Working_Mode));
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// Sent in bits 12 to 15; a value of 16 or more overflows the word and returns int.MaxValue.
    /// </summary>
    public Int32 SetClockMode(Byte ClockMode)
    {
      try
      {
        curTSGDongle.VSG2018Para.ClockMode = ClockMode;
        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), Convert.ToUInt16(SubIDOption.Working_Mode));
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// Besides the band bit, resets IQStep to 35 and Amplitude to 0 and recomputes AttValue for
    /// amplitude 0 (40 on VSG6G2, 60 on VSG2G5), but sends only the working-mode word, so the new
    /// step count and attenuation stay local until SetIqStepCount or SetAmplitude sends them.
    /// </summary>
    public Int32 SetLowBand(Boolean LowBand)
    {
      try
      {
        curTSGDongle.VSG2018Para.LowBand = LowBand;
        curTSGDongle.VSG2018Para.IQStep = 35;
        curTSGDongle.VSG2018Para.Amplitude = 0;
        if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG6G2)
        {
          curTSGDongle.VSG2018Para.AttValue = Convert.ToUInt16(((10 - curTSGDongle.VSG2018Para.Amplitude) * 4));
        }
        else if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG2G5)
        {
          curTSGDongle.VSG2018Para.AttValue = Convert.ToUInt16(((15 - curTSGDongle.VSG2018Para.Amplitude) * 4));
        }

        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), Convert.ToUInt16(SubIDOption.Working_Mode));
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    public Int32 SetIQMode(Byte IQMode)
    {
      try
      {
        curTSGDongle.VSG2018Para.IQMode = IQMode;
        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), Convert.ToUInt16(SubIDOption.Working_Mode));
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// Stores sweep start, step and point count without range checks and sends the 14-byte
    /// frequency group.
    /// </summary>
    public Int32 SetFrequency(UInt64 StartFrequency, UInt32 StepFrequency, UInt16 Points)
    {
      try
      {
        curTSGDongle.VSG2018Para.Frequency = StartFrequency;
        curTSGDongle.VSG2018Para.StepFrequency = StepFrequency;
        curTSGDongle.VSG2018Para.Points = Points;
        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), Convert.ToUInt16(SubIDOption.Frequency));
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// Clamps the nanosecond intervals to the dongle type's limits, stores the results for
    /// GetTimerSetting, then encodes main, pulse and delay into registers and sends the 13-byte
    /// timer group. Unknown dongle types skip the interval clamps; only the pulse count is clamped.
    /// VSG2G5 minimums already exceed 30000 ns, so its pulse and delay always take the prescaler
    /// path.
    /// </summary>
    public Int32 SetTimer(UInt64 MainInterval, UInt64 PulseInterval, UInt64 DelayInterval, Byte PulseNumber)
    {
      try
      {
        UInt64 _MainInterval = MainInterval;
        UInt64 _PulseInterval = PulseInterval;
        UInt64 _DelayInterval = DelayInterval;
        Byte _PulseNumber = PulseNumber;

        if (_PulseNumber > Pulse_Number_Max_Value) _PulseNumber = Pulse_Number_Max_Value;
        if (_PulseNumber < Pulse_Number_Min_Value) _PulseNumber = Pulse_Number_Min_Value;

        if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG2G5)
        {
          if (_MainInterval > Time_Period_Max_Value) _MainInterval = Time_Period_Max_Value;
          if (_MainInterval < Time_Period_Min_Value1_Of_VSG2G5) _MainInterval = Time_Period_Min_Value1_Of_VSG2G5;
          if (_PulseInterval < Pulse_Width_Min_Value_Of_VSG2G5) _PulseInterval = Pulse_Width_Min_Value_Of_VSG2G5;
          if (_PulseInterval > Pulse_Width_Max_Value) _PulseInterval = Pulse_Width_Max_Value;
          if (_DelayInterval < Pulse_Delay_Min_Value_Of_VSG2G5) _DelayInterval = Pulse_Delay_Min_Value_Of_VSG2G5;
          if (_DelayInterval > Pulse_Delay_Max_Value) _DelayInterval = Pulse_Delay_Max_Value;

        }
        else if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG6G2)
        {
          if (_MainInterval > Time_Period_Max_Value) _MainInterval = Time_Period_Max_Value;

          // Modes 0 and 3 allow the shorter 40 us main period; the other modes need 400 us.
          if (curTSGDongle.VSG2018Para.WorkingMode == 0 || curTSGDongle.VSG2018Para.WorkingMode == 3)
          {
            if (_MainInterval < Time_Period_Min_Value1_Of_VSG6G1) _MainInterval = Time_Period_Min_Value1_Of_VSG6G1;
          }
          else
          {
            if (_MainInterval < Time_Period_Min_Value2_Of_VSG6G1) _MainInterval = Time_Period_Min_Value2_Of_VSG6G1;
          }

          if (_PulseInterval < Pulse_Width_Min_Value_Of_VSG6G1) _PulseInterval = Pulse_Width_Min_Value_Of_VSG6G1;
          if (_PulseInterval > Pulse_Width_Max_Value) _PulseInterval = Pulse_Width_Max_Value;
          if (_DelayInterval < Pulse_Delay_Min_Value_Of_VSG6G1) _DelayInterval = Pulse_Delay_Min_Value_Of_VSG6G1;
          if (_DelayInterval > Pulse_Delay_Max_Value) _DelayInterval = Pulse_Delay_Max_Value;

          // Keeps pulse and delay on the same side of the 30000 ns threshold by moving the delay:
          // with a 1000 ns pulse a 50,000 ns delay becomes 29,875; with a 40,000 ns pulse a 5,000
          // ns delay becomes 30,000.
          if (_PulseInterval < RapidPulseThreshold)
          {
            if (_DelayInterval >= RapidPulseThreshold)
            {
              _DelayInterval = RapidPulseThreshold - 125;
            }
          }

          if (_PulseInterval >= RapidPulseThreshold)
          {
            if (_DelayInterval < RapidPulseThreshold)
            {
              _DelayInterval = RapidPulseThreshold;
            }
          }

        }

        // Truncated to whole microseconds: 1,234,567 ns is stored as 1,234,000.
        curTSGDongle.VSG2018Para.MainInterval = _MainInterval / 1000 * 1000;
        curTSGDongle.VSG2018Para.SignalOnInterval = _PulseInterval;
        curTSGDongle.VSG2018Para.SignalOffInterval = _DelayInterval;
        curTSGDongle.VSG2018Para.PulseNumber = _PulseNumber;

        UInt32 _regMain = 0;
        UInt16 _regMainPrescaler = 0;
        UInt16 _regOnPrescaler = 0;
        UInt32 _regOnPeriod = 0;
        UInt16 _regOffPrescaler = 0;
        UInt32 _regOffPeriod = 0;

        Return_Timer_Para("main", Convert.ToUInt32(curTSGDongle.VSG2018Para.MainInterval / 1000ul), ref _regMain, ref _regMainPrescaler);

        // At or above the threshold the pulse takes a prescaler/period pair and the stored
        // interval is truncated to whole microseconds; below it the interval stays in ns as
        // requested and becomes a rapid code with the prescaler left at 0.
        if (curTSGDongle.VSG2018Para.SignalOnInterval >= RapidPulseThreshold)
        {
          Return_Timer_Para("signal_on", Convert.ToUInt32(curTSGDongle.VSG2018Para.SignalOnInterval / 1000ul), ref _regOnPeriod, ref _regOnPrescaler);
          curTSGDongle.VSG2018Para.SignalOnInterval = curTSGDongle.VSG2018Para.SignalOnInterval / 1000 * 1000;
        }
        else
        {
          Return_Delay_Para(Convert.ToUInt32(curTSGDongle.VSG2018Para.SignalOnInterval), ref _regOnPeriod, false);
        }

        if (curTSGDongle.VSG2018Para.SignalOffInterval >= RapidPulseThreshold)
        {
          Return_Timer_Para("signal_off", Convert.ToUInt32(curTSGDongle.VSG2018Para.SignalOffInterval / 1000ul), ref _regOffPeriod, ref _regOffPrescaler);
          curTSGDongle.VSG2018Para.SignalOffInterval = curTSGDongle.VSG2018Para.SignalOffInterval / 1000 * 1000;
        }
        else
        {
          Return_Delay_Para(Convert.ToUInt32(curTSGDongle.VSG2018Para.SignalOffInterval), ref _regOffPeriod, true);
        }

        curTSGDongle.VSG2018Para.MainPeriod = _regMain;
        curTSGDongle.VSG2018Para.SignalOffPrescaler = _regOffPrescaler;
        // Fits in 16 bits because the prescaler choice keeps periods below 65536 and rapid codes
        // stay in the hundreds.
        curTSGDongle.VSG2018Para.SignalOffPeriod = Convert.ToUInt16(_regOffPeriod);
        curTSGDongle.VSG2018Para.SignalOnPeriod = Convert.ToUInt16(_regOnPeriod);
        curTSGDongle.VSG2018Para.SignalOnPrescaler = _regOnPrescaler;

        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), Convert.ToUInt16(SubIDOption.Timer));
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// Turns the request into an attenuation count in quarter steps below a reference: 10 on
    /// VSG6G2, 15 on VSG2G5, 0 in low band. The amplitude is clamped to the reference, the count
    /// capped, and the stored amplitude recomputed from the count. On VSG6G2 normal band, -5.3
    /// gives (10 + 5.3) x 4 = 61.2, rounded to 61, stored as 10 - 15.25 = -5.25. Unknown types send
    /// 0 and store the request unchanged.
    /// </summary>
    public Int32 SetAmplitude(double ampl)
    {
      try
      {
        double _ampl = ampl;
        UInt16 _attvalue = 0;

        if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG6G2)
        {
          if (curTSGDongle.VSG2018Para.LowBand)
          {
            if (_ampl > 0.0) _ampl = 0.0;
            _attvalue = Convert.ToUInt16((0 - _ampl) * 4);
            if (_attvalue > Amp_Lowband_Max_Value)
            {
              _attvalue = Amp_Lowband_Max_Value;
            }
          }
          else
          {
            if (_ampl > 10.0) _ampl = 10.0;
            _attvalue = Convert.ToUInt16((10 - _ampl) * 4);
            if (_attvalue > Amp_6G_Max_Value)
            {
              _attvalue = Amp_6G_Max_Value;
            }
          }

          // In modes 0 and 3 at 4 GHz or above the count is at least 40 (0x28), so the amplitude
          // cannot exceed 0. Convert.ToUInt16 rounds to the nearest integer, ties to even, and a
          // request so low that the count passes 65535 throws and returns int.MaxValue.
          if (curTSGDongle.VSG2018Para.WorkingMode == 0 || curTSGDongle.VSG2018Para.WorkingMode == 3)
          {
            if (curTSGDongle.VSG2018Para.Frequency >= 4E9)
            {
              if (_attvalue < 0x28)
              {
                _attvalue = 0x28;
              }
            }
          }

          if (curTSGDongle.VSG2018Para.LowBand)
          { _ampl = 0.0 - _attvalue / 4.0; }
          else
          { _ampl = 10.0 - _attvalue / 4.0; }
        }
        else if (GetDongleType(curTSGDongle.USBDongleInfo.SerialNumber) == DongleType.VSG2G5)
        {
          if (curTSGDongle.VSG2018Para.LowBand)
          {
            if (_ampl > 0.0) _ampl = 0.0;
            _attvalue = Convert.ToUInt16((0 - _ampl) * 4);
            if (_attvalue > Amp_Lowband_Max_Value)
            {
              _attvalue = Amp_Lowband_Max_Value;
            }
          }
          else
          {
            if (_ampl > 15.0) _ampl = 15.0;
            _attvalue = Convert.ToUInt16((15 - _ampl) * 4);
            if (_attvalue > Amp_2G_Max_Value)
            {
              _attvalue = Amp_2G_Max_Value;
            }
          }

          if (curTSGDongle.VSG2018Para.LowBand)
          { _ampl = 0.0 - _attvalue / 4.0; }
          else
          { _ampl = 15.0 - _attvalue / 4.0; }
        }

        curTSGDongle.VSG2018Para.Amplitude = _ampl;
        curTSGDongle.VSG2018Para.AttValue = _attvalue;

        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), Convert.ToUInt16(SubIDOption.Amplitude));
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// The dongle takes the count minus one and GetIQStepCount adds it back; a count of 0 wraps to
    /// 4,294,967,295 under the default unchecked arithmetic.
    /// </summary>
    public Int32 SetIqStepCount(UInt32 IqStepCount)
    {
      try
      {
        curTSGDongle.VSG2018Para.IQStep = IqStepCount - 1;
        Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Configuration_To_Dongle), Convert.ToUInt16(SubIDOption.IQ_Step_Count));
        return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// Loads the list, resets the block counter and sends block 0 (sub-ID 0x8000, bit 15 set)
    /// carrying the list length; the data blocks follow from ExcuteRxPacket as acknowledgements
    /// arrive. An invalid file sends nothing, returns int.MaxValue and leaves the list empty.
    /// </summary>
    public Int32 SendHoppingFile(String FilePath)
    {
      try
      {
        Boolean ret = Read_Hopping_File(FilePath, ref curTSGDongle.VSG2018Para.HoppingFrequency);
        if (ret)
        {
          curTSGDongle.VSG2018Para.HoppingSequence = 0;
          Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Hopping_To_Dongle), 0x8000);
          return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
        }
        else
          return int.MaxValue;
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// Same sequence as SendHoppingFile, for IQ samples at 13 per block.
    /// </summary>
    public Int32 SendIQRawDataFile(String FilePath)
    {
      try
      {
        Boolean ret = Read_RawData_File(FilePath, ref curTSGDongle.VSG2018Para.IQ);
        if (ret)
        {
          curTSGDongle.VSG2018Para.IQSequence = 0;
          Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_IQ_To_Dongle), 0x8000);
          return SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
        }
        else
          return int.MaxValue;
      }
      catch
      {
        return int.MaxValue;
      }
    }
    /// <summary>
    /// Reads one reply and returns its status byte RxBuffer[3] for configuration, hopping and IQ
    /// acknowledgements; any other reply ID, or an exception, returns int.MaxValue. A zero status
    /// on a hopping or IQ reply advances the sequence and sends the next block while blocks remain.
    /// </summary>
    public Int32 ExcuteRxPacket(ref Double Progress)
    {
      try
      {
        ReceivePacket(curTSGDongle.USBDongleInfo.DeviceHandle, ref RxBuffer);
        if (RxBuffer[2] == Convert.ToByte(ID.Set_Configuration_From_Dongle))
        {
          return RxBuffer[3];
        }
        else if (RxBuffer[2] == Convert.ToByte(ID.Set_Hopping_From_Dongle))
        {
          if (RxBuffer[3] == 0)
          {
            curTSGDongle.VSG2018Para.HoppingSequence++;
            // Count is the data blocks plus the header: 20 frequencies give 4 + 1 = 5. Acks 1 to 4
            // send blocks 1 to 4 with Progress 0.2 to 0.8, and the fifth ack sends nothing and
            // sets Progress to 1.0.
            UInt16 Count = Convert.ToUInt16(curTSGDongle.VSG2018Para.HoppingFrequency.Count / 6 + (curTSGDongle.VSG2018Para.HoppingFrequency.Count % 6 == 0 ? 0 : 1) + 1);
            if (curTSGDongle.VSG2018Para.HoppingSequence < Count)
            {
              Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_Hopping_To_Dongle), Convert.ToUInt16(curTSGDongle.VSG2018Para.HoppingSequence | 0x8000));
              SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
            }
            Progress = Convert.ToDouble(curTSGDongle.VSG2018Para.HoppingSequence) / Count;

          }
          return RxBuffer[3];
        }
        else if (RxBuffer[2] == Convert.ToByte(ID.Set_IQ_From_Dongle))
        {
          if (RxBuffer[3] == 0)
          {
            curTSGDongle.VSG2018Para.IQSequence++;
            // Same count rule with 13 per block: 30 samples give 3 + 1 = 4 packets.
            UInt16 Count = Convert.ToUInt16(curTSGDongle.VSG2018Para.IQ.Count / 13 + (curTSGDongle.VSG2018Para.IQ.Count % 13 == 0 ? 0 : 1) + 1);
            if (curTSGDongle.VSG2018Para.IQSequence < Count)
            {
              Make_Command(curTSGDongle.VSG2018Para, ref TxBuffer, Convert.ToByte(ID.Set_IQ_To_Dongle), Convert.ToUInt16(curTSGDongle.VSG2018Para.IQSequence | 0x8000));
              SendCommandPacket(curTSGDongle.USBDongleInfo.DeviceHandle, TxBuffer, TxBuffer.Length);
            }
            Progress = Convert.ToDouble(curTSGDongle.VSG2018Para.IQSequence) / Count;
          }
          return RxBuffer[3];
        }
      }
      catch
      {
        return int.MaxValue;
      }
      return int.MaxValue;
    }
    #endregion

    #region "Dongle Parameter "
    /// <summary>
    /// List positions are the WorkingMode values; 0 and 3 are the single-frequency modes that
    /// SetTimer and SetAmplitude test for.
    /// </summary>
    public string[] GetWorkingModeDesc()
    {
      List<string> output = new List<string>() {  "Single Frequency w/o Pulse Mod",
                                                  "Frequency Sweeping w/o Pulse Mod",
                                                  "Frequency Hopping w/o Pulse Mod",
                                                  "Single Frequency with Pulse Mod",
                                                  "Frequency Sweeping with Pulse Mod",
                                                  "Frequency Hopping with Pulse Mod"};
      return output.ToArray();
    }
    /// <summary>
    /// Position is the ClockMode value sent in bits 12 to 15 of the working-mode word.
    /// </summary>
    public string[] GetClockModeDesc()
    {
      List<string> output = new List<string>() {  "Internal with Output",
                                                  "Internal w/o Output",
                                                  "External"};
      return output.ToArray();
    }
    /// <summary>
    /// Position is the IQMode value shifted to bit 4 of the working-mode word.
    /// </summary>
    public string[] GetIQModeDesc()
    {
      List<string> output = new List<string>() {  "None",
                                                  "Internal",
                                                  "External Fast"};
      return output.ToArray();
    }
    public Int32 GetWorkingModeCurrentIndex()
    {
      return curTSGDongle.VSG2018Para.WorkingMode;
    }
    public Int32 GetClockModeCurrentIndex()
    {
      return curTSGDongle.VSG2018Para.ClockMode;
    }
    public Int32 GetIQModeCurrentIndex()
    {
      return curTSGDongle.VSG2018Para.IQMode;
    }
    public Boolean LowBandIsOn()
    {
      return curTSGDongle.VSG2018Para.LowBand;
    }
    public Boolean RfIsOn()
    {
      return curTSGDongle.VSG2018Para.RfOn;
    }
    public UInt64 GetStartFrequency()
    {
      return curTSGDongle.VSG2018Para.Frequency;
    }
    public UInt32 GetStepFrequency()
    {
      return curTSGDongle.VSG2018Para.StepFrequency;
    }
    public UInt16 GetFrequencyPoints()
    {
      return curTSGDongle.VSG2018Para.Points;
    }
    /// <summary>
    /// All in ns: main truncated to whole us, pulse and delay truncated only when they took the
    /// prescaler path, otherwise the clamped request rather than the width the rapid code stands
    /// for.
    /// </summary>
    public void GetTimerSetting(ref UInt64 MainInterval, ref UInt64 PulseInterval, ref UInt64 DelayInterval, ref byte PulseNumber)
    {
      PulseNumber = curTSGDongle.VSG2018Para.PulseNumber;
      MainInterval = curTSGDongle.VSG2018Para.MainInterval; //ns
      PulseInterval = curTSGDongle.VSG2018Para.SignalOnInterval; //ns
      DelayInterval = curTSGDongle.VSG2018Para.SignalOffInterval; //ns
    }
    public double GetAmplitude()
    {
      return curTSGDongle.VSG2018Para.Amplitude;
    }
    /// <summary>
    /// Adds back the one that SetIqStepCount subtracted.
    /// </summary>
    public UInt32 GetIQStepCount()
    {
      return curTSGDongle.VSG2018Para.IQStep + 1;
    }
    #endregion
    #endregion
  }
}
