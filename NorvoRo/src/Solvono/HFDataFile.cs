/*
 * Reads and writes binary high-frequency event files: HFEH.dat, HFEL.dat and HFEC.dat. They share
 * a 62-byte header of three 20-byte text fields and a UInt16 file version. Records follow, each an
 * event ID, a channel number and a block of samples. The base class owns the stream, reader,
 * writer and header state. Each subclass sets the file name, the sample type and the per-version
 * sample count through GetSamples. For file versions 1 and 101 the event ID is 16 bits; otherwise
 * it is 32. Catalog opens the file, records each event's byte offset in evidx and closes it again.
 * So Open must run again before ReadHFData(EventID, ...) can seek into the stream.
 */
using System;
using System.IO;
using C1.C1Zip;

using System.Collections.Generic;

namespace NorvoRo.Solvono
{
    /// <summary>
    /// Base class for HFEH, HFEL, and HFEC data types
    /// </summary>
    public class HFDataFile
    {
        /// <summary>
        /// Data Types
        /// </summary>
        public struct HFEHDataType
        {
            /// <summary>
            /// The record layouts differ only in the sample type: HFEH stores 16-bit signed
            /// samples, HFEL and HFEC store 32-bit floats.
            /// </summary>
            public int      EventID;
            public ushort   ChanNum;
            public short[]  HFData;
        }

        public struct HFELDataType
        {
            public int      EventID;
            public ushort   ChanNum;
            public float[]  HFData;
        }

        public struct HFECDataType
        {
            public int      EventID;
            public ushort   ChanNum;
            public float[] HFData;
        }

        /// <summary>
        /// These header strings are filled by ReadHeader from the file or by Setup. WriteHeader
        /// takes its own arguments and does not read them.
        /// </summary>
        protected string m_EPAID;
        protected string m_SiteID;
        protected string m_EPAVersion;
        protected UInt16 m_FileVer;
        /// <summary>
        /// Open sets m_br and OpenWrite sets m_bw. Both wrap m_stream, which is replaced on each
        /// open.
        /// </summary>
        protected System.IO.BinaryReader m_br;
        protected System.IO.BinaryWriter m_bw;
        protected System.IO.Stream m_stream;
        protected string m_fname;
        protected string m_fpath;
        /// <summary>
        /// Set by Open. When it is false, ReadHeader and the ReadHFData methods return -1 without
        /// touching the stream.
        /// </summary>
        protected bool m_ValidData = false;
        /// <summary>
        /// Per-record sample count. ReadHeader takes it from GetSamples for the file version, and
        /// Catalog uses it to skip over sample blocks.
        /// </summary>
        protected int m_samples;
        /// <summary>
        /// Maps event ID to the stream offset where that record starts, and is built by Catalog. A
        /// repeated ID keeps the offset of its last occurrence.
        /// </summary>
        protected Dictionary<int, int> evidx;
        public HFDataFile() { }
        public string GetEPAID() { return(m_EPAID); }
        public string GetSiteID() { return(m_SiteID); }
        public string GetEPAVersion() { return(m_EPAVersion); }
        public ushort GetFileVer() { return(m_FileVer); }

        /// <summary>
        /// Extracts every entry of HFDataFiles.zip into fpath itself. It returns -1 when the zip is
        /// absent or extraction throws an IOException, and 0 otherwise.
        /// </summary>
        public static int ExtractHFDataFiles(string fpath)
        {
            string hdfzip = Path.Combine(fpath, "HFDataFiles.zip");

            if (!File.Exists(hdfzip)) return(-1);

            C1ZipFile zf = new C1ZipFile(hdfzip);

            try
            {
                zf.Entries.ExtractFolder(fpath);
            }
            catch(System.IO.IOException ex)
            {
                System.Console.WriteLine(ex);
                return(-1);
            }

            return(0);
        }

        /// <summary>
        /// Creates the file or truncates an existing one, then wraps it in a BinaryWriter. It must
        /// run before WriteHeader and WriteHFData, which use m_bw. On IOException it shows a
        /// message box and returns -1.
        /// </summary>
        public int OpenWrite()
        {
            string fname = Path.Combine(m_fpath, m_fname);

            try
            {
                m_stream = System.IO.File.Open(fname, FileMode.Create, FileAccess.Write, FileShare.Write);
                m_bw = new BinaryWriter(m_stream);
            }
            catch (System.IO.IOException ex)
            {
                System.Console.WriteLine(ex);
                string str = "Unable to Open file: " + fname;
                System.Windows.Forms.MessageBox.Show(str);
                return(-1);
            }

            return(0);
        }

