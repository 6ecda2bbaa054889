using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Data;
using System.Collections.Specialized;
using System.Globalization;

using NorvoRo;
using NorvoRo.Data;

namespace NorvoRo.Data.PQube
{
	public static class PQubeFunctions
	{
		private static void ReportMessage(string msg)
		{
		}

		private static void PopulateColumnMap()
		{
			NameValueCollection colMap = ColumnMap;
			// Clearing first matters: NameValueCollection.Add on an existing key appends a second
			// value instead of replacing it, and Dictionary.Add below throws on a duplicate key.
			colMap.Clear();

			// Because the PQube is logging at 1 sec flat, 
			// We are able to use the 1/2 Cycle RMS columns in THS column map...  
			// If the PQube were to ever Log at a different interval ( like 60Hz or 59.997 ),
			// We would have to make a Log File Version of the Column Map, and select the correct one based on the Version or LogInterval,
			// The different logging intervals will have the same columns, but the S-Field values pointing to them will change...


			// Seems the Version 2 files DO have the 1-cycle columns!
			// NOTE: SO I changed the ColumnMap, so the strings are the 1-cyc versions! ;-)

			colMap.Add("LogDate", "Start Date and Time");
			colMap.Add("LoggingBin", ""); // This is how we determine which is the currently logging bin...

			//	Nutral-Ground
			colMap.Add("NGMin", "N-E RMS 1/2 (1-cyc) Min(V)");
			colMap.Add("NGMax", "N-E RMS 1/2 (1-cyc) Max(V)");
			colMap.Add("NGAvg", "N-E RMS 1/2 (1-cyc) Avg(V)");

			colMap.Add("L1L2Min", "L1-L2 RMS 1/2 (1-cyc) Min(V)");
			colMap.Add("L1L2Max", "L1-L2 RMS 1/2 (1-cyc) Max(V)");
			colMap.Add("L1L2Avg", "L1-L2 RMS 1/2 (1-cyc) Avg(V)");

			colMap.Add("L3L1Min", "L3-L1 RMS 1/2 (1-cyc) Min(V)");
			colMap.Add("L3L1Max", "L3-L1 RMS 1/2 (1-cyc) Max(V)");
			colMap.Add("L3L1Avg", "L3-L1 RMS 1/2 (1-cyc) Avg(V)");

			colMap.Add("L1NMin", "L1-N RMS 1/2 (1-cyc) Min(V)");
			colMap.Add("L1NMax", "L1-N RMS 1/2 (1-cyc) Max(V)");
			colMap.Add("L1NAvg", "L1-N RMS 1/2 (1-cyc) Avg(V)");

			colMap.Add("L2L3Min", "L2-L3 RMS 1/2 (1-cyc) Min(V)");
			colMap.Add("L2L3Max", "L2-L3 RMS 1/2 (1-cyc) Max(V)");
			colMap.Add("L2L3Avg", "L2-L3 RMS 1/2 (1-cyc) Avg(V)");

			colMap.Add("L2NMin", "L2-N RMS 1/2 (1-cyc) Min(V)");
			colMap.Add("L2NMax", "L2-N RMS 1/2 (1-cyc) Max(V)");
			colMap.Add("L2NAvg", "L2-N RMS 1/2 (1-cyc) Avg(V)");

			colMap.Add("L3NMin", "L3-N RMS 1/2 (1-cyc) Min(V)");
			colMap.Add("L3NMax", "L3-N RMS 1/2 (1-cyc) Max(V)");
			colMap.Add("L3NAvg", "L3-N RMS 1/2 (1-cyc) Avg(V)");

			//	Current

			colMap.Add("L1CMin", "L1 Current RMS 1/2 (1-cyc) Min(A)");
			colMap.Add("L1CMax", "L1 Current RMS 1/2 (1-cyc) Max(A)");
			colMap.Add("L1CAvg", "L1 Current RMS 1/2 (1-cyc) Avg(A)");

			colMap.Add("L2CMin", "L2 Current RMS 1/2 (1-cyc) Min(A)");
			colMap.Add("L2CMax", "L2 Current RMS 1/2 (1-cyc) Max(A)");
			colMap.Add("L2CAvg", "L2 Current RMS 1/2 (1-cyc) Avg(A)");

			colMap.Add("L3CMin", "L3 Current RMS 1/2 (1-cyc) Min(A)");
			colMap.Add("L3CMax", "L3 Current RMS 1/2 (1-cyc) Max(A)");
			colMap.Add("L3CAvg", "L3 Current RMS 1/2 (1-cyc) Avg(A)");

			colMap.Add("NCMin", "N Current RMS 1/2 (1-cyc) Min(A)");
			colMap.Add("NCMax", "N Current RMS 1/2 (1-cyc) Max(A)");
			colMap.Add("NCAvg", "N Current RMS 1/2 (1-cyc) Avg(A)");

			colMap.Add("GCMin", "E Current RMS 1/2 (1-cyc) Min(A)");
			colMap.Add("GCMax", "E Current RMS 1/2 (1-cyc) Max(A)");
			colMap.Add("GCAvg", "E Current RMS 1/2 (1-cyc) Avg(A)");

			// This loop fills in the Phase Apparent/Real/Reactive Power values...
			string APColTemplate = "Apparent Power {0} 1/2-Cycle {1}(kVA)";
			string PColTemplate = "Real Power {0} 1/2-Cycle {1}(kW)";
			string QColTemplate = "Reactive Power {0} 1/2-Cycle {1}(kVAR)";
			string pfColTemplate = "tPF {0} 1/2-Cycle {1}";
			string[] colTemplates = new string[] { APColTemplate, PColTemplate, QColTemplate, pfColTemplate };
			string[] varAlias = new string[] { "KVA", "KW", "KVAR", "PF" };
			string[] PhaseColNames = new string[] { "L1", "L2", "L3" };
			foreach (string PhaseName in PhaseColNames)
			{
				for (int idxColTemplate = 0; idxColTemplate < colTemplates.Length; idxColTemplate++)
				{
					string colTemplate = colTemplates[idxColTemplate];
					string varType = varAlias[idxColTemplate];
					// Keys are phase + alias + suffix, e.g. "L1KVAMin" maps to "Apparent Power L1
					// 1/2-Cycle Min(kVA)". 3 phases x 4 templates x 3 suffixes add 36 entries.
					colMap.Add(PhaseName + varType + "Min", String.Format(colTemplate, PhaseName, "Min"));
					colMap.Add(PhaseName + varType + "Max", String.Format(colTemplate, PhaseName, "Max"));
					colMap.Add(PhaseName + varType + "Avg", String.Format(colTemplate, PhaseName, "Avg"));
				}
			}

			// Temp / Humidity...
			// Temp is Monitor 1 and Monitor 2 (needed for simultaneous blackouts)...
			colMap.Add("T1Min", "Probe 1 Temperature Min(deg C)");
			colMap.Add("T1Max", "Probe 1 Temperature Max(deg C)");
			colMap.Add("T1Avg", "Probe 1 Temperature Avg(deg C)");
			colMap.Add("H1Min", "Probe 1 Humidity Min(% RH)");
			colMap.Add("H1Max", "Probe 1 Humidity Max(% RH)");
			colMap.Add("H1Avg", "Probe 1 Humidity Avg(% RH)");

			colMap.Add("T2Min", "Probe 2 Temperature Min(deg C)");
			colMap.Add("T2Max", "Probe 2 Temperature Max(deg C)");
			colMap.Add("T2Avg", "Probe 2 Temperature Avg(deg C)");
			colMap.Add("H2Min", "Probe 2 Humidity Min(% RH)");
			colMap.Add("H2Max", "Probe 2 Humidity Max(% RH)");
			colMap.Add("H2Avg", "Probe 2 Humidity Avg(% RH)");

			colMap.Add("FreqMin", "Frequency (1-cyc) Min(Hz)");
			colMap.Add("FreqMax", "Frequency (1-cyc) Max(Hz)");
			colMap.Add("FreqAvg", "Frequency (1-cyc) Avg(Hz)");


			//	Alternate Probe A/B labels for the same temperature / humidity columns...
			AltColumnMap.Clear();

			AltColumnMap.Add("T1Min", "Probe A Temperature Min(°C)");
			AltColumnMap.Add("T1Max", "Probe A Temperature Max(°C)");
			AltColumnMap.Add("T1Avg", "Probe A Temperature Avg(°C)");
			AltColumnMap.Add("H1Min", "Probe A Humidity Min(%RH)");
			AltColumnMap.Add("H1Max", "Probe A Humidity Max(%RH)");
			AltColumnMap.Add("H1Avg", "Probe A Humidity Avg(%RH)");

			AltColumnMap.Add("T2Min", "Probe B Temperature Min(°C)");
			AltColumnMap.Add("T2Max", "Probe B Temperature Max(°C)");
			AltColumnMap.Add("T2Avg", "Probe B Temperature Avg(°C)");
			AltColumnMap.Add("H2Min", "Probe B Humidity Min(%RH)");
			AltColumnMap.Add("H2Max", "Probe B Humidity Max(%RH)");
			AltColumnMap.Add("H2Avg", "Probe B Humidity Avg(%RH)");
		}

