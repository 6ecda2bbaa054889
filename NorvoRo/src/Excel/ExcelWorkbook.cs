/*
 * Builds an Excel XML Spreadsheet (SpreadsheetML) document from a list of worksheets.
 * WriteToStream emits the XML prolog and the Workbook root, then the document properties, workbook
 * settings and shared styles as strings. When there are more than three sheets it adds a TOC
 * worksheet, then lets each ExcelWorksheet write its own XML directly to the underlying stream
 * before closing the root. ToString runs the same writer into memory to obtain the text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace NorvoRo.Excel
{
    public class ExcelWorkbook
    {
        private List<ExcelWorksheet> _Sheets = new List<ExcelWorksheet>();
        public List<ExcelWorksheet> Sheets { get { return _Sheets; } }

        private string _UserName = "Jane Doe";
        private string _LastAuthor = "Jane Doe";
        public string LastAuthor { get { return _LastAuthor; } set { _LastAuthor = value;; } }
        private string _CompanyName = "Sample Company Ltd";
        private DateTime _CreatedDate = DateTime.Now;
        /// <summary>
        /// Applied only after ToUniversalTime, so the literal trailing Z really marks a UTC time.
        /// </summary>
        public const string UniversalDateFormat = "yyyy-MM-ddTHH:mm:ssZ";

        public ExcelWorkbook()
        {
        }

        public void WriteToStream(Stream s)
        {
            // The writer is flushed but not disposed, which leaves the caller's stream open;
            // ToString relies on this to rewind and read its memory stream afterwards.
            StreamWriter sw = new StreamWriter(s);

            sw.WriteLine("<?xml version=\"1.0\"?>");
            sw.WriteLine("<?mso-application progid=\"Excel.Sheet\"?>");
            sw.WriteLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" " +
                "xmlns:o=\"urn:schemas-microsoft-com:office:office\" " +
                "xmlns:x=\"urn:schemas-microsoft-com:office:excel\" " +
                "xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\" " +
                "xmlns:html=\"http://www.w3.org/TR/REC-html40\">");
            sw.Write(CreateDocumentProperties());
            sw.Write(CreateExcelWorkbook());
            sw.Write(CreateStyles());
            // With three or fewer sheets no contents page is written.
            if (_Sheets.Count > 3) sw.Write(CreateTableOfContents());

            // This flush is required because the worksheets write to sw.BaseStream directly; text
            // still buffered in the writer would otherwise land after their output.
            sw.Flush();

            foreach (ExcelWorksheet es in _Sheets)
            {
                es.WriteToStream(sw.BaseStream);
            }

            sw.WriteLine("</Workbook>");
            sw.Flush();
        }

        private string CreateDocumentProperties()
        {
            StringBuilder sb = new StringBuilder("");
            sb.AppendLine("<DocumentProperties xmlns=\"urn:schemas-microsoft-com:office:office\">");
            sb.AppendLine(string.Format("<Author>{0}</Author>", _UserName));
            sb.AppendLine(string.Format("<LastAuthor>{0}</LastAuthor>", System.Security.SecurityElement.Escape(_LastAuthor)));
            sb.AppendLine();
            sb.AppendLine(string.Format("<Created>{0}</Created>", _CreatedDate.ToUniversalTime().ToString(UniversalDateFormat)));
            sb.AppendLine();
            sb.AppendLine(string.Format("<Company>{0}</Company>", _CompanyName));
            sb.AppendLine();
            sb.AppendLine("<Version>12.00</Version>");
            sb.AppendLine("</DocumentProperties>");

            return sb.ToString();
        }

        private string CreateExcelWorkbook()
        {
            StringBuilder sb = new StringBuilder("");
            sb.AppendLine("<ExcelWorkbook xmlns=\"urn:schemas-microsoft-com:office:excel\">");
            // Index 0 is the first Worksheet element, which is the TOC page whenever one is
            // written.
            sb.AppendLine("<ActiveSheet>0</ActiveSheet>");
            sb.AppendLine("<ProtectStructure>False</ProtectStructure>");
            sb.AppendLine("<ProtectWindows>False</ProtectWindows>");
            sb.AppendLine("</ExcelWorkbook>");

            return sb.ToString();
        }

        private string CreateStyles()
        {
            StringBuilder sb = new StringBuilder("");
            sb.AppendLine("<Styles>");
            sb.AppendLine(" <Style ss:ID=\"Default\" ss:Name=\"Normal\">");
            sb.AppendLine("  <Alignment ss:Vertical=\"Bottom\"/>");
            sb.AppendLine("  <Borders/>");
            sb.AppendLine("  <Font ss:FontName=\"Calibri\" x:Family=\"Swiss\" ss:Size=\"11\" ss:Color=\"#000000\" />");
            sb.AppendLine("  <Interior/>");
            sb.AppendLine("  <NumberFormat/>");
            sb.AppendLine("  <Protection/>");
            sb.AppendLine(" </Style>");
            sb.AppendLine(" <Style ss:ID=\"sHeader\">");
            sb.AppendLine("  <Font ss:FontName=\"Calibri\" x:Family=\"Swiss\" ss:Size=\"11\" ss:Color=\"#000000\" ss:Bold=\"1\"/>");
            sb.AppendLine(" </Style>");
            sb.AppendLine(" <Style ss:ID=\"sHyperLink\" >");
            sb.AppendLine("  <Font ss:FontName=\"Calibri\" x:Family=\"Swiss\" ss:Size=\"11\" ss:Color=\"#0000FF\" ss:Underline=\"Single\"/>");
            sb.AppendLine(" </Style>");
            sb.AppendLine("</Styles>");

            return sb.ToString();
        }

        private string CreateTableOfContents()
        {
            StringBuilder sb = new StringBuilder("");

            // colA ends as the largest measured width among the heading text and every sheet name,
            // and it sizes the first Column element.
            double colA = ExcelWorksheet.MeasureStringWidth("Page Name");
            foreach (ExcelWorksheet es in _Sheets)
            {
                colA = Math.Max(ExcelWorksheet.MeasureStringWidth(es.SheetName), colA);
            }

            sb.AppendLine("<Worksheet ss:Name=\"TOC\">");
            sb.AppendLine("<Table x:FullColumns=\"1\" x:FullRows=\"1\" ss:DefaultRowHeight=\"15\">");

            // Invariant culture keeps the decimal point as '.', so locales that use ',' do not
            // write a comma into the numeric width attribute.
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<Column ss:AutoFitWidth=\"0\" ss:Width=\"{0}\"/>", colA));
            sb.AppendLine("<Column ss:AutoFitWidth=\"0\" ss:Width=\"76.5\"/>");

            // Every row begins with an empty cell, so names and counts sit in the second and third
            // columns.
            sb.AppendLine("	<Row ss:AutoFitHeight=\"0\">");
            sb.AppendLine("		<Cell/>");
            sb.AppendLine("		<Cell ss:StyleID=\"sHeader\"><Data ss:Type=\"String\">Page Name</Data></Cell>");
            sb.AppendLine("		<Cell ss:StyleID=\"sHeader\"><Data ss:Type=\"String\">#Events</Data></Cell>");
            sb.AppendLine("	</Row>");
            int totalEvents = 0;
            foreach (ExcelWorksheet es in _Sheets)
            {
                sb.AppendLine("	<Row ss:AutoFitHeight=\"0\">");
                sb.AppendLine("		<Cell/>");
                // The link targets cell A1 of the sheet with that name, which is single-quoted so
                // names with spaces resolve; the name is XML-escaped in both the link and the
                // shown text.
                sb.AppendLine(string.Format("		<Cell ss:StyleID=\"sHyperLink\" ss:HRef=\"#'{0}'!A1\"><Data ss:Type=\"String\">{0}</Data></Cell>", System.Security.SecurityElement.Escape(es.SheetName)));
                totalEvents = 0;
                // Each table adds its row count minus one; for example, tables of 5 and 3 rows
                // give 4 + 2 = 6. The total is reset for each sheet.
                foreach (System.Data.DataTable dt in es.Data) { totalEvents = totalEvents + dt.Rows.Count - 1; }
                sb.AppendLine(string.Format("		<Cell><Data ss:Type=\"String\">{0}</Data></Cell>", totalEvents));
                sb.AppendLine("	</Row>");
            }

            sb.AppendLine("</Table>");
            sb.AppendLine("</Worksheet>");

            return sb.ToString();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("");
            MemoryStream ms = new MemoryStream();

            // The stream must be rewound after writing, or ReadToEnd would start at the end and
            // return nothing.
            WriteToStream(ms);
            ms.Position = 0;
            sb.Append(new StreamReader(ms).ReadToEnd());
            ms.Close();

            return sb.ToString();
        }
    }
}