        /// <summary>
        /// Opens the file for reading and returns 0 only when it is open. A missing file triggers
        /// one extraction attempt from HFDataFiles.zip before the existence check is repeated.
        /// </summary>
        public int Open()
        {
            // The flag is set true first, and each failure path below sets it back to false.
            m_ValidData = true;

            // Does the HFData File Exist?
            string fname = Path.Combine(m_fpath, m_fname);
            
            if (!System.IO.File.Exists(fname))
            {
                // We could Extract the file if possible
                if (ExtractHFDataFiles(m_fpath) < 0)
                {
                    m_ValidData = false;
                    return(-1);
                }
                
                if (!System.IO.File.Exists(fname))
                {
                    m_ValidData = false;
                    return(-1);
                }

            }
            
            // File Exists, but does it Open?
            try
            {
                // FileShare.Read lets other readers open the same file while this one has it open.
                m_stream = System.IO.File.Open(fname, FileMode.Open, FileAccess.Read,FileShare.Read);
                m_br = new BinaryReader(m_stream);
            }
            catch (System.IO.IOException ex)
            {
                System.Console.WriteLine(ex);
                string str = "Unable to Open file: " + fname;
                System.Windows.Forms.MessageBox.Show(str);
                m_ValidData = false;
            }

            if (!m_ValidData)
                return(-1);

            return(0);
            
        }

        /// <summary>
        /// Compares the current position to the stream length, so it can be called only while
        /// m_stream is open.
        /// </summary>
        public bool EOF()
        {
            return (m_stream.Position >= m_stream.Length);
        }

        /// <summary>
        /// Closes whichever of the reader, writer and stream exist and always returns 0. The fields
        /// keep their references afterwards.
        /// </summary>
        public int Close()
        {
            if (m_br != null)
                m_br.Close();
            if (m_bw != null)
                m_bw.Close();
            if (m_stream != null)
            {
                m_stream.Close();
                m_stream.Dispose();
            }

            return(0);
        }
    
        /// <summary>
        /// Only stores the three strings. Nothing is written to the file.
        /// </summary>
        public int Setup(string EPAID, string SiteID, string EPAVersion)
        {
            m_EPAID = EPAID;
            m_SiteID = SiteID;
            m_EPAVersion = EPAVersion;
            return(0);
        }

        /// <summary>
        /// Reads the 62-byte header at the current position, then sets m_samples through the
        /// subclass's GetSamples. It returns -1 when the file was not opened, and -2 on an
        /// IOException. A file too short for the version field throws EndOfStreamException, which
        /// is an IOException, so it also gives -2.
        /// </summary>
        public int ReadHeader()
        {
            if (!m_ValidData)
                return(-1);

            try
            {
                byte[] temp = new byte[20];
                // ReadBytes replaces the preallocated array and returns fewer than 20 bytes at the
                // end of the stream.
                temp = m_br.ReadBytes(20);
                m_EPAID = Utils.ByteArrayToString(temp);
                temp = m_br.ReadBytes(20);
                m_SiteID = Utils.ByteArrayToString(temp);
                temp = m_br.ReadBytes(20);
                m_EPAVersion = Utils.ByteArrayToString(temp);
                m_FileVer = m_br.ReadUInt16();

                m_samples = GetSamples(m_FileVer);

            }
            catch(System.IO.IOException ex)
            {
                System.Console.WriteLine(ex);
                return(-2);
            }

            return(0);
        }

        /// <summary>
        /// Writes each string's bytes followed by zero bytes up to 20. For example, "ABC" gives 3
        /// bytes and 17 zeros. A string that converts to 20 bytes or more gets no padding and is
        /// written at its full length. The version is stored in m_FileVer so that later WriteHFData
        /// calls pick the event ID width.
        /// </summary>
        public int WriteHeader(string epaid, string siteid, string epaver, UInt16 filever)
        {
            byte[] temp = new byte[20];

            temp = Utils.StrToByteArray(epaid);
            m_bw.Write(temp);
            for (int idx=0;idx<(20-temp.Length);idx++)
                m_bw.Write((byte)0);
            
            temp = Utils.StrToByteArray(siteid);
            m_bw.Write(temp);
            for (int idx=0;idx<(20-temp.Length);idx++)
                m_bw.Write((byte)0);
            
            temp = Utils.StrToByteArray(epaver);
            m_bw.Write(temp);
            for (int idx=0;idx<(20-temp.Length);idx++)
                m_bw.Write((byte)0);
            
            m_bw.Write(filever);
            m_FileVer = filever;

            return(0);
        }