		private static DataRow SetMMARow(DataRow dr, string PreName, string Filename)
		{
			// Same case-insensitive lookup as in CreatePeriphTable: "Filename" resolves to the
			// "FileName" column.
			dr["Filename"] = Filename;
			dr["PreName"] = PreName;

			return dr;
		}


		private static DataRow SetPowerRow(DataRow dr, string PreName, string Filename)
		{
			dr["Filename"] = Filename;
			dr["PreName"] = PreName;

			return dr;
		}

		public const string _tempfilename = "pqtemp.csv";
		public const string PQubeDateFormat = "yyyy/MM/dd HH:mm:ss";
		public const string RxDateFormat = "MMM dd, yy HH:mm:ss";
		public const string SnapshotFilenameFormat = "*Snapshot?Waveform*.csv";

		public static string[] SagTypeEventFileFormats
		{
			get
			{
				List<string> fileTypes = new List<string>();
				// In these patterns '?' stands for exactly one character, so any single separator
				// between the words matches. A new array is built on every get.
				fileTypes.Add(SnapshotFilenameFormat);
				fileTypes.Add("*Voltage?Sag?Waveform*.csv");
				fileTypes.Add("*Voltage?Swell?Waveform*.csv");
				fileTypes.Add("*Phase?Current?Trigger?Waveform*.csv");
				fileTypes.Add("*Waveshape?Change?Waveform*.csv");
				return fileTypes.ToArray();
			}
		}

