/*
 * Builds the office-namespace DocumentProperties XML fragment from the public fields, one element
 * per line. Author, LastAuthor, Company and Version are escaped with SecurityElement.Escape and
 * left out when null or empty. Created and LastSaved are always written as UTC timestamps.
 */
using System;
using System.Text;

namespace NorvoRo.Excel
{
    public class DocumentProperties
    {
        public DocumentProperties()
        {

        }


        public const char SpacerThing = ' ';

        public String CreateXMLString()
        {
            StringBuilder returner = new StringBuilder("");

            returner.AppendLine("<DocumentProperties xmlns=\"urn:schemas-microsoft-com:office:office\">");
            if( !String.IsNullOrEmpty ( this.Author ) )returner.AppendLine( String.Format(" <Author>{0}</Author>", System.Security.SecurityElement.Escape(this.Author)) );
            if( !String.IsNullOrEmpty ( this.LastAuthor ) )returner.AppendLine( String.Format(" <LastAuthor>{0}</LastAuthor>", System.Security.SecurityElement.Escape(this.LastAuthor)) );
            // Converts to UTC before formatting so the trailing Z holds: a local 10:00 at UTC+2 is
            // written as 08:00:00Z.
            returner.AppendLine( String.Format(" <Created>{0}</Created>", this.Created.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") ) );
            returner.AppendLine( String.Format(" <LastSaved>{0}</LastSaved>", this.LastSaved.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") )   );
            if( !String.IsNullOrEmpty ( this.Company ) )returner.AppendLine( String.Format(" <Company>{0}</Company>", System.Security.SecurityElement.Escape(this.Company)) );
            if( !String.IsNullOrEmpty ( this.Version ) )returner.AppendLine( String.Format(" <Version>{0}</Version>", System.Security.SecurityElement.Escape(this.Version)) );
            returner.AppendLine("</DocumentProperties>");


            return returner.ToString();
        }

        public String Author = "";
        public String LastAuthor = "";
        public DateTime Created = DateTime.Now;
        /// <summary>
        /// This value has Unspecified kind, which ToUniversalTime treats as local time, so the
        /// written value shifts by the machine's offset.
        /// </summary>
        public DateTime LastSaved = new DateTime(1900, 1, 1);
        public String Company = "";
        public String Version = "";

    }
}