        /// <summary>
        /// The base class has no samples per record. Each subclass returns its own count for a file
        /// version.
        /// </summary>
        protected virtual int GetSamples(ushort val)
        {
            return(0);
        }

        /// <summary>
        /// Returns the count set by ReadHeader, or the 500 that HFEH's ReadHFData assigns.
        /// </summary>
        public int GetSamples()
        {
            return(m_samples);
        }

    } // class HFDataFile

    /// <summary>
    /// This class is for reading the high frequency event high HFDataFiles
    /// <para>Contains raw mic pressure data sampled at roughly 300Hz</para>
    /// <para>A formerly supported 4999.998Hz version is not supported anymore</para>
    /// </summary>
    public class HFEHDataFile : HFDataFile
    {

        /// <summary>
        /// m_samples stays 0 until ReadHeader sets it from the file version.
        /// </summary>
        public HFEHDataFile(string fpath)
            : base()
        {
            m_fname = "HFEH.dat";
            m_fpath = fpath;

            // Set a default value, Override this when reading it from the file
            m_samples = 0;
        }

        /// <summary>
        /// Reads one record at the current stream position: an ID of 2 bytes for versions 1 and 101
        /// or 4 bytes otherwise, a 2-byte channel, then 500 Int16 samples. That makes 1004 or 1006
        /// bytes. HFData and EventID are cleared first, so a -1 return leaves them null and zero.
        /// </summary>
        public int ReadHFData(ref HFEHDataType hfdat)
        {
            hfdat.HFData = null;
            hfdat.EventID = 0;

            if (!m_ValidData)
                return(-1);

            if (m_FileVer == 1 || m_FileVer == 101)
                hfdat.EventID = (int)m_br.ReadUInt16();
            else
                hfdat.EventID = m_br.ReadInt32();

            hfdat.ChanNum = m_br.ReadUInt16();

            // HF Data is always signed 16-bit
            m_samples = 500;
            // The sample count is fixed at 500 for every version, the same value GetSamples
            // returns for HFEH.
            hfdat.HFData = new short[m_samples];

            for (int idx=0;idx<m_samples;idx++)
                hfdat.HFData[idx] = m_br.ReadInt16();


            return(0);
        } // ReadHFData

        /// <summary>
        /// Mirrors ReadHFData. For versions 1 and 101 the event ID is cut to 16 bits, so 70000 is
        /// written as 4464. Each short is written as a ushort with the same 16 bits, so ReadInt16
        /// restores negative values. Every element of HFData is written, whatever its length.
        /// </summary>
        public int WriteHFData(HFEHDataType hfdat)
        {
            if (m_FileVer == 1 || m_FileVer == 101)
            {
                ushort evid = (ushort)hfdat.EventID;
                m_bw.Write(evid);
            }
            else
                m_bw.Write(hfdat.EventID);

            m_bw.Write(hfdat.ChanNum);

            for (int idx=0;idx<hfdat.HFData.Length;idx++)
                m_bw.Write((ushort)hfdat.HFData[idx]);

            return(0);
        } // WriteHFData

        /// <summary>
        /// Resets hfdat to default values, then returns -1 if no catalog exists or the ID is not in
        /// it. Otherwise it seeks to the stored offset, reads that record and returns 0, ignoring
        /// the inner read's result.
        /// </summary>
        public int ReadHFData(int EventID, ref HFEHDataType hfdat)
        {
            hfdat = new HFEHDataType();
            if (!m_ValidData|| evidx == null)
                return(-1);
            if (!evidx.ContainsKey(EventID))
                return(-1);

            m_stream.Seek((long)evidx[EventID],SeekOrigin.Begin);
            ReadHFData(ref hfdat);

            return(0);
        } // ReadHFData