		private static NameValueCollection ColumnMap = new NameValueCollection();
		private static Dictionary<string, string> AltColumnMap = new Dictionary<string,string>();

		public static DataTable CreateRxTable()
		{
			DataTable dt = new DataTable("RxEntry");
			// The map is filled once, on the first table created, and shared by every later
			// conversion.
			if (ColumnMap.Count == 0) { PopulateColumnMap(); }

			// LogDate is added first and typed DateTime, with DateTime.MinValue standing for a
			// date that did not parse.
			dt.Columns.Add("LogDate", typeof(DateTime)).DefaultValue = DateTime.MinValue;

			// AllKeys keeps insertion order, so the Rx columns appear in the order
			// PopulateColumnMap adds them.
			foreach (string col in ColumnMap.AllKeys)
			{
				if (col != "LogDate")
				{
					// Every mapped column except LogDate becomes a Double defaulting to 0.0.
					// TransferColumn relies on these defaults to pick the conversion, so without
					// them values would not be copied.
					dt.Columns.Add(col, typeof(Double)).DefaultValue = 0.0d;
				}
			}

			return dt;
		}

		public static DataTable CreatePeriphTable(bool AddRows)
		{
			DataTable periphTable = new DataTable("Periph");
			periphTable.Columns.Add("FileName", typeof(string)).DefaultValue = "dummy.log";		// FileName for Col 1
			periphTable.Columns.Add("PreNameT", typeof(string)).DefaultValue = "";				// T  = Temperature for Col 1 and 2
			periphTable.Columns.Add("PreNameH", typeof(string)).DefaultValue = "";				// H  = Humidity for Col 1 and 2
			periphTable.Columns.Add("CountT", typeof(Double)).DefaultValue = 0.0d;				// Count for column...
			periphTable.Columns.Add("SumT", typeof(Double)).DefaultValue = 0.0d;				// Sum for column...
			periphTable.Columns.Add("CountH", typeof(Double)).DefaultValue = 0.0d;				// Count for column...
			periphTable.Columns.Add("SumH", typeof(Double)).DefaultValue = 0.0d;				// Sum for column...
			periphTable.Columns.Add("sw", typeof(StreamWriter)).DefaultValue = null;

			if (AddRows)
			{
				DataRow dr = periphTable.NewRow();
				// "Filename" reaches the "FileName" column because DataTable column lookup falls
				// back to a case-insensitive match when there is no exact one.
				dr["Filename"] = "PerTH1.log";
				dr["PreNameT"] = "T1";
				dr["PreNameH"] = "H1";
				periphTable.Rows.Add(dr);

				dr = periphTable.NewRow();
				dr["Filename"] = "PerTH2.log";
				dr["PreNameT"] = "T2";
				dr["PreNameH"] = "H2";
				periphTable.Rows.Add(dr);
			}

			return periphTable;
		}

