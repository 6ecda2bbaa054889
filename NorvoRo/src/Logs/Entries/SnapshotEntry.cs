/*
 * Decodes snapshot records of float samples into 10 voltage channels and 5 current channels, plus
 * one extra current slot. ParseByteData reads a log record (event ID, size, payload) and hands the
 * payload to PopulateValsArrays, which reads 15 floats per sample set starting at payload byte 4.
 * ParseESXFile skips an 80-byte header, reads the marker, the version and, for version 3, the
 * samples per cycle, then calls PopulateChannels. That method decodes three cycles with
 * version-specific byte order, derives the extra current channel and can store each current sample
 * twice. VoltageValues and CurrentValues expose the arrays, which every populate method replaces
 * wholesale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorvoRo.Logs.Entries
{
    public class SnapshotEntry : aSnapshotBase, RxEntryType
    {
        /// <summary>
        /// With the five current channels this makes the 15 floats per sample set that every
        /// decoding loop steps through.
        /// </summary>
        private const int SNAPSHOT_NUM_VOLT_CHANS = 10;
        private const int SNAPSHOT_NUM_CURRENT_CHANS = 5;
        

        private float[][] _VoltVars = new float[SNAPSHOT_NUM_VOLT_CHANS][];
        /// <summary>
        /// One slot beyond the five measured current channels. PopulateChannels and
        /// PopulateValsArraysESX_DNU fill it with a value derived from the other current channels.
        /// </summary>
        private float[][] _CurVars = new float[SNAPSHOT_NUM_CURRENT_CHANS + 1][];
        /// <summary>
        /// Set only by ParseESXFile from the header. getFloat32 uses it to pick the byte order, and
        /// only 2 and 3 decode to non-zero values.
        /// </summary>
        public ushort SN_VERSION = 0;
        public ushort SN_MARKER = 0;
        /// <summary>
        /// Samples per cycle read from a version 3 header. When it is zero, ParseESXFile falls back
        /// to 256 volt and 128 amp samples per cycle.
        /// </summary>
        public ushort SnapshotSPC = 0;
        public ushort VoltsSPC = 0;
        public ushort AmpsSPC = 0;

        public override String ToString()
        {
            return string.Format("EventID: {0}, Size: {1}, Position: {2}", this.EventID, this.DataSize, this.Offset);
        }

        #region RxEntryType Members

        /// <summary>
        /// Returns 10. ParseByteData requires at least this many bytes to remain before it reads
        /// the 8-byte event ID and size.
        /// </summary>
        public int MinimumSize
        {
            get { return SNAPSHOT_NUM_VOLT_CHANS; }
        }

        public float[][] VoltageValues
        {
            get { return this._VoltVars; }
        }
        public float[][] CurrentValues
        {
            get { return this._CurVars; }
        }
        /// <summary>
        /// SN_MARKER is set only by ParseESXFile, so after ParseByteData this compares the default
        /// 0.
        /// </summary>
        public bool MarkerMatch 
        { 
            get { return this.SN_MARKER == SNAPSHOT_MARKER; } 
        }

        /// <summary>
        /// Reads a 4-byte event ID and a 4-byte size, stores the payload position in Offset, then
        /// copies DataSize bytes and decodes them. It returns the bytes consumed: 8 plus DataSize
        /// on success, 8 when the payload is too short, and 0 when fewer than MinimumSize bytes
        /// remain. Example: DataSize 600 at index 0 returns 608.
        /// </summary>
        public int ParseByteData(byte[] data, int startingIDX)
        {
            int myidx = startingIDX;

            if (data.Length - startingIDX >= MinimumSize)
            {
                this.EventID = BitConverter.ToUInt32(data, myidx);
                myidx += sizeof(uint);//4
                this.DataSize = (int)BitConverter.ToUInt32(data, myidx);
                myidx += sizeof(int);
                this.Offset = myidx;
                //Is there enough data left?
                if (this.DataSize <= (data.Length - myidx))
                {
                    this.SnapshotData = new byte[this.DataSize];
                    Array.Copy(data, myidx, this.SnapshotData, 0, SnapshotData.Length);
                    myidx += this.DataSize;

                    this.PopulateValsArrays();
                }
                else
                {
                    // A short payload leaves SnapshotData and the channel arrays untouched, and
                    // sets MarkerValue one past SNAPSHOT_MARKER so it no longer equals the
                    // expected marker.
                    this.MarkerValue = SNAPSHOT_MARKER + 1;
                }
            }
            

            return myidx - startingIDX;
        }

        /// <summary>
        /// Writes EventID and DataSize through BitConverter in machine byte order, followed by the
        /// raw payload. This is the layout ParseByteData reads back.
        /// </summary>
        public byte[] ToBytes()
        {
            List<byte> returner = new List<byte>();

            returner.AddRange(BitConverter.GetBytes(EventID));
            returner.AddRange(BitConverter.GetBytes(DataSize));
            returner.AddRange(this.SnapshotData);

            return returner.ToArray();

        }

        /// <summary>
        /// Reads nothing and reports every character after startingIDX as consumed.
        /// </summary>
        public int ParseASCIIData(String data, int startingIDX)
        {
            //NYI
            return data.Length - startingIDX;
        }

        /// <summary>
        /// Writes one tab-separated line per sample set, with 15 values to two decimals each,
        /// starting at payload byte 4. The set count is DataSize / 60, so DataSize 3604 gives 60
        /// lines and a trailing partial set is dropped.
        /// </summary>
        public String ToASCII()
        {
            StringBuilder returner = new StringBuilder("");
            //15 chans of 4 bytes per sample set
            int totalNumSampleSets = this.DataSize / (15 * 4);

            int counter = 0;
            // The bound Length - 3 keeps each 4-byte read inside the payload.
            for (int x = 4, samples = 0; x < this.SnapshotData.Length - 3 && samples < totalNumSampleSets; x += 4)
            {
                float tSingle = BitConverter.ToSingle(this.SnapshotData, x);

                returner.AppendFormat("{0}\t", tSingle.ToString("F2"));

                counter++;
                if (counter >= 15)
                {
                    counter = 0;
                    returner.AppendLine();
                    samples++;
                }
            }

            return returner.ToString();
        }

        public void SetSnapShotData(byte[] data)
        {
            this.SnapshotData = data;
            this.PopulateValsArrays();

        }
        /// <summary>
        /// Sizes every channel array to GetNumberOfSamples, then fills them from payload byte 4
        /// onward, 15 floats per sample set. The first ten floats go to the voltage channels and
        /// the next five to current channels 0-4. The sixth current array stays all zero here.
        /// </summary>
        private void PopulateValsArrays()
        {
            this._VoltVars = new float[SNAPSHOT_NUM_VOLT_CHANS][];
            this._CurVars = new float[SNAPSHOT_NUM_CURRENT_CHANS + 1][];
            int NumSamples = this.GetNumberOfSamples();

            for (int x = 0; x < this._VoltVars.Length; x++)
            {
                this._VoltVars[x] = new float[NumSamples];
            }
            for (int x = 0; x < this._CurVars.Length; x++)
            {
                this._CurVars[x] = new float[NumSamples];
            }


            int counter = 0;
            // Stops at whichever comes first, the sample count or the end of the payload, so a
            // short payload leaves trailing zeros in the arrays.
            for (int x = 4, samples = 0; x < this.SnapshotData.Length - 3 && samples < NumSamples; x += 4)
            {
                float tSingle = BitConverter.ToSingle(this.SnapshotData, x);
                
                //15 chans
                if (counter < SNAPSHOT_NUM_VOLT_CHANS)
                {
                    this._VoltVars[counter][samples] = tSingle;
                }
                else if (counter < (SNAPSHOT_NUM_VOLT_CHANS + SNAPSHOT_NUM_CURRENT_CHANS))
                {
                    this._CurVars[counter - SNAPSHOT_NUM_VOLT_CHANS][samples] = tSingle;
                }

                counter++;
                if (counter >= 15)
                {
                    counter = 0;
                    samples++;
                }
                

            }
        }



        /// <summary>
        /// Grows lists instead of fixed arrays, so each array's length follows the data actually
        /// present. Each voltage list gets one value per sample set read. When DoubleUpCurrent is
        /// set, each current value is appended twice, but only for the first 384 sample sets.
        /// </summary>
        private void PopulateValsArraysESX_DNU(bool DoubleUpCurrent)
        {
            this._VoltVars = new float[SNAPSHOT_NUM_VOLT_CHANS][];
            this._CurVars = new float[SNAPSHOT_NUM_CURRENT_CHANS + 1][];
            int NumSamples = this.GetNumberOfSamples();

            List<List<float>> VoltVals = new List<List<float>>();
            List<List<float>> CurrVals = new List<List<float>>();

            for (int x = 0; x < this._VoltVars.Length; x++)
            {
                VoltVals.Add(new List<float>());
            }
            for (int x = 0; x < this._CurVars.Length; x++)
            {
                CurrVals.Add(new List<float>());
            }


            int counter = 0;
            int samples = 0;
            for (int x = 4; x < this.SnapshotData.Length - 3 && samples < NumSamples; x += 4)
            {
                float tSingle = BitConverter.ToSingle(this.SnapshotData, x);
                
                //15 chans
                if (counter < SNAPSHOT_NUM_VOLT_CHANS)
                {
                    VoltVals[counter].Add(tSingle);
                }
                else {
                    if (!DoubleUpCurrent)
                    {
                        CurrVals[counter - SNAPSHOT_NUM_VOLT_CHANS].Add(tSingle);
                    }
                    else  //Now we can double up the amps
                    {
                        if (samples < 384)  //Only 128 * 3
                        {
                            CurrVals[counter - SNAPSHOT_NUM_VOLT_CHANS].Add(tSingle);
                            CurrVals[counter - SNAPSHOT_NUM_VOLT_CHANS].Add(tSingle);
                        }
                    }
                }

                counter++;
                if (counter >= 15)
                {
                    samples++;
                    counter = 0;
                }
                

            }

            // For each completed sample set, sums index x of current lists 0-3 into the sixth
            // list. With doubling, index x holds sample set x/2.
            for (int x = 0; x < samples; x++)
            {
                float newZ = CurrVals[0][x] + CurrVals[1][x] + CurrVals[2][x] + CurrVals[3][x];
                CurrVals[SNAPSHOT_NUM_CURRENT_CHANS].Add(newZ);
            }


            for (int x = 0; x < this._VoltVars.Length; x++)
            {
                this._VoltVars[x] = VoltVals[x].ToArray();
            }
            for (int x = 0; x < this._CurVars.Length; x++)
            {
                this._CurVars[x] = CurrVals[x].ToArray();
            }
        }
        /// <summary>
        /// Decodes one 4-byte float at idx. Version 3 swaps the bytes within each 16-bit half, then
        /// reverses all four, turning b0 b1 b2 b3 into b2 b3 b0 b1 before BitConverter reads them
        /// in machine order. Version 2 reads the bytes as they stand, and any other version returns
        /// 0.
        /// </summary>
        private static float getFloat32(byte[] data, int idx, int WhatSNVersion)
        {
            float value = 0f;

            if (WhatSNVersion == 3)
            {
                //EPA - 1000 style bytes
                byte[] swapped = new byte[4];
                byte[] reversed = new byte[swapped.Length];
                //Reverse them real quick
                swapped[0] = data[idx + 1];
                swapped[1] = data[idx + 0];
                swapped[2] = data[idx + 3];
                swapped[3] = data[idx + 2];

                //Turn the swapped bytes around
                Array.Copy(swapped, reversed, reversed.Length);
                Array.Reverse(reversed);

                value = BitConverter.ToSingle(reversed, 0);
            }
            else if (WhatSNVersion == 2)
            {
                //G3 style bytes
                value = BitConverter.ToSingle(data, idx);
            }

            return value;
        }
        /// <summary>
        /// Reads 3 * VoltsSPC sample sets from sIDX, each with 10 voltage floats then 5 current
        /// floats, and always advances past every float. WantSPC -1 keeps every set; other values
        /// thin the sets by an integer skip. Current is kept only for the first AmpsSPC * 3 sets.
        /// Example: VoltsSPC 256, AmpsSPC 128 with doubling gives 768 voltage values and 768
        /// current values per channel (384 sets, each stored twice).
        /// </summary>
        private void PopulateChannels(byte[] data, int WantSPC, bool DoubleTheAmps, int sIDX)
        {
            int myIDX = sIDX;
            this._VoltVars = new float[SNAPSHOT_NUM_VOLT_CHANS][];
            this._CurVars = new float[SNAPSHOT_NUM_CURRENT_CHANS + 1][];


            List<List<float>> VoltValList = new List<List<float>>();
            List<List<float>> CurrValList = new List<List<float>>();

            for (int x = 0; x < this._VoltVars.Length; x++)
            {
                VoltValList.Add(new List<float>());
            }
            for (int x = 0; x < this._CurVars.Length; x++)
            {
                CurrValList.Add(new List<float>());
            }

            // Three cycles of sets: 3 * 256 = 768 sets, with the index moving 60 bytes per set.
            double NumSamples = 3.0 * VoltsSPC;//(SnapshotCycles * SampsPerCycle);
            double currentSampleCount = AmpsSPC * 3.0;
            // Keeps one set in every voltSkip. With VoltsSPC 256 and WantSPC 64 every 4th set is
            // kept. A WantSPC of -1, or one at or above the rate, keeps them all.
            int voltSkip = WantSPC == -1 ? 1 : WantSPC >= VoltsSPC ? 1 : VoltsSPC / WantSPC;
            int currSkip = WantSPC == -1 ? 1 : WantSPC >= AmpsSPC ? 1 : AmpsSPC / WantSPC;

            int i;

            for (i = 0; i < NumSamples; i++)
            {
                bool VoltFlag = ((i % voltSkip) == 0);
                // Later sets still move the index past their five current floats but store none of
                // them.
                bool CurrFlag = ((i % currSkip) == 0) && (i < currentSampleCount);

                //Voltage
                for (int ch = 0; ch < SNAPSHOT_NUM_VOLT_CHANS; ch++)
                {
                    float val = getFloat32(data, myIDX, SN_VERSION);
                    myIDX += sizeof(float);

                    if (VoltFlag)
                    {
                        VoltValList[ch].Add(val);
                    }
                }

                //Current
                float ZSeq = 0.0f;
                for (int ch = 0; ch < SNAPSHOT_NUM_CURRENT_CHANS; ch++)
                {
                    float val2 = getFloat32(data, myIDX, SN_VERSION);
                    myIDX += sizeof(float);

                    if (CurrFlag)
                    {
                        // The sixth current value is channels 0-2 summed minus channel 3. Channel
                        // 4 does not contribute.
                        if (ch < 3) ZSeq += val2;
                        else if (ch == 3) ZSeq -= val2;

                        CurrValList[ch].Add(val2);
                        if (DoubleTheAmps)
                        {
                            CurrValList[ch].Add(val2);
                        }
                    }

                }
                if (CurrFlag)
                {
                    // Appended once per kept set, or twice when doubling, so the sixth list stays
                    // the same length as the other current lists.
                    CurrValList[SNAPSHOT_NUM_CURRENT_CHANS].Add(ZSeq);
                    if (DoubleTheAmps)
                    {
                        CurrValList[SNAPSHOT_NUM_CURRENT_CHANS].Add(ZSeq);
                    }
                }
            }


            for (int x = 0; x < this._VoltVars.Length; x++)
            {
                this._VoltVars[x] = VoltValList[x].ToArray();
            }
            for (int x = 0; x < this._CurVars.Length; x++)
            {
                this._CurVars[x] = CurrValList[x].ToArray();
            }
        }


        /// <summary>
        /// Skips 80 bytes from StartingIDX, then reads a 16-bit marker and a 16-bit version.
        /// Version 2 uses 256 volt and 128 amp samples per cycle with doubling, and its data starts
        /// 4 bytes after the marker. Version 3 reads one samples-per-cycle value at marker+4, uses
        /// it for both rates, and its data starts 8 bytes after the marker. For other versions or
        /// too little data, the channel arrays are left with null elements.
        /// </summary>
        public static SnapshotEntry ParseESXFile(byte[] data, int StartingIDX)
        {
            SnapshotEntry returner = new SnapshotEntry();
            // The value -1 makes PopulateChannels keep every sample set.
            int WantSPC = -1;
            int myIDX = StartingIDX;
            myIDX += 80;

            if (data.Length >= myIDX + 8)
            {
                returner.SN_MARKER = BitConverter.ToUInt16(data, myIDX);
                returner.SN_VERSION = BitConverter.ToUInt16(data, myIDX + sizeof(ushort));

                bool goodVer = false;
                UInt16 VoltsSPCloc = 256;
                UInt16 AmpsSPCloc = 128;
                bool doubleCurrent = true;

                int DataStart = 4;
                if (returner.SN_VERSION == 2)
                {
                    returner.SnapshotSPC = 0;
                    VoltsSPCloc = 256;
                    AmpsSPCloc = 128;
                    doubleCurrent = true;
                    goodVer = true;
                }
                else if (returner.SN_VERSION == 3)
                {
                    returner.SnapshotSPC = BitConverter.ToUInt16(data, myIDX + 4);

                    VoltsSPCloc = returner.SnapshotSPC;
                    AmpsSPCloc = returner.SnapshotSPC;
                    doubleCurrent = false;

                    // A zero rate falls back to the version 2 rates, including current doubling.
                    if (returner.SnapshotSPC == 0)
                    {
                        VoltsSPCloc = 256;
                        AmpsSPCloc = 128;
                        doubleCurrent = true;
                    }
                    goodVer = true;
                    DataStart = 4 + sizeof ( uint );
                }

                // Requires three cycles of 15 floats at the voltage rate after DataStart, e.g. 3 *
                // 256 * 15 * 4 = 46080 bytes. This is exactly what PopulateChannels reads.
                if (goodVer && data.Length >= myIDX + DataStart + 3 * VoltsSPCloc * (SNAPSHOT_NUM_VOLT_CHANS + SNAPSHOT_NUM_CURRENT_CHANS) * sizeof(float))
                {
                    int IDX = myIDX + DataStart;
                    returner.VoltsSPC = VoltsSPCloc;
                    returner.AmpsSPC = AmpsSPCloc;
                    returner.PopulateChannels(data, WantSPC, doubleCurrent, IDX);
                }
            }
            return returner;
        }

        /// <summary>
        /// Copies everything after the 80-byte skip into SnapshotData, sets EventID and Offset to 0
        /// and DataSize to the copied length, then decodes with PopulateValsArraysESX_DNU. Marker
        /// and version are not read. If nothing remains after the skip, the arrays are not
        /// populated.
        /// </summary>
        public static SnapshotEntry ParseESXFile_DNU(byte[] data, int StartingIDX, bool DoubleUpCurrent)
        {
            SnapshotEntry returner = new SnapshotEntry();

            int myIDX = StartingIDX;
            myIDX += 80;

            if (myIDX < data.Length)
            {
                returner.EventID = 0;
                returner.Offset = 0;
                returner.SnapshotData = new byte[data.Length - myIDX];

                Array.Copy(data, myIDX, returner.SnapshotData, 0, returner.SnapshotData.Length);
                returner.DataSize = returner.SnapshotData.Length;

                returner.PopulateValsArraysESX_DNU(DoubleUpCurrent);
            }
            return returner;
        }

        #endregion
    }
}