        /// <summary>
        /// Builds evidx by reading each record's ID and channel, then seeking past m_samples*2
        /// sample bytes. For example, a version-1 file with one record is 62 + 1004 = 1066 bytes
        /// long. The ID read ends at 64, so offset 62 is stored. After the channel the position is
        /// 66, and 66 + 1000 &gt;= 1066 ends the walk.
        /// </summary>
        public int Catalog()
        {
            int retval = Open();
            if (retval < 0)
                return(retval);

            evidx = new Dictionary<int, int>();

            retval = ReadHeader();

            if (retval < 0)
            {
                Close();
                return(retval);
            }

            bool eof = false;

            // Stops before the first record when the sample block would not fit after the header.
            if ((m_stream.Position + (m_samples*2)) >= m_stream.Length)
                eof = true;

            while(!eof)
            {
                int EventID;

                if (m_FileVer == 1 || m_FileVer == 101)
                {
                    EventID = m_br.ReadUInt16();
                    // Subtracting the ID width points the offset back at the start of the record,
                    // where ReadHFData expects to begin.
                    evidx[EventID] = (int)(m_stream.Position - 2);
                }
                else
                {
                    EventID = m_br.ReadInt32();
                    evidx[EventID] = (int)(m_stream.Position - 4);
                }
                
                
                ushort ChanNum = m_br.ReadUInt16();
                if ((m_stream.Position + (m_samples*2)) >= m_stream.Length)
                    eof = true;
                else
                    m_stream.Seek((m_samples*2),SeekOrigin.Current);
            }

            // The file is closed after cataloging, but evidx keeps the offsets for later lookups.
            this.Close();
            
            return(0);
        } // Catalog

        /// <summary>
        /// Writes one sample per line as an integer to EH{EventID}C{ChanNum}.dat in fpath,
        /// replacing any existing file. For example, event 12 on channel 3 gives EH12C3.dat. It
        /// returns -1 when there is no data and -2 on IOException.
        /// </summary>
        public int Export(string fpath, ref HFEHDataType hfdat)
        {

            if (hfdat.HFData == null)
                return(-1);

            string fname = "EH" + hfdat.EventID.ToString() + "C" + hfdat.ChanNum.ToString() + ".dat";
            System.IO.StreamWriter sw = null;
            int retval = 0;

            try
            {
                sw = new System.IO.StreamWriter(Path.Combine(fpath, fname), false);

                for (int idx=0; idx < hfdat.HFData.Length; idx++)
                    sw.WriteLine( hfdat.HFData[idx].ToString("0"));


            }
            catch(System.IO.IOException ex)
            {
                retval = -2;
                System.Console.WriteLine(ex);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
            
            return(retval);
        } // ExportEH

        protected override int GetSamples(ushort val)
        {
            return(500);
        } //GetSamples

    } // class HFEHDataFile
    
    /// <summary>
    /// This class is for reading the high frequency event low DataFiles
    /// <para>Contains stereo mic pressure data sampled at either 1000Hz (pre-2008 sites)</para>
    /// <para>or 600Hz (Mar2008+)</para>
    /// </summary>
    public class HFELDataFile : HFDataFile
    {

        /// <summary>
        /// The sample count stays 0 until ReadHeader sets it from the file version.
        /// </summary>
        public HFELDataFile(string fpath) : base()
        {
            m_fname = "HFEL.dat";
            m_fpath = fpath;

            // Set a default value, Override this when reading it from the file
            m_samples = 0;
        }

        /// <summary>
        /// Reads the ID (2 or 4 bytes by version), the channel, then n*2 floats where n is
        /// m_samples/2. With every count GetSamples returns being even, this is m_samples floats.
        /// For example, version 100 reads 128 floats (512 bytes). Unlike HFEH, a -1 return leaves
        /// hfdat untouched.
        /// </summary>
        public int ReadHFData(ref HFELDataType hfdat)
        {
            if (!m_ValidData)
                return(-1);

            int n = (m_samples / 2);
            if (m_FileVer == 1 || m_FileVer == 101)
                hfdat.EventID = (int)m_br.ReadUInt16();
            else
                hfdat.EventID = m_br.ReadInt32();
            
            hfdat.ChanNum = m_br.ReadUInt16();

            hfdat.HFData = new float[n*2];//store mic pressure data

            for (int idx=0;idx<n*2;idx++)
                hfdat.HFData[idx] = m_br.ReadSingle();

            return(0);
        } // ReadHFData

        /// <summary>
        /// Uses the same ID truncation for versions 1 and 101, then writes each float of HFData as
        /// is.
        /// </summary>
        public int WriteHFData(HFELDataType hfdat)
        {
            if (m_FileVer == 1 || m_FileVer == 101)
            {
                ushort evid = (ushort)hfdat.EventID;
                m_bw.Write(evid);
            }
            else
                m_bw.Write(hfdat.EventID);

            m_bw.Write(hfdat.ChanNum);

            for (int idx=0;idx<hfdat.HFData.Length;idx++)
                m_bw.Write(hfdat.HFData[idx]);

            return(0);
        } // WriteHFData