		public static DataTable CreateMMATable(bool AddRows)
		{
			DataTable mmaTable = new DataTable("MMA");
			mmaTable.Columns.Add("FileName", typeof(string)).DefaultValue = "dummy.log";
			mmaTable.Columns.Add("PreName", typeof(string)).DefaultValue = "";
			// Min starts at double.MaxValue and Max at double.MinValue so the first value seen
			// replaces both. Sum and Count give the average.
			mmaTable.Columns.Add("Min", typeof(double)).DefaultValue = double.MaxValue;
			mmaTable.Columns.Add("Max", typeof(double)).DefaultValue = double.MinValue;
			mmaTable.Columns.Add("Sum", typeof(double)).DefaultValue = 0.0d;
			mmaTable.Columns.Add("Count", typeof(double)).DefaultValue = 0.0d;
			mmaTable.Columns.Add("sw", typeof(StreamWriter)).DefaultValue = null;

			if (AddRows)
			{
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L1L2", "RMSV1.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L3L1", "RMSV2.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L1N", "RMSV3.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L1N", "RMSV4.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L2L3", "RMSV5.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L2N", "RMSV6.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L2N", "RMSV7.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L3N", "RMSV8.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L3N", "RMSV9.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "NG", "RMSV10.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L1C", "RMSC1.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L2C", "RMSC2.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "L3C", "RMSC3.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "NC", "RMSC4.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "GC", "RMSC5.log"));
				mmaTable.Rows.Add(SetMMARow(mmaTable.NewRow(), "Freq", "FREQ1.log"));
			}

			return mmaTable;
		}

		public static DataTable CreatePowerTable(bool AddRows)
		{
			DataTable mmaTable = new DataTable("MMA");
			mmaTable.Columns.Add("FileName", typeof(string)).DefaultValue = "dummy.log";
			mmaTable.Columns.Add("PreName", typeof(string)).DefaultValue = "";

			// VA	- Volt Amp
			mmaTable.Columns.Add("VA Min", typeof(double)).DefaultValue = double.MaxValue;
			mmaTable.Columns.Add("VA Max", typeof(double)).DefaultValue = double.MinValue;
			mmaTable.Columns.Add("VA Sum", typeof(double)).DefaultValue = 0.0d;

			// W	- Watts
			mmaTable.Columns.Add("W Min", typeof(double)).DefaultValue = double.MaxValue;
			mmaTable.Columns.Add("W Max", typeof(double)).DefaultValue = double.MinValue;
			mmaTable.Columns.Add("W Sum", typeof(double)).DefaultValue = 0.0d;

			// Var	- Volt Ampere Reactive
			mmaTable.Columns.Add("Var Min", typeof(double)).DefaultValue = double.MaxValue;
			mmaTable.Columns.Add("Var Max", typeof(double)).DefaultValue = double.MinValue;
			mmaTable.Columns.Add("Var Sum", typeof(double)).DefaultValue = 0.0d;

			// PF	- Power Factor
			mmaTable.Columns.Add("PF Min", typeof(double)).DefaultValue = double.MaxValue;
			mmaTable.Columns.Add("PF Max", typeof(double)).DefaultValue = double.MinValue;
			mmaTable.Columns.Add("PF Sum", typeof(double)).DefaultValue = 0.0d;

			mmaTable.Columns.Add("Count", typeof(double)).DefaultValue = 0.0d;
			mmaTable.Columns.Add("sw", typeof(StreamWriter)).DefaultValue = null;

			if (AddRows)
			{
				mmaTable.Rows.Add(SetPowerRow(mmaTable.NewRow(), "L1", "PowerC1.log"));
				mmaTable.Rows.Add(SetPowerRow(mmaTable.NewRow(), "L2", "PowerC2.log"));
				mmaTable.Rows.Add(SetPowerRow(mmaTable.NewRow(), "L3", "PowerC3.log"));
				mmaTable.Rows.Add(SetPowerRow(mmaTable.NewRow(), "", "PowerC4.log"));
				mmaTable.Rows.Add(SetPowerRow(mmaTable.NewRow(), "", "PowerC5.log"));
				mmaTable.Rows.Add(SetPowerRow(mmaTable.NewRow(), "", "PowerC6.log"));
				mmaTable.Rows.Add(SetPowerRow(mmaTable.NewRow(), "", "PowerC7.log"));
			}

			return mmaTable;
		}

