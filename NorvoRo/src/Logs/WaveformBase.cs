using System;
using System.Collections.Generic;

namespace NorvoRo.Logs
{
  /// <summary>
  /// These "Wave Shape" for Snapshot Recorder
  /// </summary>
  public abstract class WaveformBase
  {
    #region Statics

    /// <summary>
    /// The Snapshot Marker is the same for all Waveform data (real-time and post) except for real-time,
    /// if a certain protocol is used, the magic number wont be attached
    /// </summary>
    public const Int16 SNAPSHOT_MARKER = 0x1234;  // 4660

    /// <summary>
    /// This should be in the snapshot thumbprint, this number tells us how many volt channels are being stored (?).
    /// </summary>
    protected const int SNAPSHOT_NUM_VOLT_CHANS = 10;

    /// <summary>
    /// define the number of amp channels from the thumbprint
    /// </summary>
    protected const int SNAPSHOT_NUM_CURRENT_CHANS = 5;

    /// <summary>
    /// put at least so few samples in somewhere else... why 64?
    /// </summary>
    protected const int SNAPSHOT_MinimmumSamplesPerCycle = 64;

    #endregion

    #region Protected Initializers
    /// <summary>
    /// The SN version defines the amount of data we actually have read and should know how to read
    /// </summary>
    protected UInt16 m_SN_VERSION = 0;

    /// <summary>
    /// The marker read ahead of the SN version.
    /// </summary>
    protected UInt16 m_SN_MARKER = 0;
    /// <summary>
    /// The zB says its the base number of samples sh
    /// </summary>
    protected UInt16 m_SN_SPC = 0;
    /// <summary>
    /// How much data there is...
    /// </summary>
    protected UInt16 m_NumberOfCycles = 0;
    /// <summary>
    /// If the Base number of SN wasnt available, here is the number of samples per cycle on the voltage channel(s).  This will be very powerful.
    /// </summary>
    protected UInt16 m_VoltsSPC = 0;
    /// <summary>
    /// If the Base number of SN wasnt available, here is the number of samples per cycle on the amp channel(s).  This will be very powerful.
    /// </summary>
    protected UInt16 m_AmpsSPC = 0;
    /// <summary>
    /// How many samples of each one am i going to parse out of the blob that has been read into memory?
    /// </summary>
    protected int m_OutputSPC = 0;
    #endregion

    #region Public Members

    /// <summary>
    /// The SN version defines the amount of data we actually have read and should know how to read
    /// </summary>
    public UInt16 SN_VERSION { get { return m_SN_VERSION; } }
    /// <summary>
    /// The marker read ahead of the SN version.
    /// </summary>
    public UInt16 SN_MARKER { get { return m_SN_MARKER; } }
    /// <summary>
    /// The zB says its the base number of samples sh
    /// </summary>
    public UInt16 SN_SPC { get { return m_SN_SPC; } }
    /// <summary>
    /// How much data there is...
    /// </summary>
    public UInt16 NumberOfCycles { get { return m_NumberOfCycles; } }
    /// <summary>
    /// If the Base number of SN wasnt available, here is the number of samples per cycle on the voltage channel(s).  This will be very powerful.
    /// </summary>
    public UInt16 VoltsSPC { get { return m_VoltsSPC; } }
    /// <summary>
    /// If the Base number of SN wasnt available, here is the number of samples per cycle on the amp channel(s).  This will be very powerful.
    /// </summary>
    public UInt16 AmpsSPC { get { return m_AmpsSPC; } }
    /// <summary>
    /// How many samples of each one am i going to parse out of the blob that has been read into memory?
    /// </summary>
    public int OutputSPC { get { return m_OutputSPC; } }

    #endregion

    #region Private Waveform Storage
    /// <summary>
    /// precursor to VoltageValues
    /// </summary>
    private float[][] _VoltVars = new float[SNAPSHOT_NUM_VOLT_CHANS][];
    /// <summary>
    /// precursor to CurrentValues
    /// </summary>
    private float[][] _CurVars = new float[SNAPSHOT_NUM_CURRENT_CHANS+1][];
    
    /// <summary>
    /// The final form of the voltage values.
    /// </summary>
    public float[][] VoltageValues { get { return _VoltVars; } }
    /// <summary>
    /// The final form of the current values.  I wanna get rid of this.
    /// </summary>
    public float[][] CurrentValues { get { return _CurVars; } }
    #endregion

    #region Protected Support methods


