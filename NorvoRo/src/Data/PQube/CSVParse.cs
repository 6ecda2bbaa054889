/*
 * Reads a CSV file into a DataTable, either with a hand-written character parser or through an OLE
 * DB text driver. ReadFile offers both as static entry points; the parser path creates a CSVParse,
 * calls ParseFromFile and then takes Results. Inside CSVParse, ParseFromFile opens the file,
 * ParseFromStreamReader turns the optional header line into columns and each later line into a
 * row, and ParseLine splits one line into fields. The delimiter, quote character and the empty-row
 * and column-growth switches are public fields, read during ParseFromFile, so they must be set
 * before it is called.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Data;
using System.Data.OleDb;

using System.IO;

using NorvoRo.Data.PQube;

namespace NorvoRo.Data.PQube
{
    public class ReadFile
    {
        // The obvious choice, General parsing with the RxParser
        public static DataTable ParseCSVWithRxParser(string PathAndFilename, bool HasHeaderRow, string TableName)
        {
            CSVParse csvp = new CSVParse();
            csvp.ParseFromFile(PathAndFilename, HasHeaderRow);
            DataTable dt = csvp.Results;
            // TableName replaces the name ParseFromFile took from the file name; when the file
            // does not exist the table is still returned, empty, under this name.
            dt.TableName = TableName;
            return dt;
        }

        /// <summary>
        /// Reads the file through the OLE DB text driver: the folder is the data source and the
        /// file name acts as the table. A failure is not thrown but returned as a one-row table
        /// with Exception, Message and StackTrace columns, so callers have to check for those
        /// columns.
        /// </summary>
        public static DataTable ParseCSVWithJetOLE_Real(string PathAndFilename, bool HasHeaderRow, string TableName)
        {
            DataTable dataTable = new DataTable(TableName);
            try
            {
                // Need to extract the path name and filename for making an OLE DB connection string
                string path = Path.GetDirectoryName(PathAndFilename);
                string file = Path.GetFileName(PathAndFilename);

                // With HDR=Yes the driver takes column names from the first line; with No the
                // first line is read as data.
                string strHeader = (HasHeaderRow) ? "Yes" : "No";
                string providername = "Microsoft.Jet.OLEDB.4.0";
                // The ACE provider set here is the one that goes into the connection string.
                providername = "Microsoft.ACE.OLEDB.12.0";

                // Data Source is the folder, not the file; FMT=Delimited selects delimited text
                // and IMEX=1 asks the driver to read mixed-type columns as text.
                string strConnection =
                    String.Format(
                    "Provider={0};Data Source={1};" +
                    "Extended Properties=\"Text;HDR={2};FMT=Delimited;IMEX=1\"", providername, path, strHeader
                    );

                // The file name is placed inside square brackets in the query, so a ']' in it
                // would end the identifier early; the exception raised here is caught below and
                // becomes the error row.
                if (file != null && file.IndexOf(']') >= 0)
                    throw new ArgumentException("The file name contains an invalid character.", "PathAndFilename");

                // Build the query statement
                string s = "SELECT * FROM [" + file + "]";

                OleDbConnection conn;
                conn = new OleDbConnection(strConnection);
                conn.Open();

                OleDbCommand cmd = new OleDbCommand();
                cmd.CommandText = s;
                cmd.Connection = conn;

                OleDbDataAdapter adap = new OleDbDataAdapter(cmd);
                // Fill creates the columns from the driver's schema and loads the rows into
                // dataTable.
                adap.Fill(dataTable);
                int res = dataTable.Rows.Count;

                adap.Dispose();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            catch (Exception ex)
            {
                // The exception details go into three text columns, one row in total.
                dataTable.Columns.Add("Exception");
                dataTable.Columns.Add("Message");
                dataTable.Columns.Add("StackTrace");
                DataRow dr = dataTable.NewRow();
                dr["Exception"] = ex.GetType().Name;
                dr["Message"] = ex.Message;
                dr["Message"] = ex.Message;
                dr["StackTrace"] = ex.StackTrace;
                dataTable.Rows.Add(dr);
            }
            return dataTable;
        }
    }


    /// <summary>
    /// Holds the parser settings and the last parsed table; each ParseFromFile call replaces
    /// Results.
    /// </summary>
    public class CSVParse
    {
        public DataTable Results { get { return this.dtResult; } }
        /// <summary>
        /// Starts as an empty table named "Empty", so Results is not null before the first parse.
        /// </summary>
        DataTable dtResult = new DataTable("Empty");
        /// <summary>
        /// Built on each call from the current Results table, in column order; columns added
        /// without a header carry the DataTable default names.
        /// </summary>
        public string[] ColumnNames
        {
            get
            {
                List<string> sr = new List<string>();
                for (int ix = 0; ix < dtResult.Columns.Count; ix++)
                {
                    sr.Add(dtResult.Columns[ix].ColumnName);
                }
                return sr.ToArray();
            }
        }

        const char default_delim = ',';
        const char default_quote = '\"';
        const char default_commentCharacter = '#';
        const char default_escChar = '\\';

        /// <summary>
        /// One cancel flag per parser, passed to every ParseLine call and checked before each
        /// character; ParseFromFile clears it before reading. Once set, lines still get read to the
        /// end of the stream, but each yields only the fields finished so far.
        /// </summary>
        SimpleCancel _sc = new SimpleCancel(false);
        public class SimpleCancel
        {
            public bool IWantToCancel = false;
            public SimpleCancel()
            { }
            public SimpleCancel(bool InitialState)
            {
                this.IWantToCancel = InitialState;
            }
        }

        #region Parsing functionality

        public char delim = default_delim;
        public char quote = default_quote;

        /// <summary>
        /// An empty line needs this flag to produce a row, since ParseLine returns no fields for
        /// it.
        /// </summary>
        public bool AllowEmptyRows = false;          // If the line is empty, create an empty row
        /// <summary>
        /// Added columns get DataTable default names; when false, fields beyond the last column are
        /// dropped.
        /// </summary>
        public bool AllowAddingsColumnsFromData = true;      // If the data contains more columns than title row, insert new ones

        /// <summary>
        /// Adds at most one column per call, so an index two or more past the end still fails.
        /// Returns true and empties the builder only when the field was written; on false the text
        /// stays in srCurrentField.
        /// </summary>
        static bool InsertDataIntoColumn(DataRow dr, int ColIndex, StringBuilder srCurrentField, bool AddColumnIfNeeded)
        {
            bool bRet = false;
            DataTable dt = dr.Table;

            if (ColIndex >= dt.Columns.Count && AddColumnIfNeeded)
            {
                dt.Columns.Add();
            }
            if (ColIndex < dt.Columns.Count)
            {
                dr[ColIndex] = srCurrentField.ToString();
                srCurrentField.Remove(0, srCurrentField.Length);
                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Splits one line into fields with a two-state scan. Example: a,"b,""c""",d gives a, then
        /// b,"c" (the comma kept and each doubled quote turned into one), then d. A null or empty
        /// line gives an empty array.
        /// </summary>
        static string[] ParseLine(string strLine, char delim, char quote, CSVParse.SimpleCancel sc)
        {
            List<string> srPieces = new List<string>();
            bool inQuotes = false;
            StringBuilder sbField = new StringBuilder("");

            if (!(string.IsNullOrEmpty(strLine)))
            {
                for (int ix = 0; ix < strLine.Length; ix++)
                {
                    if (sc != null && sc.IWantToCancel)
                    {
                        break;
                    }
                    char cc = strLine[ix];
                    if (inQuotes)
                    {
                        // Two quotes in a row inside a quoted field stand for one literal quote;
                        // ix is moved past the second so it is not read as the closing quote.
                        if (cc == quote && ix + 1 < strLine.Length && strLine[ix + 1] == quote)
                        {
                            sbField.Append(cc);
                            ix++;
                        }
                        else if (cc == quote)
                        {
                            inQuotes = false;
                        }
                        else
                        {
                            sbField.Append(cc);
                        }
                    }
                    else
                    {
                        // A quote opens quoted mode even in the middle of a field, so ab"c,d"e
                        // becomes the single field abc,de.
                        if (cc == quote)
                        {
                            inQuotes = true;
                        }
                        else if (cc == delim)
                        {
                            srPieces.Add(sbField.ToString());
                            sbField.Remove(0, sbField.Length);
                        }
                        else
                        {
                            sbField.Append(cc);
                        }
                    }
                }
                // Get trailing if any.
                if (sbField.Length > 0)
                {
                    // Only a non-empty last field is kept: a,b, gives two fields, not three, and a
                    // line holding just "" gives none.
                    srPieces.Add(sbField.ToString());
                }
            }
            return srPieces.ToArray();
        }


        #endregion Parsing functionailty
        #region CSV insertion into Data Table

        /// <summary>
        /// Turns the header line into columns and returns the count added minus one, or -1 when the
        /// table is null or the line empty or null, which is what ReadLine returns on an empty
        /// stream. A repeated name is added as null, so DataTable gives that column a default name
        /// instead of throwing on the duplicate.
        /// </summary>
        public int AddColumnsFromCSVHeaderLine(DataTable dt, string strHeaderLine)
        {
            int iRet = -1;
            if (dt != null && !string.IsNullOrEmpty(strHeaderLine))
            {
                string[] srPieces = CSVParse.ParseLine(strHeaderLine, this.delim, this.quote, this._sc);
                foreach (string seg in srPieces)
                {
                    dt.Columns.Add(dt.Columns.Contains(seg) ? null : seg);
                    iRet++;
                }
            }
            return iRet;
        }

        /// <summary>
        /// Adds one row and returns the index of the last field written, or -1 when none was
        /// written; columns the line does not reach stay DBNull.
        /// </summary>
        private int AddRowFromCSVDataLine(DataTable dt, string strDataLine)
        {
            int iRet = -1;
            if (dt != null && (!string.IsNullOrEmpty(strDataLine) || AllowEmptyRows))
            {
                string[] srPieces = CSVParse.ParseLine(strDataLine, this.delim, this.quote, this._sc);

                // Without a header every column is created here, so the first data line sets the
                // starting column count.
                if (srPieces.Length > dt.Columns.Count && AllowAddingsColumnsFromData)
                {
                    while (dt.Columns.Count < srPieces.Length)
                    {
                        dt.Columns.Add();
                    }
                }

                // With AllowEmptyRows an empty field list still becomes a row, all DBNull.
                if (srPieces.Length > 0 || AllowEmptyRows)
                {
                    DataRow dr = dt.NewRow();
                    for (int ix = 0; ix < srPieces.Length && ix < dt.Columns.Count; ix++)
                    {
                        dr[ix] = srPieces[ix];
                        iRet++;
                    }
                    dt.Rows.Add(dr);
                }
            }
            return iRet;
        }

        /// <summary>
        /// Lines are handled one by one and quote state does not carry over, so a quoted field
        /// holding a line break is split across two rows.
        /// </summary>
        public void ParseFromStreamReader(DataTable dt, StreamReader sr, bool isHeaderLine)
        {
            int iTotalLines = 0;
            string strLine = "";

            if (isHeaderLine)
            {
                // With isHeaderLine the first line is always taken as the header, even when it is
                // empty.
                strLine = sr.ReadLine();
                iTotalLines = this.AddColumnsFromCSVHeaderLine(dt, strLine);
            }

            while (!sr.EndOfStream)
            {
                strLine = sr.ReadLine();
                int iRet = this.AddRowFromCSVDataLine(dt, strLine);
            }
        }

        /// <summary>
        /// A missing file is not an error: Results becomes an empty, unnamed table.
        /// </summary>
        public void ParseFromFile(string strFullCSVFilename, bool isHeaderLine)
        {
            DataTable dt = new DataTable();
            DateTime dtBefore = DateTime.Now;
            if (File.Exists(strFullCSVFilename))
            {
                dt.TableName = Path.GetFileNameWithoutExtension(strFullCSVFilename);
                // Clears the flag so a cancel from an earlier run does not stop this one.
                this._sc.IWantToCancel = false;
                using (StreamReader sr = new StreamReader(File.OpenRead(strFullCSVFilename)))
                {
                    this.ParseFromStreamReader(dt, sr, isHeaderLine);
                }
            }
            DateTime dtAfter = DateTime.Now;
            TimeSpan tsDelta = (dtAfter - dtBefore);

            int iColsAdded = dt.Columns.Count;
            int iRowsInserted = dt.Rows.Count;
            string join = string.Join("\r\n", this.ColumnNames);
            // Results changes only here, so while parsing runs it still returns the previous
            // table.
            this.dtResult = dt;
        }
        #endregion CSV insertion into Data Table
    }
}