        /// <summary>
        /// Resets hfdat and returns -1 when there is no catalog or the ID is unknown. Otherwise it
        /// seeks to the recorded offset and reads that record.
        /// </summary>
        public int ReadHFData(int EventID, ref HFELDataType hfdat)
        {
            hfdat = new HFELDataType();
            if (!m_ValidData || evidx == null)
                return(-1);
            if (!evidx.ContainsKey(EventID))
                return(-1);

            m_stream.Seek((long)evidx[EventID],SeekOrigin.Begin);
            ReadHFData(ref hfdat);

            return(0);
        } // ReadHFData

        /// <summary>
        /// Walks the file like the HFEH catalog, but each sample block is n*2*4 bytes. A version
        /// below 100 has 512 samples, so 2048 bytes are skipped after each ID and channel.
        /// </summary>
        public int Catalog()
        {
            
            int retval = Open();
            if (retval < 0)
                return(retval);

            evidx = new Dictionary<int, int>();
            retval = ReadHeader();
            if (retval < 0)
            {
                Close();
                return(retval);
            }

            bool eof = false;
            int n = (m_samples / 2);

            if ((m_stream.Position + (n*2*4)) >= m_stream.Length)
                eof = true;

            while(!eof)
            {
                int EventID;

                if (m_FileVer == 1 || m_FileVer == 101)
                { 
                    EventID = m_br.ReadUInt16();
                    evidx[EventID] = (int)(m_stream.Position - 2);
                }
                else
                {
                    EventID = m_br.ReadInt32();
                    evidx[EventID] = (int)(m_stream.Position - 4);
                }
                
                ushort ChanNum = m_br.ReadUInt16();
                
                if ((m_stream.Position + (n)*2*4) >= m_stream.Length)
                    eof = true;
                else
                    m_stream.Seek((n*2*4),SeekOrigin.Current);
            }

            this.Close();
            
            return(0);
        } // Catalog

        /// <summary>
        /// Versions below 100 give 512 samples and version 100 gives 128. Every version above 100,
        /// including 101, gives 256.
        /// </summary>
        protected override int GetSamples(ushort ver)
        {
            if (ver < 100)
                return(512);
            else if (ver == 100)
                return(128);
            else
                return(256);
        } //GetSamples

        /// <summary>
        /// Writes one line per sample: the value and the matching sinvals entry, both with one
        /// decimal and separated by a tab, to EL{EventID}C{ChanNum}.dat. It returns -1 on
        /// IOException or when sinvals is shorter than HFData.
        /// </summary>
        public int Export(string fpath, ref HFELDataType hfdat, float[] sinvals)
        {

            string fname = "EL" + hfdat.EventID.ToString() + "C" + hfdat.ChanNum.ToString() + ".dat";
            System.IO.StreamWriter sw = null;
            int retval = 0;

            try
            {
                sw = new System.IO.StreamWriter(Path.Combine(fpath, fname), false);
                // This check runs after the StreamWriter has already created or truncated the
                // file, so the early return leaves an empty file. The finally block still closes
                // the writer.
                if (sinvals.Length < hfdat.HFData.Length)
                    return(-1);

                for (int idx=0; idx < hfdat.HFData.Length; idx++)
                    sw.WriteLine(hfdat.HFData[idx].ToString("0.0") + "\t" + sinvals[idx].ToString("0.0"));
            }
            catch(System.IO.IOException ex)
            {
                retval = -1;
                System.Console.WriteLine(ex);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
            
            return(retval);
        } // ExportEL
    } // class HFELDataFile

    /// <summary>
    /// This class is for reading the high frequency event continuous HFDataFiles
    /// <para>Contains stereo mic pressure data sampled at either 1000Hz (pre-2008 sites)</para>
    /// <para>or 600Hz (Mar2008+)</para>
    /// </summary>
    public class HFECDataFile : HFDataFile
    {
        /// <summary>
        /// m_samples is not set here and keeps the int default of 0 until ReadHeader.
        /// </summary>
        public HFECDataFile(string fpath) : base()
        {
            m_fname = "HFEC.dat";
            m_fpath = fpath;
        }