    /// <summary>
    /// Reads a float from the data in the byte order used by the given SN version.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="idx"></param>
    /// <param name="WhatSNVersion"></param>
    /// <returns></returns>
    private static float getFloat32(byte[] data, int idx, int WhatSNVersion)
    {
      // Version 3 turns bytes b0 b1 b2 b3 into b2 b3 b0 b1 before conversion, exchanging the
      // 16-bit halves. Version 2 converts in place. Any other version returns 0.
      float ret = 0;
      if (WhatSNVersion == 3)
      {
        byte[] temp = new byte[4];
        byte[] arr = new byte[temp.Length];

        temp[0] = data[idx + 1];
        temp[1] = data[idx];
        temp[2] = data[idx + 3];
        temp[3] = data[idx + 2];
        Array.Copy(temp, arr, arr.Length);
        Array.Reverse(arr);
        ret = BitConverter.ToSingle(arr, 0);
      }
      else if (WhatSNVersion == 2)
      {
        ret = BitConverter.ToSingle(data, idx);
      }
      return ret;
    }

    /// <summary>
    /// I really want to get rid of this, but this is where the immense *work* gets accomplished
    /// in converting the byte array into what is expected out of the argument getter methods. 
    /// </summary>
    /// <param name="data"></param>
    /// <param name="DoubleTheAmps"></param>
    /// <param name="sIDX"></param>
    protected void PopulateChannels(byte[] data, bool DoubleTheAmps, int sIDX)
    {
      // Each step holds 10 voltage floats followed by 5 current floats, 60 bytes in all. Every
      // step is read in full, even when decimation drops it, so readidx always advances by 60.
      int readidx = sIDX;

      _VoltVars = new float[SNAPSHOT_NUM_VOLT_CHANS][];
      // The extra current slot holds the derived channel.
      _CurVars = new float[SNAPSHOT_NUM_CURRENT_CHANS + 1][];

      List<List<float>> voltValues = new List<List<float>>();
      List<List<float>> currentValues = new List<List<float>>();

      for (int z = 0; z < SNAPSHOT_NUM_VOLT_CHANS; z++)
      {
        voltValues.Add(new List<float>());
      }

      for (int z = 0; z < SNAPSHOT_NUM_CURRENT_CHANS + 1; z++)
      {
        currentValues.Add(new List<float>());
      }

      // This assumes three cycles, matching the NumberOfCycles that SnapshotES sets.
      double totalvolts = 3.0 * VoltsSPC;
      double totalcurrent = AmpsSPC * 3.0;

      // how fast do we want to sample this entire crap out?

      int divisorPos = 1, divisorAmps = 1;
      int outputSPC = OutputSPC;
      // A negative OutputSPC means keep every voltage sample. An OutputSPC of zero would throw
      // DivideByZeroException below.
      if (outputSPC < 0)    // THIS WAS USED FOR AUTO MODE
      { // the new per-cycle multi version no longer has this "empty messaging"
        outputSPC = VoltsSPC;
      }
      if (outputSPC > -1)
      {
        // The divisor uses integer division. For example, VoltsSPC 256 with outputSPC 64 keeps
        // every 4th step; with 100 it keeps every 2nd, giving 128 per cycle.
        divisorPos =
          (outputSPC >= VoltsSPC) ? 1 : (VoltsSPC / outputSPC);
        divisorAmps =
          (outputSPC >= AmpsSPC) ? 1 : (AmpsSPC / outputSPC);
      }
      
      int bytecount = 0, voltageSampleCount = 0, a_counter = 0;

      #region new code reads the file into memory... does the file reading once instead of per-sample
      for (bytecount = 0; bytecount < totalvolts; bytecount++)
      {
        bool getThisVoltageData = (bytecount % divisorPos == 0);
        // Current comes only from the first 3*AmpsSPC steps. With AmpsSPC 128 and VoltsSPC 256,
        // that is 384 of 768 steps, and doubling brings it to 768.
        bool getThisCurrentData = (bytecount % divisorAmps == 0 && bytecount < totalcurrent);

        for (int j = 0; j < SNAPSHOT_NUM_VOLT_CHANS; j++)
        {
          float ddtemp = getFloat32(data, readidx, this.SN_VERSION);
          readidx += sizeof(Single);
          if (getThisVoltageData)
          {
            voltValues[j].Add(ddtemp);
          }
        }
        a_counter++;

        // The derived channel is channels 0+1+2 minus channel 3. Channel 4 is left out.
        float totalcur = 0.0f;

        // Process calculated current channel also
        for (int j = 0; j < SNAPSHOT_NUM_CURRENT_CHANS; j++)
        {
          float ddtemp = getFloat32(data, readidx, this.SN_VERSION);
          readidx += sizeof(Single);
          if (getThisCurrentData)
          {
            if (j < 3)
            {
              // Not sure if we want the abs here??
              totalcur += ddtemp;
            }
            else if (j == 3)
            {
              totalcur -= ddtemp;
            }

            currentValues[j].Add(ddtemp);

            if (DoubleTheAmps)
            {
              currentValues[j].Add(ddtemp);
            }
          }
        }

        if (getThisCurrentData)
        {
          currentValues[SNAPSHOT_NUM_CURRENT_CHANS].Add(totalcur);
          if (DoubleTheAmps)
          {
            currentValues[SNAPSHOT_NUM_CURRENT_CHANS].Add(totalcur);
          }
        }

        ++voltageSampleCount;


        if (DoubleTheAmps)
        {
          ++voltageSampleCount;
        }
      }
      #endregion

      for (int j = 0; j < _VoltVars.Length; j++)
      {
        _VoltVars[j] = voltValues[j].ToArray();
      }

      for (int j = 0; j < _CurVars.Length; j++)
      {
        _CurVars[j] = currentValues[j].ToArray();
      }
    }
    #endregion

