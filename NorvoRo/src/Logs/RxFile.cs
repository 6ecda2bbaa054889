using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using NorvoRo.Logs.Entries;

namespace NorvoRo.Logs
{
	using Helpers = global::NorvoRo.Helpers.Helpers;
	/// <summary>
	/// RxFiles are composed of entries, which are logged at a set
	/// interval.  This is the generic definition.  Different members
	/// can have different entries and the same generic code can be
	/// called to operate on the files.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class RxFile<T> where T : RxEntryType
	{
		/// <summary>
		/// The original filename associated with this log (will be sent
		/// back to the server when exporting to ASCII).
		/// </summary>
		public string OriginalFilename
		{
			get
			{
				return _OriginalFilename;
			}
			set
			{
				_OriginalFilename = value;
			}
		}
		/// <summary>
		/// How many bytes (minimum) the header should have for this entry
		/// type.  Not all headers will load this many bytes, but this is
		/// the minimum used when looking for entries.  Different header
		/// types may one day require different size headers (well, event
		/// logs may already do this because of one entry that they break).
		/// </summary>
		public int ExpectedHeaderSize
		{
			get
			{
				return LogHelpers.GetHeaderSize<T>();
			}
		}

		private string _OriginalFilename = "";

		/// <summary>
		/// Get the log header object.  This will require that the ExpectedHeaderSize
		/// is set correctly and the Header has been loaded with at least this
		/// many bytes.
		/// </summary>
		public LogHeaderEntry HeaderObject
		{
			get
			{
				// Each read parses Header into a new object. The header is decoded from the bytes
				// every time, not cached.
				LogHeaderEntry entry = new LogHeaderEntry(typeof(T));
				entry.ParseByteData(this.Header, 0);

				return entry;
			}
		}

		/// <summary>
		/// Gets the header and returns an EventLogHeaderEntry object. If the
		/// header isn't already loaded, this object won't be useful.
		/// </summary>
		public EventLogHeaderEntry HeaderObject2
		{
			get
			{
				int headersize = LogHelpers.GetHeaderSize<T>();
				EventLogHeaderEntry entry = new EventLogHeaderEntry(true, headersize);
				entry.ParseByteData(this.Header, 0);

				return entry;
			}
		}

		/// <summary>
		/// Overload to use the correct entry type here
		/// </summary>
		/// <typeparam name="U">the entry type of the header</typeparam>
		/// <returns>A filled header entry</returns>
		public U GetHeadersAsObject<U>() where U : RxEntryType
		{
			// If U has no public parameterless constructor, this returns default(U) without
			// parsing.
			U item = default(U);
			Type itemType = typeof(U);
			ConstructorInfo ctor = itemType.GetConstructor(new Type[] {});
			if (ctor != null)
			{
				item = (U)ctor.Invoke(new object[] { });
				item.ParseByteData(this.Header, 0);
			}
			return (item);
		}


		/// <summary>
		/// The first X bytes of a file should be the header entry.  Loading it
		/// here, and putting it back to bytes should write it in the same way.
		/// </summary>
		public byte[] Header = new byte[0];

		/// <summary>
		/// All of the body entries.
		/// </summary>
		public List<T> Entries = new List<T>();

		/// <summary>
		/// Parses ASCII data into the appropriate entries of this site
		/// </summary>
		/// <param name="data">The ASCII data to parse</param>
		/// <param name="HeaderEntry">The Header Entry we should use</param>
		/// <param name="startingIDX">What entry to start parsing at</param>
		public void ParseASCIIData(String data, RxEntryType HeaderEntry, int startingIDX)
		{
			// As with the byte parser, the length check is strict. Input no longer than the header
			// minimum is ignored entirely.
			if (data.Length > startingIDX + HeaderEntry.MinimumSize)
			{
				int headerLength = HeaderEntry.ParseASCIIData(data, startingIDX);
				// If the header parse consumes nothing, Header keeps its previous bytes and entry
				// parsing starts at startingIDX itself.
				if (headerLength > 0)
					this.Header = HeaderEntry.ToBytes();
				ParseEntryASCIIData(data, startingIDX + headerLength);
			}
		}


		/// <summary>
		/// Calls the site type and attempts to parse each entry (must determ
		/// how many bytes each entry uses).  We match more to the byte array, and
		/// not to the entries, so we can get the entry size at the end.  Bad data
		/// could result in errors.
		/// </summary>
		private void ParseEntryASCIIData(String data, int startingIDX)
		{
			Type itemType = typeof(T);
			ConstructorInfo ctor = itemType.GetConstructor(new Type[] { });
			if (ctor != null)
			{
				T item = (T)ctor.Invoke(new object[] {});

				// object must not meet the minimum size, but there should
				// be a set of zeroes at the end of each file (which don't
				// count as an entry
				int idx = startingIDX;
				// The bound is LogHelpers.MinimumASCIILine rather than the entry's MinimumSize. A
				// trailing fragment shorter than that is never parsed and shows up as leftover.
				for (idx = startingIDX; idx + LogHelpers.MinimumASCIILine <= data.Length; )
				{
					item = (T)itemType.GetConstructor(new Type[] { }).Invoke(new object[] { });
					int parsedBytes = item.ParseASCIIData(data, idx);
					if (parsedBytes == 0)
						break;      // will 0 (or less) bytes parsed always be the end?
					this.Entries.Add(item);
					idx += parsedBytes;
				}
				if (idx < data.Length)
				{
					// something went wrong here...we only parsed some of the data?
					int dif = data.Length - idx;
					Helpers.SomethingWentWrong("ParseEntryASCIIData<" + typeof(T).Name + ">", idx + " < " + data.Length + " (dif: " + dif + ")");
				}
			}
			else
				Console.WriteLine("Could not create an instance!");
		}


		/// <summary>
		/// The first X bytes of a file should be the header entry.  Loading it
		/// here, and putting it back to bytes should write it in the same way.
		/// </summary>
		/// <param name="data">the raw data to parse</param>
		/// <param name="HeaderBytes">how many bytes the header should have</param>
		/// <param name="startingIDX">the entry header starts at</param>
		public void ParseByteData(byte[] data, int HeaderBytes, int startingIDX)
		{
			// The check is strict. Data exactly HeaderBytes long past startingIDX, or shorter,
			// leaves Header and Entries as they were.
			if (data.Length > startingIDX + HeaderBytes)	// this DOES happen, when Web does not send the data properly.
			{
				this.Header = new byte[HeaderBytes];
				Array.Copy(data, startingIDX, this.Header, 0, this.Header.Length);
				// Entries start right after the header. For example, startingIDX 4 with
				// HeaderBytes 32 means entries are read from offset 36.
				ParseEntryByteData(data, startingIDX + HeaderBytes);
			}
		}


		/// <summary>
		/// Calls the site type and attempts to parse each entry (must determ
		/// how many bytes each entry uses).  We match more to the byte array, and
		/// not to the entries, so we can get the entry size at the end.  Bad data
		/// could result in errors.
		/// </summary>
		private void ParseEntryByteData(byte[] data, int startingIDX)
		{
			Type itemType = typeof(T);
			ConstructorInfo ctor = itemType.GetConstructor(new Type[] { });
			if (ctor != null)
			{
				T item = (T)ctor.Invoke(new object[] { });

				// object must not meet the minimum size, but there should
				// be a set of zeroes at the end of each file (which don't
				// count as an entry
				int idx = startingIDX;
				// The bound uses MinimumSize of the first instance, so it assumes every T reports
				// the same minimum.
				for (idx = startingIDX; idx + item.MinimumSize <= data.Length; )
				{
					// A new instance is built for each entry because every parsed object is kept
					// in Entries. Reusing one would store the same reference repeatedly.
					item = (T)itemType.GetConstructor(new Type[] { }).Invoke(new object[] { });
					int parsedBytes = item.ParseByteData(data, idx);
					// Zero bytes parsed ends the loop. Whatever remains is reported below rather
					// than retried.
					if (parsedBytes == 0)
						break;      // will 0 (or less) bytes parsed always be the end?

					this.Entries.Add(item);
					idx += parsedBytes;
				}
				// Leftover bytes are only reported, nothing is thrown, and entries already added
				// stay in Entries.
				if (idx < data.Length)
				{
					// something went wrong here...we only parsed some of the data?
					int dif = data.Length - idx;
					Helpers.SomethingWentWrong("ParseEntryByteData<" + typeof(T).Name + ">", idx + " < " + data.Length + " (dif: " + dif + ")");
				}
			}
		}


		/// <summary>
		/// Converts the current file into ASCII only (no header info returned here).
		/// </summary>
		/// <returns></returns>
		public String ToASCII()
		{
			StringBuilder res = new StringBuilder("");
			foreach (T t in this.Entries)
			{
				// Every entry gets its own line break, so the output ends with a newline. With no
				// entries the result is an empty string.
				res.AppendLine(t.ToASCII());
			}
			return res.ToString();
		}


		/// <summary>
		/// Converts the current file into ASCII with the header values updated and in original file
		/// format.
		/// </summary>
		/// <returns></returns>
		public String ToASCIIWithHeader()
		{
			StringBuilder res = new StringBuilder("");

			// rebuild the header representation as well.
			LogHeaderEntry headerItem = new LogHeaderEntry(typeof(T));
			headerItem.ParseByteData(this.Header, 0);

			// Some logs record the last name stored (which is useful on the archival system).
			// This corrects that if set.
			if (!String.IsNullOrEmpty(this._OriginalFilename))
				headerItem.m_Filename = _OriginalFilename;

			// The header text is appended without adding a line break; only entries get
			// AppendLine.
			res.Append(headerItem.ToASCII());
			foreach (T t in this.Entries)
			{
				res.AppendLine(t.ToASCII());
			}
			return res.ToString();
		}


		/// <summary>
		/// Writes this object to a set of bytes
		/// </summary>
		public byte[] ToBytes()
		{
			List<byte> res = new List<byte>();
			// The output layout mirrors ParseByteData: header bytes first, then entries in list
			// order. For example, a 10-byte header plus three 20-byte entries gives 70 bytes.
			res.AddRange(this.Header);
			foreach (T t in this.Entries)
			{
				res.AddRange(t.ToBytes());
			}
			return res.ToArray();
		}

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder("");
			builder.AppendFormat("RxSite<{0}>", typeof(T).Name);
			if (!String.IsNullOrEmpty(OriginalFilename))
				builder.AppendFormat("[{0}]", OriginalFilename);
			builder.AppendFormat(", HeaderBytes[{0}]", Header.Length);
			builder.AppendFormat(", Entries[{0}]", Entries.Count);
            return builder.ToString();
        }
	}
}