		/// <summary>
		/// Creates a table for collecting the PQube 205ms paired Voltage/Amp Captures
		/// </summary>
		/// <param name="NumEmptyRows"></param>
		/// <returns></returns>
		public static DataTable CreateRxSnapshotDataTable(int NumEmptyRows)
		{
			DataTable dt = new DataTable("RXSnapshot");

			for (int iCol = 0; iCol < 15; iCol++)
			{
				// The DBNull default marks a cell as unfilled, and WriteESFile writes no value for
				// such cells. Columns are named "0" to "14".
				dt.Columns.Add(iCol.ToString(), typeof(Double)).DefaultValue = System.DBNull.Value;
			}

			// A zero or negative NumEmptyRows adds no rows.
			for (int idxRow = 0; idxRow < NumEmptyRows; idxRow++)
			{
				dt.Rows.Add(dt.NewRow());
			}

			return dt;
		}

		/// <summary>
		/// Iterates through all the PQube Data Rows and converts nd copies values into the RxTable...
		/// </summary>
		/// <param name="PQubeDateTable"></param>
		/// <param name="RxTable"></param>
		public static void InsertPQubeTableIntoRxTable(DataTable PQubeDateTable, DataTable RxTable)
		{
			// 1) Iterate through all PQube Data Rows
			for (int iRow = 0; iRow < PQubeDateTable.Rows.Count; iRow++)
			{
				DataRow rxDataRow = GetRxRowFromPQubeRow(PQubeDateTable.Rows[iRow], RxTable);
				// Rows are appended in source order. Nothing is added when RxTable is null.
				if (rxDataRow != null) RxTable.Rows.Add(rxDataRow);
			}
		}

		/// <summary>
		/// Copies a value from one DataRow into another with a different name, including data checks to convert values...
		/// </summary>
		/// <remarks>
		///	NOTE: The Source and Destination Item should be different...  The source is used to detrimine what the destination data type is...
		/// </remarks>
		/// <param name="drFrom"></param>
		/// <param name="strFromColumn"></param>
		/// <param name="drTo"></param>
		/// <param name="strToColumn"></param>
		/// <returns></returns>
		private static Boolean TransferColumn(DataRow drFrom, string strFromColumn, DataRow drTo, string strToColumn)
		{
			Boolean bSuccess = false;
			if (drFrom != null && drTo != null)
			{
				if (drFrom.Table.Columns.Contains(strFromColumn) && drTo.Table.Columns.Contains(strToColumn))
				{
					// True means both columns exist, not that the value parsed. A failed parse
					// still returns true and writes the fallback value, so the caller does not try
					// the alternate column then.
					bSuccess = true;
					// The destination's current value, normally the column DefaultValue set in
					// CreateRxTable, decides the conversion. It is either a straight copy when
					// both sides hold the same type, a DateTime parse or a Double parse. A
					// destination still holding DBNull matches none of these unless the source is
					// DBNull too.
					if (drTo[strToColumn].GetType() == drFrom[strFromColumn].GetType())
					{
						drTo[strToColumn] = drFrom[strFromColumn];
					}
					// DateTimes
					else if (drTo[strToColumn].GetType() == typeof(DateTime))
					{
						DateTime dtParsed = DateTime.MinValue;
						// On a failed parse TryParseExact leaves dtParsed at DateTime.MinValue,
						// and that is what gets stored.
						DateTime.TryParseExact(drFrom[strFromColumn].ToString(), PQubeDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtParsed);
						drTo[strToColumn] = dtParsed;
					}
					else if (drTo[strToColumn].GetType() == typeof(double))
					{
						double dVal = 0;
						// On a failed parse dVal is 0 and 0 is stored. The temperature conversion
						// runs only on a successful parse.
						if (double.TryParse(drFrom[strFromColumn].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out dVal))
						{
							//	Check if this is a Temperature (needs converting)
							if (strFromColumn.IndexOf("°C", StringComparison.InvariantCultureIgnoreCase) != -1
								|| strFromColumn.IndexOf("deg C", StringComparison.InvariantCultureIgnoreCase) != -1)
							{
								// Celsius to Fahrenheit, keyed on the source column name: 25 °C
								// becomes 1.8 * 25 + 32 = 77. Both the "deg C" and "°C" labels are
								// caught, so values from either map arrive in Fahrenheit. Humidity
								// columns are left as read.
								dVal = 1.8 * dVal + 32;
							}
						}
						drTo[strToColumn] = dVal;
					}
				}
			}

			return bSuccess;
		}