    /// <summary>
    /// This is an abstract class, you should only be using derived classes
    /// </summary>
    protected WaveformBase() { }
  }

  /// <summary>
  /// The header layout is: marker at byte 80, version at 82, and for version 3 the samples per
  /// cycle at 84 and a frequency at 86. Samples start at 84 for version 2 and at 88 for version 3.
  /// </summary>
  public class SnapshotES : WaveformBase
  {
    /// <summary>
    /// Default constructor (91107 here?) ushorts => samples per cycle
    /// </summary>
    /// <param name="FullFileData">The alpha files's thumbprint and cycle data</param>
    public SnapshotES(byte[] FullFileData) : this(FullFileData, -1) { }
    /// <summary>
    /// Reads the snapshot with the requested samples per cycle.
    /// </summary>
    /// <param name="FullFileData">The alpha files's thumbprint and cycle data</param>
    /// <param name="WantSPC">The number of samples you want for each channel in the array. -1 == auto mode</param>
    public SnapshotES(byte[] FullFileData, int WantSPC)
    {
      int PreSampleHeaderOffset = 80;
      int StartOfFirstSample = 4;
      int SNOffset = 82;
      int resultLen = SNAPSHOT_MinimmumSamplesPerCycle;

      // How many cycles worth of data is stored away?
      this.m_NumberOfCycles = 3;

      // Set the boundaries for the structure to get us a safe read
      int SNEnd = PreSampleHeaderOffset;
      // The first check needs more than 80+4+3*64 = 276 bytes, which covers the header reads up to
      // byte 87.
      int LengthStructure = StartOfFirstSample + (NumberOfCycles * resultLen);

      if (FullFileData.Length > SNEnd + LengthStructure)
      {
        // Populate the magic number and SN first.
        this.m_SN_MARKER = BitConverter.ToUInt16(FullFileData, PreSampleHeaderOffset);
        this.m_SN_VERSION = BitConverter.ToUInt16(FullFileData, SNOffset);

        bool foundsn = false;
        ushort NewSN_Volts_SPC = 256, NewSN_Amps_SPC = 128;
        bool DoubleTheAmps = true;
        int preparefirstsample = 84;
        // Get the samples per cycle
        if (this.SN_VERSION == 2)
        {
          this.m_SN_SPC = 0;
          NewSN_Volts_SPC = 256;
          NewSN_Amps_SPC = 128;
          DoubleTheAmps = true;
          foundsn = true;
        }
        else if (this.SN_VERSION == 3)
        {
          this.m_SN_SPC = BitConverter.ToUInt16(FullFileData, 84);
          UInt16 freq = BitConverter.ToUInt16(FullFileData, 86);
          NewSN_Volts_SPC = SN_SPC;
          NewSN_Amps_SPC = SN_SPC;
          DoubleTheAmps = false;
          // With zero samples per cycle, this falls back to the version 2 rates but keeps the
          // version 3 start offset and byte order.
          if (this.SN_SPC == 0)
          {
            // when the file is corrupt.
            NewSN_Volts_SPC = 256;
            NewSN_Amps_SPC = 128;
            DoubleTheAmps = true;
          }
          foundsn = true;
          preparefirstsample = 88;
        }

        // Current is interleaved with voltage, so the size check uses the voltage rate for all 15
        // channels. For version 2 that is 84+3*256*15*4 = 46164 bytes. If either check fails,
        // VoltageValues and CurrentValues keep null inner arrays.
        if (foundsn && FullFileData.Length >= preparefirstsample + NumberOfCycles * NewSN_Volts_SPC * (SNAPSHOT_NUM_VOLT_CHANS + SNAPSHOT_NUM_CURRENT_CHANS) * sizeof(Single))
        {
          int readidx = preparefirstsample; // this is after the markers

          this.m_VoltsSPC = NewSN_Volts_SPC;
          this.m_AmpsSPC = NewSN_Amps_SPC;
          // Only -1 maps to VoltsSPC here. Any other value is passed to PopulateChannels as given.
          if (WantSPC == -1)
          {
            this.m_OutputSPC = VoltsSPC;
          }
          else
          {
            this.m_OutputSPC = WantSPC;
          }

          this.PopulateChannels(FullFileData, DoubleTheAmps, preparefirstsample);
        }
        // else, nothing ...
      }
    }

  }

  /// <summary>
  /// Waveform type without its own parsing yet.
  /// </summary>
  public class WaveformES : WaveformBase
  {

  }
}
