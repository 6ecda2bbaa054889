using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace NorvoRo.Database
{
    /// <summary>
    /// class that holds the connection to the Database,
    /// this should help manage the openining/closing and error handling
    /// </summary>
    public static class DBConnection
    {
        /// <summary>
        /// Copied into the shared connection each time init reopens it from Closed, so set it
        /// before the first read of DBCon. A later change takes effect only at the next reopen.
        /// </summary>
        public static string ConnectionString = "";
        /// <summary>
        /// initialize the connection (make sure it exists and is open and available
        /// </summary>
        static void init()
        {
            // The loop runs until the state is Open (retval 1) or an error sets -1. Connecting,
            // Executing and Fetching leave retval at 0, so the loop spins with no delay until the
            // state changes. Broken is closed here, and the next pass reopens it.
            const int ERR_RETURN = -1;
            int retval = 0;
            while (retval == 0)
            {
                switch (dbcon.State)
                {
                    case ConnectionState.Closed: //The connection is closed.
                        try
                        {
                            dbcon.ConnectionString = ConnectionString;
                            // The same SqlConnection object is reused across reopens, so the
                            // handler is attached only once. Attaching it on every Open would log
                            // each info message several times.
                            if (HandlerSet == false)
                            {
                                HandlerSet = true;
                                dbcon.InfoMessage += new SqlInfoMessageEventHandler(dbcon_InfoMessage);
                            }
                            dbcon.Open();
                        }
                        catch (Exception ee)
                        {
                            ReportError("init", ee);
                            Logging.LogCritical("init", ee);
                            retval = ERR_RETURN;
                        }
                        break;
                    case ConnectionState.Connecting: //The connection object is connecting to the data source.
                    case ConnectionState.Executing: //The connection object is executing a command. (This value is reserved for future versions of the product.)
                    case ConnectionState.Fetching: //The connection object is retrieving data. (This value is reserved for future versions of the product.)
                        break;
                    case ConnectionState.Broken: //The connection to the data source is broken.
                        dbcon.Close();
                        break;
                    case ConnectionState.Open: //The connection is open.
                        retval = 1;
                        break;
                    default:
                        retval = ERR_RETURN;
                        break;                        
                }
            }
            // Reached both when Open threw and when the state matched no case above.
            if (retval == ERR_RETURN)
            {
                Logging.LogError("Unrecognized DB Connection state.(" + dbcon.State.ToString() + ")");
            }
        }

        public static void DetermineAndSetConnectionString(string DomainToMatch, string DomainConnectionString, string NonDomainConnectionString)
        {
            System.Security.Principal.WindowsIdentity windentity = System.Security.Principal.WindowsIdentity.GetCurrent();
            string domaincur = System.Environment.UserDomainName;
            string windname = windentity.Name;
            if (windname.StartsWith(DomainToMatch, StringComparison.InvariantCultureIgnoreCase) && windentity.IsAuthenticated)
            {
                ConnectionString = DomainConnectionString;
            }
            else
            {
                ConnectionString = NonDomainConnectionString;
            }
        }
        private static SqlConnection dbcon = new SqlConnection();
        /// <summary>
        /// Gets the database connection.
        /// </summary>
        public static SqlConnection DBCon 
        {
            get
            {
                // Every read runs init first. It can block while opening, and it reopens a closed
                // or broken connection before returning it.
                init();
                return dbcon;
            }
        }

        
        private static void dbcon_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            foreach (SqlError info in e.Errors)
            {
                string infomess = "";
                infomess += string.Format("{0}::{1} produced: '{2}' ", info.Server, info.Procedure, info.Message);
                Logging.LogMsg("InfoMessage(): " + infomess);
            }
        }

        /// <summary>
        /// Doubles each single quote, e.g. it's becomes it''s.
        /// </summary>
        private static string quoteReplace(string psString)
        {
            return psString.Replace("'", "''");
        }
        
        private static string _lasterror = "";
        private static bool HandlerSet = false;

        #region Error Reporting
        /// <summary>
        /// Only CRLF pairs become underscores, so a message holding a bare CR or LF can still span
        /// lines.
        /// </summary>
        public static void ReportError(string ermsg, Exception ee)
        {
            ReportError(ermsg + " caused (" + ee.GetType().Name + "): " + ee.Message.Replace("\r\n", "_") + "");
        }        
        /// <summary>
        /// sets Last Error messages to be used latter/debugging
        /// </summary>
        /// <param name="ermsg"></param>
        public static void ReportError(string ermsg)
        {
            // Overwrites the previous text, so only the latest error is kept.
            _lasterror = "Error: " + ermsg;
        }
        public static string LastError { get { return _lasterror; } }
        public static void ResetLastError()
        {
            _lasterror = "";
        }
        #endregion

        #region Proccess to determine if we are in House or not
        /* we have two pings that need to be successful, one to the inhouse server, and one
         * to the file server
         */


        static string GetFQDN()
        {
            // Appends the domain unless the host name already contains it: "pc1" with "corp.local"
            // gives "pc1.corp.local".
            string domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().HostName;
            string fqdn = "";
            if (!hostName.Contains(domainName))
                fqdn = hostName + "." + domainName;
            else // if were already fully qualified
                fqdn = hostName;
            return fqdn;
        }
        /// <summary>
        /// Pings with a 250 ms timeout, the name's ASCII bytes as payload, TTL 5 and don't-fragment
        /// set. Any exception, such as a name that does not resolve, counts as not reachable.
        /// </summary>
        private static bool CanSeeServer(string FullServerName)
        {
            System.Net.NetworkInformation.Ping Pinger = new System.Net.NetworkInformation.Ping();
            System.Net.NetworkInformation.PingReply reply = null;
            try
            {
                reply = Pinger.Send(FullServerName, 
                                            250, 
                                            System.Text.ASCIIEncoding.ASCII.GetBytes(FullServerName), 
                                            new System.Net.NetworkInformation.PingOptions(5, true)
                                        );
            }
            catch(Exception)
            {
            }
            Pinger.Dispose();
            return (reply != null) && (reply.Status == System.Net.NetworkInformation.IPStatus.Success);
        }
        public static bool AlwaysNOTInHouseOverride = false;
        /// <summary>
        /// Both pings always run, even when the override is set, so a call can take about 500 ms
        /// when neither host answers.
        /// </summary>
        public static bool isInHouse()
        {
            //case of a client computer
            bool inhouseserverup = CanSeeServer("gateway.corp.example");
            bool fileserverup = CanSeeServer("storage.example");
            bool canseestuff = !AlwaysNOTInHouseOverride;
            return inhouseserverup && fileserverup && canseestuff;
        }
        #endregion

    }
}
