/*
 * Parses a tab-separated trend export into three timestamp-keyed maps of min, max and average
 * values, then rebuilds them as RMSC and RMSV log files, either written to a directory or added to
 * an RxSite. ParseTrend resets all state and lets TealHeader read the header from the same reader.
 * It then scans the preamble for the sample period and current date until the column-title row,
 * and treats every later line as a data row. WriteToRMSLogs and ToRxSite both rely on AddRMSFiles,
 * which builds five RMSC logs holding only an interval entry and ten RMSV logs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace NorvoRo.Data.CyneRia
{
	public class Trending
	{
		/// <summary>
		/// Data-row timestamps use two-digit month, day and year with 24-hour time and are parsed
		/// with the invariant culture.
		/// </summary>
		public const String DateTimeFormat = @"MM/dd/yy HH:mm:ss";

		public TealHeader Header = new TealHeader();

		/// <summary>
		/// Sample period in minutes, defaulting to 1 when the preamble lacks it; a failed TryParse
		/// leaves it at 0.
		/// </summary>
		public double LogSample = 1;
		/// <summary>
		/// A failed parse of the current date leaves DateTime.MinValue here.
		/// </summary>
		public DateTime CurrentDate = DateTime.MinValue;

		/// <summary>
		/// Per-channel values keyed by row timestamp; a repeated timestamp overwrites the earlier
		/// row.
		/// </summary>
		public Dictionary<DateTime, MMA> A = new Dictionary<DateTime, MMA>();
		public Dictionary<DateTime, MMA> B = new Dictionary<DateTime, MMA>();
		public Dictionary<DateTime, MMA> C = new Dictionary<DateTime, MMA>();

		/// <summary>
		/// Range starts inverted so the first parsed timestamp sets both ends; it stays inverted
		/// when no row parses.
		/// </summary>
		public DateTime MinDate = DateTime.MaxValue;
		public DateTime MaxDate = DateTime.MinValue;

		/// <summary>
		/// Restores every field to its initial value so a second ParseTrend does not mix old rows
		/// or header data into the new ones.
		/// </summary>
		private void ResetTrend()
		{
			Header = new TealHeader();
			LogSample = 1;
			CurrentDate = DateTime.MinValue;
			A.Clear();
			B.Clear();
			C.Clear();
			MinDate = DateTime.MaxValue;
			MaxDate = DateTime.MinValue;
		}

		//Current code is only equipped to create a first set, 5 trending, 10 vector logs.
		[Obsolete("This function should be exchanged for a conversion to RxSite parts. "+ 
							"(It already is, did i mean type(RxSite) ?? 06/04/2012)")]
		public bool WriteToRMSLogs(String OutDirectory)
		{
			List<NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSVEntry>> rmsvFiles = new List<NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSVEntry>>();
			List<NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSCEntry>> rmscFiles = new List<NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSCEntry>>();

			bool retval = false;
			if (!Directory.Exists(OutDirectory)) Directory.CreateDirectory(OutDirectory);

			// Returns false without writing anything if the directory still does not exist after
			// the create attempt.
			if (Directory.Exists(OutDirectory))
			{
				AddRMSFiles(rmscFiles, rmsvFiles);

                foreach (var R in rmscFiles)
				{
					String FullFile = Path.Combine(OutDirectory, R.OriginalFilename);
					// StreamWriter replaces any existing file of the same name in the directory.
					using (StreamWriter sw = new StreamWriter(FullFile))
					{
						sw.Write(R.ToASCIIWithHeader());
						sw.Flush();
					}
				}

                foreach (var R in rmsvFiles)
				{
					String FullFile = Path.Combine(OutDirectory, R.OriginalFilename);
					using (StreamWriter sw = new StreamWriter(FullFile))
					{
						sw.Write(R.ToASCIIWithHeader());
						sw.Flush();
					}
				}
				retval = true;
			}

			return retval;
		}

		/// <summary>
		/// Creates the RMSC1-5 and RMSV1-10 logs of the trend into the lists (files or an RxSite)
		/// </summary>
		private void AddRMSFiles(List<NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSCEntry>> rmscFiles, List<NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSVEntry>> rmsvFiles)
		{
			NorvoRo.Logs.Entries.EventLogHeaderEntry S = new NorvoRo.Logs.Entries.EventLogHeaderEntry();

			//Create Trending Logs RMSC1-5
			for (int i = 1; i < 6; i++)
			{
				String FileN = "RMSC" + i + ".log";

				NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSCEntry> R = new NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSCEntry>();
				R.OriginalFilename = FileN;
				
				S = Teal2NorvoRo.CreateRxHeader(FileN, Header.SerialNumber, Header.LocationID, Header.DeviceName, "CyneRia");
				R.Header = S.ToBytes();

				// Converts minutes to seconds; 1.5 gives 90, and the uint cast drops fractions, so
				// 0.51 gives 30.6 and then 30.
				float adjSampPer = (float)(LogSample * 60);
				R.Entries.Add(NorvoRo.Logs.LogHelpers.CreateLogInterval<NorvoRo.Logs.Entries.RMSCEntry>((uint)adjSampPer));

				rmscFiles.Add(R);
			}

			S = new NorvoRo.Logs.Entries.EventLogHeaderEntry();

			//Create 3-axis Logs RMSV1-10
			for (int i = 1; i < 11; i++)
			{
				String FileN = "RMSV" + i + ".log";


				NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSVEntry> R = new NorvoRo.Logs.RxFile<NorvoRo.Logs.Entries.RMSVEntry>();
				R.OriginalFilename = FileN;

				S = Teal2NorvoRo.CreateRxHeader(FileN, Header.SerialNumber, Header.LocationID, Header.DeviceName, "CyneRia");
				R.Header = S.ToBytes();

				float adjSampPer = (float)(LogSample * 60);
				R.Entries.Add(NorvoRo.Logs.LogHelpers.CreateLogInterval<NorvoRo.Logs.Entries.RMSVEntry>((uint)adjSampPer));



				// Every RMSV log follows A's timestamps, so a timestamp present only in B or C is
				// never written; the ContainsKey checks stop B and C lookups from throwing.
				foreach (DateTime d in A.Keys)
				{
					try
					{
						MMA channelValues = new MMA(0, 0, 0);

						// Only logs 3, 6 and 8 carry the A, B and C channels; every other RMSV log
						// gets zero entries at the same timestamps.
						if (i == 3 && A.ContainsKey(d)) channelValues = A[d];
						if (i == 6 && B.ContainsKey(d)) channelValues = B[d];
						if (i == 8 && C.ContainsKey(d)) channelValues = C[d];

						// RMSVEntry takes min, max and average in that order.
						R.Entries.Add(new NorvoRo.Logs.Entries.RMSVEntry(d, (float)channelValues.Min, (float)channelValues.Max, (float)channelValues.Avg));
					}
					catch (Exception)
					{
					}
				}

				rmsvFiles.Add(R);
			}
		}

		public void ParseTrend(StreamReader sr)
		{
			ResetTrend();
			// State 1 reads the preamble; state 2 reads data rows until the end of the stream.
			int CurrentReadState = 1;

			Header.ParseFrom(sr);


			while (!sr.EndOfStream)
			{
				String Data = sr.ReadLine();

				if (CurrentReadState == 1)
				{
					if (Data == "") continue;
					else if (Data.StartsWith("Trend Log Sample Period (Minutes):\t"))
					{
						// Splitting into at most two parts keeps any further tabs inside the
						// value.
						String[] X = Data.Split(new char[] { '\t' }, 2);
						Double.TryParse(X[1], NumberStyles.Any, CultureInfo.InvariantCulture, out LogSample);
					}
					else if (Data.StartsWith("Current Date:\t"))
					{
						String[] X = Data.Split(new char[] { '\t' }, 2);
						DateTime.TryParse(X[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out CurrentDate);
					}
					else if (Data.StartsWith("Time Stamp\t"))
					{
						// This is the column-title row; from here on every line is treated as a
						// data row.
						CurrentReadState++;
					}
				}
				else if (CurrentReadState == 2)
				{
					String[] row = Data.Split('\t');
					DateTime timestamp = DateTime.MinValue;

					// Rows whose first field does not match the format, blank lines included, are
					// skipped.
					if (DateTime.TryParseExact(row[0], Trending.DateTimeFormat, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out timestamp))
					{
						if (timestamp > MaxDate) MaxDate = timestamp;
						if (timestamp < MinDate) MinDate = timestamp;

						//Old Format.
						if (row.Length == 4)
						{
							// The old layout has one value per channel, so it is stored as min,
							// max and average alike.
							double a = 0, b = 0, c = 0;

							Double.TryParse(row[1], NumberStyles.Any, CultureInfo.InvariantCulture, out a);
							Double.TryParse(row[2], NumberStyles.Any, CultureInfo.InvariantCulture, out b);
							Double.TryParse(row[3], NumberStyles.Any, CultureInfo.InvariantCulture, out c);

							A[timestamp] = new MMA(a, a, a);
							B[timestamp] = new MMA(b, b, b);
							C[timestamp] = new MMA(c, c, c);
						}
						//New Format.
						else if (row.Length == 10)
						{
							// New-format columns run min, average, max for each channel; rows with
							// neither 4 nor 10 fields still widen MinDate and MaxDate but store no
							// values.
							MMA X = new MMA();
							MMA Y = new MMA();
							MMA Z = new MMA();

							Double.TryParse(row[1], NumberStyles.Any, CultureInfo.InvariantCulture, out X.Min);
							Double.TryParse(row[2], NumberStyles.Any, CultureInfo.InvariantCulture, out X.Avg);
							Double.TryParse(row[3], NumberStyles.Any, CultureInfo.InvariantCulture, out X.Max);
							A[timestamp] = X;

							Double.TryParse(row[4], NumberStyles.Any, CultureInfo.InvariantCulture, out Y.Min);
							Double.TryParse(row[5], NumberStyles.Any, CultureInfo.InvariantCulture, out Y.Avg);
							Double.TryParse(row[6], NumberStyles.Any, CultureInfo.InvariantCulture, out Y.Max);
							B[timestamp] = Y;

							Double.TryParse(row[7], NumberStyles.Any, CultureInfo.InvariantCulture, out Z.Min);
							Double.TryParse(row[8], NumberStyles.Any, CultureInfo.InvariantCulture, out Z.Avg);
							Double.TryParse(row[9], NumberStyles.Any, CultureInfo.InvariantCulture, out Z.Max);
							C[timestamp] = Z;
						}

					}

				}
			}
		}

		/// <summary>
		/// Convert to R x S i t e
		/// </summary>
		/// <returns>R x S i t e</returns>
		internal NorvoRo.Logs.RxSite ToRxSite(NorvoRo.Logs.RxSite OptionalBase)
		{
			// Appends to the given site's RMSC and RMSV lists, or to a new site when null, so
			// calling this twice on one site adds the logs twice.
			NorvoRo.Logs.RxSite Rs = OptionalBase;
			if (Rs == null) Rs = new NorvoRo.Logs.RxSite();
			AddRMSFiles(Rs.RMSC, Rs.RMSV);

			return Rs;
		}
	}
}
