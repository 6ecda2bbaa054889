/*
 * Builds the XML text of a spreadsheet style. Style writes its ss:ID plus an optional name and
 * parent, then asks its Alignment, Font and Borders children for their own elements. Each
 * CreateXMLString writes only the attributes whose string is non-empty, so an unset field is left
 * out of the markup. Style puts each child element on its own line between its opening and closing
 * tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorvoRo.Excel
{
    public class Style
    {
        public string ID = "";
        public string Name = "";
        public string Parent = "";
        /// <summary>
        /// Font starts as Arial/Swiss and is written unless set to null; Alignment and Borders
        /// start null and are then left out.
        /// </summary>
        public eFont Font = new eFont();
        public Alignment Alignment = null;

        /// <summary>
        /// null leaves out the Borders element, an empty list writes &lt;Borders/&gt;, and a filled
        /// list writes one Border per item.
        /// </summary>
        public List<Border> Borders = null;
        public string NumberFormat = "";
        public Style()
        {   
            
        }

        public string CreateXMLString()
        {
            System.Text.StringBuilder sb = new StringBuilder("");
            // Example: ID "s21" with no Name or Parent gives <Style ss:ID="s21">, then the default
            // <Font ss:FontName="Arial" ss:Family="Swiss"/> line, then </Style>.
            sb.AppendFormat("<Style ss:ID=\"{0}\"", ID);
            if (!String.IsNullOrEmpty(Name))
                sb.AppendFormat(" ss:Name=\"{0}\"", Name);
            if (!String.IsNullOrEmpty(Parent))
                sb.AppendFormat(" ss:Parent=\"{0}\"", Parent);
            sb.AppendLine(">");
            if (Alignment != null)
                sb.AppendLine(Alignment.CreateXMLString());
            if (Font != null)
                sb.AppendLine(Font.CreateXMLString()); 
            if(Borders != null)
            {
                if (Borders.Count == 0)
                {
                    sb.AppendLine("<Borders/>");
                }
                else
                {
                    sb.AppendLine("<Borders>");
                    foreach (Border b in Borders)
                    {
                        sb.AppendLine(b.CreateXMLString());
                    }
                    sb.AppendLine("</Borders>");
                }
            }
            if(!String.IsNullOrEmpty(NumberFormat))
                sb.AppendLine(String.Format("<NumberFormat ss:Format=\"{0}\"/>", NumberFormat));
            sb.AppendLine("</Style>");
            return sb.ToString();
        }
    }
    public class eFont
    {
        public string FontName = "Arial";
        public string Family = "Swiss";
        public string Size = "";
        public string Color = "";
        public string Bold = "";
        public string Italic = "";


        public string CreateXMLString()
        {
            System.Text.StringBuilder sb = new StringBuilder("");
            // Name and family are always written; the other attributes appear only when set, e.g.
            // Size "10" and Bold "1" add ss:Size="10" ss:Bold="1".
            sb.AppendFormat("<Font ss:FontName=\"{0}\" ss:Family=\"{1}\"", FontName,Family);
            if (!String.IsNullOrEmpty(Size))
                sb.AppendFormat(" ss:Size=\"{0}\"", Size);
            if (!String.IsNullOrEmpty(Color))
                sb.AppendFormat(" ss:Color=\"{0}\"", Color);
            if (!String.IsNullOrEmpty(Bold))
                sb.AppendFormat(" ss:Bold=\"{0}\"", Bold);
            if (!String.IsNullOrEmpty(Italic))
                sb.AppendFormat(" ss:Italic=\"{0}\"", Italic);
            sb.Append(@"/>");
            return sb.ToString();
        }

    }
    public class Alignment
    {
        public string Horizontal = "";
        public string Vertical = "";

        public string CreateXMLString()
        {
            System.Text.StringBuilder sb = new StringBuilder("");
            // An Alignment with both fields empty still writes a bare <Alignment/>.
            sb.AppendFormat("<Alignment");
            if (!String.IsNullOrEmpty(Horizontal))
                sb.AppendFormat(" ss:Horizontal=\"{0}\"", Horizontal);
            if (!String.IsNullOrEmpty(Vertical))
                sb.AppendFormat(" ss:Vertical=\"{0}\"", Vertical);
            sb.Append(@"/>");
            return sb.ToString();

        }
    }

    public class Border
    {
        public string Position = "";
        public string LineStyle = "";
        public string Weight = "";
        public string Color = "";

        public string CreateXMLString()
        {
            System.Text.StringBuilder sb = new StringBuilder("");
            // A Border with every field empty still writes a bare <Border/>.
            sb.AppendFormat("<Border");
            if (!String.IsNullOrEmpty(Position))
                sb.AppendFormat(" ss:Position=\"{0}\"", Position);
            if (!String.IsNullOrEmpty(LineStyle))
                sb.AppendFormat(" ss:LineStyle=\"{0}\"", LineStyle);
            if (!String.IsNullOrEmpty(Weight))
                sb.AppendFormat(" ss:Weight=\"{0}\"", Weight);
            if (!String.IsNullOrEmpty(Color))
                sb.AppendFormat(" ss:Color=\"{0}\"", Color);
            sb.Append(@"/>");
            return sb.ToString();
        }

    }
}
