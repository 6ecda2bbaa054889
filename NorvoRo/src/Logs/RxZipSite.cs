/*
 * Loads a zipped site directory into typed in-memory log files. ParseZipFile checks that the file
 * exists and is a zip, resets all state through ClearSite, then walks the entries and routes each
 * one by name and filter flag to ParseEventLogFromZip or CreateFileFromZip. Both read the
 * decompressed bytes through ReadEntryBytes and parse them as ASCII text for ".log" names or as
 * binary after a header otherwise. Kinds held in lists collect every matching entry, while
 * single-file kinds keep only the last match. Every entry name goes into SiteFilenames, which
 * CalibrationCertificateAvailable searches.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NorvoRo.Logs.Entries;
using System.IO;
namespace NorvoRo.Logs
{
	public class RxZipSite
	{
		public bool CalibrationCertificateAvailable
		{
			get
			{
				// This is an exact, case-sensitive match on the whole entry name, so a certificate
				// stored under a folder path inside the zip does not count; it is false until
				// ParseZipFile has filled SiteFilenames.
				return SiteFilenames.Contains("RxCalCert.pdf");
			}
		}

		/// <summary>
		/// An empty name makes ParseZipFile return at once, because File.Exists is false for an
		/// empty path.
		/// </summary>
		public string ZipFilename = "";

		public EventLogFile EventLog = null;
		public List<RxFile<RMSVEntry>> RMSV = new List<RxFile<RMSVEntry>>();
		public List<RxFile<RMSCEntry>> RMSC = new List<RxFile<RMSCEntry>>();
		public List<RxFile<ACFreqEntry>> Frequency = new List<RxFile<ACFreqEntry>>();
		public List<RxFile<HarmonicsEntry>> Harmonics = new List<RxFile<HarmonicsEntry>>();
		public List<RxFile<PhaseAngleEntry>> PhaseAngle = new List<RxFile<PhaseAngleEntry>>();
		public List<RxFile<THDEntry>> THD = new List<RxFile<THDEntry>>();
		public List<RxFile<PowerEntry>> Power = new List<RxFile<PowerEntry>>();

		public RxFile<SnapshotIDEntry> Snapshots = null;
		public RxFile<SnapshotIDEntry> SwellSnapshots = null;
		public RxFile<SymmetricalComponentEntry> SymmetricalComponent = null;
		public RxFile<FundamentalVectorEntry> FundamentalVector = null;
		public RxFile<FieldNoteEntry> FieldNotes = null;
		public RxFile<AlarmEntry> Alarm = null;

		public RxFile<HFECEntry> HFEC = null;
		public RxFile<HFEHEntry> HFEH = null;
		public RxFile<HFELEntry> HFEL = null;

		public List<RxFile<PerTHEntry>> PerTH = new List<RxFile<PerTHEntry>>();
		public List<RxFile<PerDCEntry>> PerDC = new List<RxFile<PerDCEntry>>();
		public List<RxFile<PerHTEntry>> PerHT = new List<RxFile<PerHTEntry>>();
		private List<RxFile<PerAPEntry>> PerAP = new List<RxFile<PerAPEntry>>();
		private List<RxFile<PerDUEntry>> PerDU = new List<RxFile<PerDUEntry>>();
		private List<RxFile<PerDAEntry>> PerDA = new List<RxFile<PerDAEntry>>();
		private List<RxFile<PerDXEntry>> PerDX = new List<RxFile<PerDXEntry>>();


		public RxFile<MonSysLogEntry> MonSysLog = null;
		public RxFile<SysFaultLogEntry> DSPLog = null;
		public RxFile<SysFaultLogEntry> FaultLog = null;
		public RxFile<EventLogEntry> SetupLog = null;


		/// <summary>
		/// Holds the name of every entry seen by ParseZipFile, including entries that were skipped
		/// or filtered out, in zip order.
		/// </summary>
		public List<string> SiteFilenames = new List<string>();
		/// <summary>
		/// Sum of uncompressed sizes of the routed entries only; for example, routed entries of
		/// 1,000 and 2,500 bytes plus one skipped entry give 3,500.
		/// </summary>
		public ulong DirectorySize = 0UL;
		public int UsefullFileCount = 0;
		

		public RxZipSite()
		{
		}
		public RxZipSite(string ZipFilename)
		{
			this.ZipFilename = ZipFilename;
		}

		/// <summary>
		/// Empties each file's Entries in place before dropping the list, so any other holder of
		/// the same RxFile object also sees it emptied; null elements are skipped.
		/// </summary>
		private void ClearRxFileList<T>(List<RxFile<T>> TheList) where T : RxEntryType
		{
			if (TheList != null)
			{
				for (int i = 0; i < TheList.Count; i++)
				{
					if (TheList[i] != null)
						TheList[i].Entries.Clear();
				}
				TheList.Clear();
			}
		}

		/// <summary>
		/// Each single-file field is emptied in place and then set to null, so after this call
		/// every field reads null or an empty list, matching a new object.
		/// </summary>
		public void ClearSite()
		{
			DirectorySize = 0UL;
			UsefullFileCount = 0;

			if (EventLog != null)
			{
				EventLog.Entries.Clear();
				EventLog = null;
			}

			ClearRxFileList<RMSVEntry>(RMSV);
			ClearRxFileList<RMSCEntry>(RMSC);
			ClearRxFileList<ACFreqEntry>(Frequency);
			ClearRxFileList<HarmonicsEntry>(Harmonics);
			ClearRxFileList<PhaseAngleEntry>(PhaseAngle);
			ClearRxFileList<THDEntry>(THD);
			ClearRxFileList<PowerEntry>(Power);

			if (Snapshots != null) {
				Snapshots.Entries.Clear();
				Snapshots = null;
			}

			if (SwellSnapshots != null) {
				SwellSnapshots.Entries.Clear();
				SwellSnapshots = null;
			}

			if (SymmetricalComponent != null) {
				SymmetricalComponent.Entries.Clear();
				SymmetricalComponent = null;
			}

			if (FundamentalVector != null) {
				FundamentalVector.Entries.Clear();
				FundamentalVector = null;
			}

			if (FieldNotes != null) {
				FieldNotes.Entries.Clear();
				FieldNotes = null;
			}

			if (Alarm != null) {
				Alarm.Entries.Clear();
				Alarm = null;
			}

			if (HFEC != null) {
				HFEC.Entries.Clear();
				HFEC = null;
			}

			if (HFEH != null) {
				HFEH.Entries.Clear();
				HFEH = null;
			}

			if (HFEL != null) {
				HFEL.Entries.Clear();
				HFEL = null;
			}

			ClearRxFileList<PerTHEntry>(PerTH);
			ClearRxFileList<PerDCEntry>(PerDC);
			ClearRxFileList<PerHTEntry>(PerHT);
			ClearRxFileList<PerAPEntry>(PerAP);
			ClearRxFileList<PerDUEntry>(PerDU);
			ClearRxFileList<PerDAEntry>(PerDA);
			ClearRxFileList<PerDXEntry>(PerDX);

			if (MonSysLog != null) {
				MonSysLog.Entries.Clear();
				MonSysLog = null;
			}

			if (DSPLog != null) {
				DSPLog.Entries.Clear();
				DSPLog = null;
			}

			if (FaultLog != null) {
				FaultLog.Entries.Clear();
				FaultLog = null;
			}

			if (SetupLog != null) {
				SetupLog.Entries.Clear();
				SetupLog = null;
			}

			SiteFilenames.Clear();
		}


		public int ParseZipFile()
		{
			return ParseZipFile(RxSite.AllParseTypes);
		}
		
		/// <summary>
		/// If the file is missing or is not a zip, this returns before ClearSite runs, so data from
		/// an earlier parse stays in place.
		/// </summary>
		public int ParseZipFile(ParsedRxSiteTypes prst)
		{
			int ret = 0;

			if (!System.IO.File.Exists(ZipFilename))
				return ret;

			if (!C1.C1Zip.C1ZipFile.IsZipFile(ZipFilename))
				return ret;

			//Re-Initialize this object
			ClearSite();

			// The zip is closed in the finally block even if parsing throws; in that case the
			// exception propagates and the fields keep whatever was filled before the failing
			// entry.
			C1.C1Zip.C1ZipFile zipFile = new C1.C1Zip.C1ZipFile(ZipFilename);
			try
			{
				for (int i = 0; i < zipFile.Entries.Count; i++)
				{
					C1.C1Zip.C1ZipEntry ze = zipFile.Entries[i];

					bool CheckCRC = ze.CheckCRC32();
					bool Useful = true;


	                // The first matching branch wins, so the Event test takes priority over the
	                // prefix tests below. A name that matches but whose flag is not set in prst
	                // falls through and ends as not useful.
	                if ((ze.FileName.EndsWith("Event.lgd") || ze.FileName.EndsWith("Event.log")) && BitTest(prst, ParsedRxSiteTypes.EventLog))
	                {
	                    EventLog = ParseEventLogFromZip(ze);

	                }
					else if (ze.FileName.StartsWith("RMSV") && BitTest(prst, ParsedRxSiteTypes.RMSVolts))
					{
						RMSV.Add(CreateFileFromZip<RMSVEntry>(ze));
					}
					else if (ze.FileName.StartsWith("RMSC") && BitTest(prst, ParsedRxSiteTypes.RMSCurrent))
					{
						RMSC.Add(CreateFileFromZip<RMSCEntry>(ze));
					}
					else if (ze.FileName.StartsWith("FREQ") && BitTest(prst, ParsedRxSiteTypes.Frequency))
					{
						Frequency.Add(CreateFileFromZip<ACFreqEntry>(ze));
					}
					else if (ze.FileName.StartsWith("Harmonics") && BitTest(prst, ParsedRxSiteTypes.Harmonics))
					{
						Harmonics.Add(CreateFileFromZip<HarmonicsEntry>(ze));
					}
					else if (ze.FileName.StartsWith("PA") && BitTest(prst, ParsedRxSiteTypes.PhaseAngle))
					{
						PhaseAngle.Add(CreateFileFromZip<PhaseAngleEntry>(ze));
					}
					else if (ze.FileName.StartsWith("THD") && BitTest(prst, ParsedRxSiteTypes.THD))
					{
						THD.Add(CreateFileFromZip<THDEntry>(ze));
					}
					else if (ze.FileName.StartsWith("Power") && BitTest(prst, ParsedRxSiteTypes.Power))
					{
						Power.Add(CreateFileFromZip<PowerEntry>(ze));
					}
					else if (ze.FileName.EndsWith("SnapShots.lgd", StringComparison.OrdinalIgnoreCase) && !ze.FileName.EndsWith("SwellSnapShots.lgd", StringComparison.OrdinalIgnoreCase) && BitTest(prst, ParsedRxSiteTypes.SnapShots))
					{
						Snapshots = CreateFileFromZip<SnapshotIDEntry>(ze);
					}
					else if (ze.FileName.EndsWith("SwellSnapShots.lgd", StringComparison.OrdinalIgnoreCase) && BitTest(prst, ParsedRxSiteTypes.SnapShots))
					{
						SwellSnapshots = CreateFileFromZip<SnapshotIDEntry>(ze);
					}
					else if (ze.FileName.EndsWith("SymmComp.lgd") && BitTest(prst, ParsedRxSiteTypes.SymmetricalComponent))
					{
						SymmetricalComponent = CreateFileFromZip<SymmetricalComponentEntry>(ze);
					}
					else if (ze.FileName.EndsWith("FundVect.lgd") && BitTest(prst, ParsedRxSiteTypes.FundamentalVector))
					{
						FundamentalVector = CreateFileFromZip<FundamentalVectorEntry>(ze);
					}
					else if (ze.FileName.EndsWith("FieldNotes.lgd") && BitTest(prst, ParsedRxSiteTypes.FieldNotes))
					{
						FieldNotes = CreateFileFromZip<FieldNoteEntry>(ze);
					}
					else if (ze.FileName.EndsWith("HFEC.dat") && BitTest(prst, ParsedRxSiteTypes.HighFrequency))
					{
						HFEC = CreateFileFromZip<HFECEntry>(ze);
					}
					else if (ze.FileName.EndsWith("HFEH.dat") && BitTest(prst, ParsedRxSiteTypes.HighFrequency))
					{
						HFEH = CreateFileFromZip<HFEHEntry>(ze);
					}
					else if (ze.FileName.EndsWith("HFEL.dat") && BitTest(prst, ParsedRxSiteTypes.HighFrequency))
					{
						HFEL = CreateFileFromZip<HFELEntry>(ze);
					}
					else if (ze.FileName.EndsWith("Alarms.log") && BitTest(prst, ParsedRxSiteTypes.Alarms))
					{
						Alarm = CreateFileFromZip<AlarmEntry>(ze);
					}
					else if (ze.FileName.StartsWith("PerTH") && BitTest(prst, ParsedRxSiteTypes.PerTH))
					{
						PerTH.Add(CreateFileFromZip<PerTHEntry>(ze));
					}
					else if (ze.FileName.StartsWith("PerDC") && BitTest(prst, ParsedRxSiteTypes.PerDC))
					{
						PerDC.Add(CreateFileFromZip<PerDCEntry>(ze));
					}
					else if (ze.FileName.StartsWith("PerHT") && BitTest(prst, ParsedRxSiteTypes.PerHT))
					{
						PerHT.Add(CreateFileFromZip<PerHTEntry>(ze));
					}
					else if (ze.FileName.StartsWith("PerAP") && BitTest(prst, ParsedRxSiteTypes.PerAP))
					{
						PerAP.Add(CreateFileFromZip<PerAPEntry>(ze));
					}
					else if (ze.FileName.StartsWith("PerDU") && BitTest(prst, ParsedRxSiteTypes.PerDU))
					{
						PerDU.Add(CreateFileFromZip<PerDUEntry>(ze));
					}
					else if (ze.FileName.StartsWith("PerDA") && BitTest(prst, ParsedRxSiteTypes.PerDA))
					{
						PerDA.Add(CreateFileFromZip<PerDAEntry>(ze));
					}
					else if (ze.FileName.StartsWith("PerDX") && BitTest(prst, ParsedRxSiteTypes.PerDX))
					{
						PerDX.Add(CreateFileFromZip<PerDXEntry>(ze));
					}
					else if (ze.FileName.EndsWith("MonSys.log") && BitTest(prst, ParsedRxSiteTypes.SysLogs))
					{
						MonSysLog = CreateFileFromZip<MonSysLogEntry>(ze);
					}
					else if (ze.FileName.EndsWith("DSPSys.log") && BitTest(prst, ParsedRxSiteTypes.SysLogs))
					{
						DSPLog = CreateFileFromZip<SysFaultLogEntry>(ze);
					}
					else
					{
						// Entries with no match, or with their flag cleared, are still listed in
						// SiteFilenames but add nothing to the count or size.
						Useful = false;
					
					}

					SiteFilenames.Add(ze.FileName);

					//Save some data we could actually care about
					if (Useful) {
						UsefullFileCount += 1;
						DirectorySize += (ulong)ze.SizeUncompressed;
					}
				}
			}
			finally
			{
				zipFile.Close();
			}

			return ret;
		}

		private static string ZipEntryToString(C1.C1Zip.C1ZipEntry ze)
		{
			// For 1,000 uncompressed and 250 compressed bytes, SpaceSaved is 750 and Percentage is
			// 0.75, shown as "75.00"; an empty entry gives 0/0, which is NaN in double arithmetic.
			double SpaceSaved = (double)ze.SizeUncompressed - (double)ze.SizeCompressed;
			double Percentage = SpaceSaved / ze.SizeUncompressed;

			return string.Format("{0} \t ({1}) \t {2} \t {3}[{4}%]", new object[5] {
	ze.FileName,
	ze.Date,
	ze.SizeCompressed.ToString("N"),
	ze.SizeUncompressed.ToString("N"),
	(Percentage * 100).ToString("N2")
});
		}

		/// <summary>
		/// Returns an empty EventLogFile with no OriginalFilename when the entry is null or fails
		/// its CRC check, so callers get an object even for a bad entry.
		/// </summary>
		private static EventLogFile ParseEventLogFromZip(C1.C1Zip.C1ZipEntry ze)
		{
			EventLogFile elf = new EventLogFile();
			if (ze != null && ze.CheckCRC32()) {
				elf.OriginalFilename = ze.FileName;
				//Read the Contents into a Byte-String
				byte[] TheBytes = new byte[0];

				TheBytes = ReadEntryBytes(ze);

				// Text logs are decoded as ASCII and parsed against a header built from the entry
				// type; binary logs skip a fixed header whose size LogHelpers derives from
				// EventLogEntry.
				if (ze.FileName.EndsWith(".log")) {
					LogHeaderEntry TempHeader = new LogHeaderEntry(typeof(EventLogEntry));
					elf.ParseASCIIData(System.Text.Encoding.ASCII.GetString(TheBytes), TempHeader, 0);
				} else {
					int HeaderSize = LogHelpers.GetHeaderSize<EventLogEntry>();
					elf.ParseByteData(TheBytes, HeaderSize, 0);

				}

				// The array's generation is taken before its reference is dropped, so the forced
				// collection below reaches the generation where the buffer lives.
				int FinalGeneration = GC.GetGeneration(TheBytes);
				bool LargeObjectHeap = (TheBytes.Length >= LogHelpers.MIN_SIZE_FOR_COLLECTION);
				TheBytes = null;

				//Cleanup the Large Object Heap
				if (LargeObjectHeap) {
					GC.WaitForPendingFinalizers();
					GC.Collect(FinalGeneration);
				}
			}

			return elf;
		}

		/// <summary>
		/// Generic counterpart of ParseEventLogFromZip, and it returns an empty RxFile in the same
		/// bad-entry cases.
		/// </summary>
		private static RxFile<T> CreateFileFromZip<T>(C1.C1Zip.C1ZipEntry ze) where T : RxEntryType
		{
			RxFile<T> rxFile = new RxFile<T>();

			if (ze != null && ze.CheckCRC32()) {
				rxFile.OriginalFilename = ze.FileName;
				//Read the Contents into a Byte-String
				byte[] TheBytes = new byte[0];

				TheBytes = ReadEntryBytes(ze);

				if (ze.FileName.EndsWith(".log")) {
					LogHeaderEntry TempHeader = new LogHeaderEntry(typeof(T));
					rxFile.ParseASCIIData(System.Text.Encoding.ASCII.GetString(TheBytes), TempHeader, 0);

				} else {
					int HeaderSize = LogHelpers.GetHeaderSize<T>();

					System.Type HeaderType = typeof(T);

					LogHeaderEntry header = new LogHeaderEntry(typeof(T));
					// The header is parsed from offset 0 of the same buffer only to read its model
					// before the entries are located.
					header.ParseByteData(TheBytes, 0);

					// For a Flex model, PerTH and frequency files carry 4 extra header bytes, so a
					// computed header size of 64 would start the entries at 68. Other types and
					// models use the computed size unchanged.
					if (header.m_Model == "Flex") {
						if (HeaderType == typeof(PerTHEntry) || HeaderType == typeof(ACFreqEntry)) {
							HeaderSize += 4;
						}
					}

					rxFile.ParseByteData(TheBytes, HeaderSize, 0);

				}

				int FinalGeneration = GC.GetGeneration(TheBytes);
				bool LargeObjectHeap = (TheBytes.Length >= LogHelpers.MIN_SIZE_FOR_COLLECTION);
				TheBytes = null;

				//Cleanup the Large Object Heap
				if (LargeObjectHeap) {
					GC.WaitForPendingFinalizers();
					GC.Collect(FinalGeneration);
				}
			}

			return rxFile;
		}

		private static byte[] ReadEntryBytes(C1.C1Zip.C1ZipEntry ze)
		{
			// The whole decompressed entry is held in memory, and ToArray returns an array of
			// exactly the copied length; both streams are disposed on return.
			using (Stream cs = ze.OpenReader())
			using (MemoryStream ms = new MemoryStream())
			{
				cs.CopyTo(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// True only when every bit of Desired is set in prst; for example, with prst set to
		/// RMSVolts and Frequency, Desired RMSVolts passes and Desired Harmonics fails.
		/// </summary>
		private bool BitTest(ParsedRxSiteTypes prst, ParsedRxSiteTypes Desired)
		{
			return ((prst & Desired) == Desired);
		}
	}
}
