using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Drawing;
using System.Globalization;

namespace NorvoRo.Excel
{
    /// <summary>
    /// Used to write worksheet data to an xml document.
    /// </summary>
    public class ExcelWorksheet
    {
        #region Public Fields
        /// <summary>
        /// the Output Date Format (the xml format allows for multiple formats, but
        /// only one is implemented here.)
        /// </summary>
        private static string OutputDateFormat = "MM/dd/yyyy HH:mm:ss";
        /// <summary>
        /// The bitmap used for measuring the width of a string.
        /// </summary>
        private static Bitmap measureBitmap = new Bitmap(1, 1);
        #endregion

        #region Private Variables
        private string _SheetName = "NewSheet";
        /// <summary>
        /// The Name of the sheet that'll show up inside Excel, not the file.
        /// </summary>
        public string SheetName
        {
            get
            {
                return _SheetName;
            }
            set
            {
                _SheetName = value;
            }
        }

        private List<DataTable> _Data = new List<DataTable>();
        /// <summary>
        /// List of tables to write to the worksheet.
        /// </summary>
        public List<DataTable> Data
        {
            get
            {
                return _Data;
            }
        } 
        #endregion

        #region Constructors
        public ExcelWorksheet()
        { }

        public ExcelWorksheet(string SheetName)
        {
            _SheetName = SheetName;
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Creates an xml table out of the contents of the DataTable List - "Data", and returns the contents
        /// as a string. Does not preserve non-string items as anything other than string as of yet.
        /// </summary>
        /// <returns>The table (<Table>...</Table>)</returns>
        private string CreateTable()
        {
            StringBuilder sb = new StringBuilder("");

            int x_fullcols = 1;             // seem to always need one extra column - the odd thing is that it doesn't have to have data in it
            int x_fullrows = 1;             // same as above, something to do with the XML printing - needs room at end to print defaults
            int x_defaultrowheight = 15;    // default row height is 15 pt (that seems to be right - odd though, cause you'd think it would be 11 * 1.25: not true apparently)
            sb.AppendFormat("<Table x:FullColumns=\"{0}\" x:FullRows=\"{1}\" ss:DefaultRowHeight=\"{2}\">", x_fullcols, x_fullrows, x_defaultrowheight);
            sb.AppendLine();

            #region Get Column Widths, and show/hide type of column
            List<double> cwidths = new List<double>();
            List<bool> hide = new List<bool>();
            // Get needed column widths: These depend on the column & header name (based on first row of table) and column ordinals specifically
            foreach (DataTable table in _Data)
            {
                foreach (DataColumn col in table.Columns)
                {
                    // Only the first row is considered. The character counts are compared, not the
                    // measured widths, to choose between the value and the header name.
                    string wtomeasure = (table.Rows.Count > 0 && table.Rows[0][col].ToString().Length > col.ColumnName.Length) ? table.Rows[0][col].ToString() : col.ColumnName;

                    int ordinal = col.Ordinal;                // In a strange twist, the item with ordianl 0, counts starting from 1
                    double wmeasured = MeasureStringWidth(wtomeasure);
                    // Columns enumerate in ordinal order, so a new ordinal always equals the
                    // current count and Add puts it at that index.
                    if (cwidths.Count <= ordinal)
                        cwidths.Add(wmeasured);
                    else
                        cwidths[ordinal] = Math.Max(cwidths[ordinal], wmeasured);

                    // hide grows in step with cwidths, so every width index has a matching flag.
                    if (hide.Count <= ordinal)
                        hide.Add(col.ColumnMapping == MappingType.Hidden);
                    else
                    {
                        if (col.ColumnMapping == MappingType.Hidden)
                            hide[ordinal] = true;
                    }
                }
            }
            #endregion

            #region Write out the Column Widths and ordering
            // This has to be done before writing rows apparently, else they don't size properly, and just assume a default size from the DefaultColumnHeight
            for (int x = 0; x < cwidths.Count; x++)
            {
                // The ss:Hidden attribute is added only for columns flagged hidden.
                string hiddenAttribute = ((hide.Count >= x) && hide[x]) ? " ss:Hidden=\"1\"" : "";
                // InvariantCulture keeps '.' as the decimal separator in the width.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "<Column{0} ss:AutoFitWidth=\"1\" ss:Width=\"{1}\"/>", hiddenAttribute, cwidths[x]));
            }
            #endregion

            #region Write out the table
            // Tables are stacked down the same sheet, each with its own header row, under the
            // shared column widths.
            foreach (DataTable table in _Data)
            {
                // Header Row
                sb.AppendLine("\t<Row>");
                foreach (DataColumn col in table.Columns)
                {
                    sb.AppendFormat("\t\t<Cell ss:StyleID=\"sHeader\"><Data ss:Type=\"String\">{0}</Data></Cell>", System.Security.SecurityElement.Escape(col.ColumnName));
                    sb.AppendLine();
                }
                sb.AppendLine("\t</Row>");

                // Data Rows
                foreach (DataRow dr in table.Rows)
                {
                    sb.AppendLine("\t<Row>");
                    foreach (DataColumn col in table.Columns)
                    {
                        // Every cell is written as String type and escaped. A DBNull value becomes
                        // an empty cell.
                        string towrite = dr[col].ToString();
                        if (dr[col].GetType() == typeof(DateTime))
                            towrite = ((DateTime)dr[col]).ToString(OutputDateFormat);
                        sb.AppendFormat("\t\t<Cell><Data ss:Type=\"String\">{0}</Data></Cell>", System.Security.SecurityElement.Escape(towrite));
                        sb.AppendLine();
                    }
                    sb.AppendLine("\t</Row>");
                }
            } 
            #endregion

                sb.AppendLine("</Table>");

            return sb.ToString();
        }

        /// <summary>
        /// This will create some worksheet options xml data.
        /// </summary>
        /// <returns>WorksheetOptions portion of an xml file</returns>
        public static string CreateWorksheetOptions()
        {
            StringBuilder sb = new StringBuilder("");

            double marginheader = .3;
            double marginfooter = .3;
            double marginbottom = 0.75;
            double marginleft = 0.7;
            double marginright = 0.7;
            double margintop = 0.75;

            // The margin values are formatted with InvariantCulture, so .3 is written as 0.3 in
            // every culture.
            sb.AppendLine("<WorksheetOptions xmlns=\"urn:schemas-microsoft-com:office:excel\">");
            sb.AppendLine("<PageSetup>");
            sb.AppendFormat(CultureInfo.InvariantCulture, "<Header x:Margin=\"{0}\"/>", marginheader);
            sb.AppendLine();
            sb.AppendFormat(CultureInfo.InvariantCulture, "<Footer x:Margin=\"{0}\"/>", marginfooter);
            sb.AppendLine();
            sb.AppendFormat(CultureInfo.InvariantCulture, "<PageMargins x:Bottom=\"{0}\" x:Left=\"{1}\" x:Right=\"{2}\" x:Top=\"{3}\"/>",
                marginbottom,
                marginleft,
                marginright,
                margintop);
            sb.AppendLine();
            sb.AppendLine("</PageSetup>");
            sb.AppendLine("<Print>");
            sb.AppendLine("<ValidPrinterInfo/>");
            sb.AppendLine("<HorizontalResolution>600</HorizontalResolution>");
            sb.AppendLine("<VerticalResolution>600</VerticalResolution>");
            sb.AppendLine("</Print>");
            sb.AppendLine("<Selected/>");
            sb.AppendLine("<Panes>");
            sb.AppendLine("<Pane>");
            sb.AppendLine("<Number>3</Number>");
            sb.AppendLine("<ActiveRow>1</ActiveRow>");
            sb.AppendLine("<ActiveCol>1</ActiveCol>");
            sb.AppendLine("</Pane>");
            sb.AppendLine("</Panes>");
            sb.AppendLine("<ProtectObjects>False</ProtectObjects>");
            sb.AppendLine("<ProtectScenarios>False</ProtectScenarios>");
            sb.AppendLine("</WorksheetOptions>");

            return sb.ToString();
        }
        #endregion

        #region Public Functions
        #region Writing To File and Measuring Width
        /// <summary>
        /// Writes the contents of this worksheet to a stream.
        /// </summary>
        /// <param name="s">Stream to write out too</param>
        public void WriteToStream(Stream s)
        {
            StreamWriter sw = new StreamWriter(s);
            // The name is escaped because it is placed inside an attribute value.
            sw.WriteLine(string.Format("<Worksheet ss:Name=\"{0}\">", System.Security.SecurityElement.Escape(_SheetName)));

            sw.Write(CreateTable());

            sw.Write(CreateWorksheetOptions());

            sw.WriteLine("</Worksheet>");
            sw.Flush();
        }

        /// <summary>
        /// Gets this worksheet converted to an XML file for saving.
        /// </summary>
        /// <returns>The string that represents this worksheet.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("");
            MemoryStream ms = new MemoryStream();
            WriteToStream(ms);
            ms.Position = 0;
            sb.Append(new StreamReader(ms).ReadToEnd());
            ms.Close();
            return sb.ToString();
        }

        /// <summary>
        /// This measures the length of a string as it is in the Calibri font in 11 point.
        /// </summary>
        /// <param name="str">the string to measure</param>
        /// <returns>The Length in Points</returns>
        public static double MeasureStringWidth(string str)
        {
            double w = 0.0;
            double buffer = 20.5;

            // In Excel. Measure a string, then:
            // 1 pixel = 0.75 points
            Graphics g = Graphics.FromImage(measureBitmap);
            Font fnt = new Font("Calibri", 11, FontStyle.Bold);

            w = (int)g.MeasureString(str, fnt).Width;
            w = Math.Round((w)*0.75, 2);
            // The 20.5-point padding means even an empty string gets a width of 20.5.
            w += buffer;

            g.Dispose();

            return w;            
        } 
        #endregion
        #endregion
    }
}