		/// <summary>
		/// Copies values from a PQube file SEntry into an Rx SEntry...
		/// </summary>
		/// <param name="drPQ"></param>
		/// <param name="RxTable"></param>
		/// <returns></returns>
		private static DataRow GetRxRowFromPQubeRow(DataRow drPQ, DataTable RxTable)
		{
			DataRow dr = null;

			if (RxTable != null)
			{
				dr = RxTable.NewRow();
				foreach (DataColumn col in RxTable.Columns)
				{
					string RxColName = col.ColumnName;
					// NameValueCollection returns null for an unknown key. The column then keeps
					// its default unless the alternate map has it.
					string PqColName = ColumnMap[RxColName];

					bool transferred = TransferColumn(drPQ, PqColName, dr, RxColName);

					//	Because the PQube Trends files have different column names than the Original BNG Binner, 
					//		we also support this...
					if (!transferred && AltColumnMap.ContainsKey(RxColName))
					{
						PqColName = AltColumnMap[col.ColumnName];
						bool wasSueccess = TransferColumn(drPQ, PqColName, dr, RxColName);
					}
				}
			}

			// The new row is not added to RxTable here. Null comes back only when RxTable is null.
			return dr;
		}

		/// <summary>
		/// Looks for the PQube Trends Logs in the Subfolders of the folder provided by the calling function...
		/// </summary>
		/// <param name="BaseDirectory"></param>
		/// <returns></returns>
		public static List<FileInfo> GetAllPQubeDayFiles(string BaseDirectory)
		{
			List<FileInfo> fileInfoList = new List<FileInfo>();

			ReportMessage("Searching for files in: " + BaseDirectory);
			string[] files = Directory.GetFiles(BaseDirectory, "*Trends.csv", SearchOption.AllDirectories);
			ReportMessage("Sifting and sorting.");
			foreach (string file in files)
			{
				FileInfo fi = new FileInfo(file);

				DateTime dt = DateTime.MinValue;
				bool bThereIsNoWeekly = (file.IndexOf("weekly", StringComparison.InvariantCultureIgnoreCase) == -1);
				bool bIsADaily = !(file.IndexOf("Day", StringComparison.InvariantCultureIgnoreCase) == -1);
				Boolean bParsedDateOk = DateTime.TryParseExact(fi.Name.Substring(0, 10), "yyyy-MM-dd", null, DateTimeStyles.None, out dt);

				Boolean bOldTest = true;
				// With bOldTest set to true every file found is kept. The weekly, Day and date
				// checks filter only when it is false.
				if ((bThereIsNoWeekly && bIsADaily && bParsedDateOk) || bOldTest)
				{
					fileInfoList.Add(fi);
				}
			}
			fileInfoList.Sort(CompareFileInfo);

			ReportMessage("Found: " + fileInfoList.Count + " files.");
			return fileInfoList;
		}