        /// <summary>
        /// Reads the ID by version width, the channel, then n*2 floats where n is m_samples/2. For
        /// example, version 101 reads 256 floats (1024 bytes).
        /// </summary>
        public int ReadHFData(ref HFECDataType hfdat)
        {
            if (!m_ValidData)
                return(-1);
            
            int n = (m_samples / 2);

            if (m_FileVer == 1 || m_FileVer == 101)
                hfdat.EventID = (int)m_br.ReadUInt16();
            else
                hfdat.EventID = m_br.ReadInt32();

            hfdat.ChanNum = m_br.ReadUInt16();
        
            hfdat.HFData = new float[n*2];

            for (int idx=0;idx<n*2;idx++)
                hfdat.HFData[idx] = m_br.ReadSingle();

            return(0);
        } // ReadHFData

        /// <summary>
        /// Writes the same layout ReadHFData expects, cutting the ID to a ushort for versions 1 and
        /// 101.
        /// </summary>
        public int WriteHFData(HFECDataType hfdat)
        {
            if(m_FileVer == 1 || m_FileVer == 101)
            {
                ushort evid = (ushort)hfdat.EventID;
                m_bw.Write(evid);
            }
            else
                m_bw.Write(hfdat.EventID);

            m_bw.Write(hfdat.ChanNum);

            for (int idx=0;idx<hfdat.HFData.Length;idx++)
                m_bw.Write(hfdat.HFData[idx]);

            return(0);
        } // WriteHFData

        /// <summary>
        /// Returns -1, with hfdat at default values, when there is no catalog or no entry for the
        /// ID. Otherwise it seeks and reads one record.
        /// </summary>
        public int ReadHFData(int EventID, ref HFECDataType hfdat)
        {
            hfdat = new HFECDataType();
            if (!m_ValidData || evidx == null)
                return(-1);
            if (!evidx.ContainsKey(EventID))
                return(-1);

            m_stream.Seek((long)evidx[EventID],SeekOrigin.Begin);
            ReadHFData(ref hfdat);

            return(0);
        } // ReadHFData


        /// <summary>
        /// Records each event's offset by reading the ID and channel, then skipping n*2*4 bytes. A
        /// 256-sample version skips 1024 bytes per record.
        /// </summary>
        public int Catalog()
        {
            
            int retval = Open();
            if (retval < 0)
                return(retval);
            
            evidx = new Dictionary<int, int>();
            retval = ReadHeader();
            if (retval < 0)
            {
                Close();
                return(retval);
            }

            bool eof = false;
            int n = (m_samples / 2);

            if ((m_stream.Position + (n*2*4)) >= m_stream.Length)
                eof = true;

            while(!eof)
            {
                int EventID;

                if (m_FileVer == 1 || m_FileVer == 101)
                { 
                    EventID = m_br.ReadUInt16();
                    evidx[EventID] = (int)(m_stream.Position - 2);
                }
                else
                {
                    EventID = m_br.ReadInt32();
                    evidx[EventID] = (int)(m_stream.Position - 4);
                }
                
                ushort ChanNum = m_br.ReadUInt16();
                
                if ((m_stream.Position + (n)*2*4) >= m_stream.Length)
                    eof = true;
                else
                    m_stream.Seek((n*2*4),SeekOrigin.Current);
            }

            this.Close();
            
            return(0);
        } // Catalog

        /// <summary>
        /// Every version gives 256 samples except exactly 100, which gives 128.
        /// </summary>
        protected override int GetSamples(ushort ver)
        {
            if (ver < 100)
                return(256);
            else if (ver == 100)
                return(128);
            else
                return(256);
        } //GetSamples

        /// <summary>
        /// Writes each sample on its own line with one decimal to EC{EventID}C{ChanNum}.dat,
        /// replacing any existing file. It returns -1 when there is no data or on IOException.
        /// </summary>
        public int Export(string fpath, ref HFECDataType hfdat)
        {

            if (hfdat.HFData == null)
                return(-1);

            string fname = "EC" + hfdat.EventID.ToString() + "C" + hfdat.ChanNum.ToString() + ".dat";
            System.IO.StreamWriter sw = null;
            int retval = 0;

            try
            {
                sw = new System.IO.StreamWriter(Path.Combine(fpath, fname), false);

                for (int idx=0; idx < hfdat.HFData.Length; idx++)
                    sw.WriteLine( hfdat.HFData[idx].ToString("0.0"));

            }
            catch(System.IO.IOException ex)
            {
                retval = -1;
                System.Console.WriteLine(ex);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
            
            return(retval);
        } // ExportEC
    } // class HFECDataFile
} // namespace NorvoRo.Solvono