		public static List<FileInfo> GetAllPQubeEventTxt(string BaseDirectory)
		{
			List<FileInfo> fileInfoList = new List<FileInfo>();

			ReportMessage("Searching for files in: " + BaseDirectory);
			string fnp_Event_txt = "*Event.txt";
			string[] files = Directory.GetFiles(BaseDirectory, fnp_Event_txt, SearchOption.AllDirectories);
			ReportMessage("Sifting and sorting.");
			foreach (string file in files)
			{
				FileInfo fi = new FileInfo(file);
				fileInfoList.Add(fi);
			}
			fileInfoList.Sort(CompareFileInfo);

			ReportMessage("Found: " + fileInfoList.Count + " files.");
			return fileInfoList;
		}

		/// <summary>
		/// Writes the header and the tab separated data rows out to disk...
		/// </summary>
		/// <param name="OutputFile"></param>
		/// <param name="PQSerialNumber"></param>
		/// <param name="SiteID"></param>
		/// <param name="ESData"></param>
		/// <returns></returns>
		public static bool WriteESFile(FileInfo OutputFile, string PQSerialNumber, string SiteID, DataTable ESData)
		{
			Boolean bSucceeded = false;
			// Passing -1 for both leaves out the NewPeakDur and LogInterval header lines.
			string header = CreateHeader(OutputFile.Name, PQSerialNumber, SiteID, -1, -1);
			FileStream fs = null;
			StreamWriter sw = null;
			try
			{
				//	Create a Stream writer out to a file
				fs = File.Open(OutputFile.FullName, FileMode.Create, FileAccess.Write, FileShare.None);
				sw = new System.IO.StreamWriter(fs);
				//	Write the header
				sw.Write(header);
				for (int iRow = 0; iRow < ESData.Rows.Count; iRow++)
				{
					string strRow = "";
					for (int iCol = 0; iCol < ESData.Columns.Count; iCol++)
					{
						if (ESData.Rows[iRow][iCol] != System.DBNull.Value)
						{
							// Add the column and the tabber for every non-null column...
							strRow += ((double)ESData.Rows[iRow][iCol]).ToString("F1", NorvoRo.Logs.LogHelpers.RxCulture) + "\t";
						}

						//	Check if we are at the empty time Cells, and if there is already one or more tabs in the row...
						//	In this case, we need to add a Tab to the empty cell, because this is part of a row with values after it...
						if (ESData.Rows[iRow][iCol] == System.DBNull.Value && !String.IsNullOrEmpty(strRow))
						{
							strRow += "\t";
						}
					}
					
					// Trim the last tabber...
					if (strRow.EndsWith("\t")) { strRow = strRow.Substring(0, strRow.Length - 1); }

					// Only write a line if we wrote at least something in it, because this is the (ADATA) Data area...
					if (!String.IsNullOrEmpty(strRow))
					{
						sw.WriteLine(strRow);
					}
				}
				bSucceeded = true;
			}
			catch (Exception)
			{
				bSucceeded = false;
			}
			
			// The streams are closed after the catch so the file is released even when writing
			// fails partway.
			if (sw != null) { sw.Close(); }
			if (fs != null) { fs.Close(); }
			return bSucceeded;
		}

		/// <summary>
		/// Used to sort the files by date time...
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public static int CompareFileInfo(FileInfo x, FileInfo y)
		{
			// Order is by full path with a culture-sensitive string compare, so files come out by
			// date only where their paths sort that way.
			return x.FullName.CompareTo(y.FullName);
		}

		/// <summary>
		/// Creates a header for the, well, header of the Binned file...
		/// </summary>
		/// <param name="FileName"></param>
		/// <param name="SerialNumber"></param>
		/// <param name="SiteID"></param>
		/// <param name="LogIntervalSecs"></param>
		/// <param name="NewPeakDurration"></param>
		/// <returns></returns>
		public static string CreateHeader(string FileName, string SerialNumber, string SiteID, int LogIntervalSecs, int NewPeakDurration)
		{
			string header = "";
			header += ",," + "Filename: " + FileName + "\r\n";
			header += ",," + "EPA ID: " + SerialNumber + "\r\n";
			header += ",," + "SITE ID: " + SiteID + "\r\n";
			header += ",," + "Version: 1.0 11-19-10\r\n";
			header += ",," + "Model: PQube\r\n";

			// -1 means leave the line out.
			if (NewPeakDurration != -1) { header += ",," + "NewPeakDur: " + NewPeakDurration + "\r\n"; }
			if (LogIntervalSecs != -1) { header += ",," + "LogInterval: " + LogIntervalSecs + "\r\n"; }
			return header;
		}

		//	File Parsing...
		// 1. Get the File Name, Version and any other relevant "Header Info" (as Headers Dataset)
		// 2. Save the File Name in the Dataset name of the Dataset (so we can build Framework Filenames with it)
		// 3. Parse the Header Info in the PQube File
		// 4. Parse Data into Data Dataset

		public static DataSet ParsePQubeFile(string PQubeCSVFilename, string StartOfFirstKeepLine)
		{
			DataSet pqDataset = new DataSet();
			// The DataSet name carries the file name without its extension.
			pqDataset.DataSetName = Path.GetFileNameWithoutExtension(PQubeCSVFilename);
			DataTable dtHeaders = pqDataset.Tables.Add("Headers");
			dtHeaders.Columns.Add("Name", typeof(string));
			dtHeaders.Columns.Add("Value", typeof(string));
			DataTable dtData = pqDataset.Tables.Add("Data");
			//	dtData headers will be generated later, one the column change row is detected...

			FileStream fs = File.Open(PQubeCSVFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

			using (StreamReader sr = new StreamReader(fs))
			{
				Boolean bDoneHeaders = false;
				string Line = "";
				while (!sr.EndOfStream)
				{
					//	Read in Headers
					Line = sr.ReadLine();
					// The matching line stays in Line and becomes the column header row of Data.
					// It is not stored as a header. If no line matches, Data ends with no columns
					// and no rows.
					if (Line.StartsWith(StartOfFirstKeepLine)) { bDoneHeaders = true; break; }

					if (!string.IsNullOrEmpty(Line))
					{
						//	All the name and values are Colon Separated
						string[] NameValues = Line.Split(":".ToCharArray(), 2);

						//	Create the row
						DataRow dr = dtHeaders.NewRow();
						dr["Name"] = NameValues[0];
						dr["Value"] = NameValues.Length == 2 ? NameValues[1].Trim() : "";
						dtHeaders.Rows.Add(dr);
					}
				}

				if (bDoneHeaders)
				{
					//	Read in DATA - from headers down till the end of the file...
					if (!sr.EndOfStream)
					{
						//	Create a CVSParser for data in the DATA dataset...
						CSVParse parser = new CSVParse();
						//	Process the previous header line into a list of Headers 
						int ColHeaders = parser.AddColumnsFromCSVHeaderLine(dtData, Line);
						//	File the Data Table from the Data Section...
						parser.ParseFromStreamReader(dtData, sr, false);
					}
				}
			}

			return pqDataset;
		}

		public static Boolean ___PrepPQubeFileForCSV(string PQubeFilename, string outputCSVName, string StartOfFirstKeepLine)
		{
			Boolean bSuccess = false;
			FileStream fsInput = null;
			FileStream fsOutput = null;
			try
			{
				fsInput = File.Open(PQubeFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				fsOutput = File.Open(outputCSVName, FileMode.Create, FileAccess.Write, FileShare.Read);

				StreamReader sr = new StreamReader(fsInput);
				StreamWriter sw = new StreamWriter(fsOutput);

				Boolean bAppendLines = false;
				while (!sr.EndOfStream)
				{
					string Line = sr.ReadLine();
					// Once a line matches, it and every line after it are copied, whatever they
					// start with.
					if (Line.StartsWith(StartOfFirstKeepLine)) bAppendLines = true;
					if (bAppendLines) { sw.WriteLine(Line); }
				}

				sw.Close();
				sr.Close();
				fsInput.Close();
				fsOutput.Close();

				// A file with no matching line still leaves an empty output file behind, yet
				// returns false. An exception also gives false.
				bSuccess = bAppendLines;  // Success if there was a match found and we appended lines...
			}
			catch (Exception)
			{
			}
			// Closing again is harmless after the normal path and releases the files after an
			// exception.
			if (fsOutput != null) { fsOutput.Close(); }
			if (fsInput != null) { fsInput.Close(); }


			return bSuccess;
		}
	}
}
