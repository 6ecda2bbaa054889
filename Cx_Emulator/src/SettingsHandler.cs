/*
 * Reads and writes typed application settings, and a most-recent-first list of LiveView addresses,
 * in the current user's registry. Settings live under SOFTWARE\<company>\<title>\Settings, with
 * company and title taken from the executing assembly's attributes. Every typed read goes through
 * gHKCU to GetRegistryEntry, which falls back to a default when the value is absent or cannot be
 * converted. InitSettings records the executable's directory, then reads and writes back every
 * public static property that has both accessors, so missing registry values are created. Errors
 * are logged and turned into defaults or false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Reflection;

namespace NorvoRo.Cx_Emulator
{
    /// <summary>
    /// This class manages the settings available to the client.
    /// Adding a new setting should be very simple.
    /// 1) Add a public static property to the inner class Settings
    /// 2) Have its "get" call gHKCU<type>(key, value_to_read, default_value) to obtain this value
    /// 3) if you want to be able to set the value, add a "set" to the property and call sHKCU<type>(key, value_to_set, <some value>)
    /// </summary>
    public static class SettingsHandler 
    {

        /// <summary>
        /// This class holds the static properties that you have to modify to add more settings to this class
        /// </summary>
        public static class Settings
        {
            /// <summary>
            /// Read-only, so InitSettings never writes it; with nothing stored it returns
            /// Cx.MonitorConnection.MON_SOFTWARE_PORT.
            /// </summary>
            public static int ServerPortNumber { get { return gHKCU<int>(SettingsHandler.SettingsSubKey, "ServerPortNumber", Cx.MonitorConnection.MON_SOFTWARE_PORT); } }
            /// <summary>
            /// Stored as an integer and true only for exactly 1, so 0 or 2 give false. With nothing
            /// stored, the default 1 makes it true. Read-only, so never written at startup.
            /// </summary>
            public static bool AlwaysUseEmulatorTest { get { return gHKCU<int>(SettingsHandler.SettingsSubKey, "AlwaysUseEmulatorTest", 1) == 1; } }

            public static uint Max_Snap_Load
            {
                get
                {
                    // Clamped to 1..500 on read: a stored 0 returns 1 and a stored 1000 returns
                    // 500. The setter stores any value, but InitSettings reads and writes back, so
                    // an out-of-range value is replaced by the clamped one at startup.
                    uint retval = gHKCU<uint>(SettingsHandler.SettingsSubKey, "Max_Snap_Load", Emulator.Default_Max_Snap_Load);
                    if (retval < 1) { retval = 1; }
                    if (retval > 500) { retval = 500; }
                    return retval;
                }
                set { sHKCU<uint>(SettingsHandler.SettingsSubKey, "Max_Snap_Load", value); }
            }

            /// <summary>
            /// A stored value that is not already a ulong is parsed from its text; if that fails,
            /// Emulator.Default_NAND_Size_Bytes is returned.
            /// </summary>
            public static ulong NAND_Size_Bytes
            {
                get { return gHKCU<ulong>(SettingsHandler.SettingsSubKey, "NAND_Size_Bytes", Emulator.Default_NAND_Size_Bytes); }
                set { sHKCU<ulong>(SettingsHandler.SettingsSubKey, "NAND_Size_Bytes", value); }
            }
            /// <summary>
            /// Same read and write rules as NAND_Size_Bytes, with Emulator.Default_SD_Size_bytes as
            /// the fallback.
            /// </summary>
            public static ulong SD_Size_Bytes
            {
                get { return gHKCU<ulong>(SettingsHandler.SettingsSubKey, "SD_Size_Bytes", Emulator.Default_SD_Size_bytes); }
                set { sHKCU<ulong>(SettingsHandler.SettingsSubKey, "SD_Size_Bytes", value); }
            }
            public static int SysConfigVersion
            {
                get
                {
                    int retval = gHKCU<int>(SettingsHandler.SettingsSubKey, "SysConfigVersion", Emulator.Default_SysConfigVersion);
                    // Only an upper bound: a stored value above Emulator.Default_SysConfigVersion
                    // is capped to it, while smaller or negative values pass through unchanged.
                    if (retval > Emulator.Default_SysConfigVersion) retval = Emulator.Default_SysConfigVersion;
                    return retval;
                }
                set
                {
                    sHKCU<int>(SettingsHandler.SettingsSubKey, "SysConfigVersion", value);
                }
            }
            public static string StartupSiteID
            {
                get { return gHKCU<string>(SettingsHandler.SettingsSubKey, "StartupSiteID", Emulator.Default_StartupSiteID); }
                set { sHKCU<string>(SettingsHandler.SettingsSubKey, "StartupSiteID", value); }
            }

            public static bool PersistentConfigs
            {
                // A stored string such as "True" or "false" is accepted through bool.TryParse; a
                // stored number such as 1 fails that parse and yields the default.
                get { return gHKCU<bool>(SettingsHandler.SettingsSubKey, "PersistentConfigs", Emulator.Default_PersistentConfigs); }
                set { sHKCU<bool>(SettingsHandler.SettingsSubKey, "PersistentConfigs", value); }
            }

            /// <summary>
            /// A stored value that is not a float is parsed with float.TryParse; on failure the
            /// default is returned.
            /// </summary>
            public static float AmbientTemperature
            {
                get { return gHKCU<float>(SettingsHandler.SettingsSubKey, "AmbientTemperature", Emulator.Default_AmbientTemperature); }
                set { sHKCU<float>(SettingsHandler.SettingsSubKey, "AmbientTemperature", value); }
            }
            public static float AmbientHumidity
            {
                get { return gHKCU<float>(SettingsHandler.SettingsSubKey, "AmbientHumidity", Emulator.Default_AmbientHumidity); }
                set { sHKCU<float>(SettingsHandler.SettingsSubKey, "AmbientHumidity", value); }
            }

        }

        #region LiveView_IPAddress
        /// <summary>
        /// Full path including the hive, as Registry.GetValue and SetValue need. It names the same
        /// key the LiveView methods below address without the trailing backslash.
        /// </summary>
        const string liveviewKeyName = @"HKEY_CURRENT_USER\Software\Rx Monitoring Svc.\LiveView\";

        private static string __LiveViewIP
        {
            get
            {
                return GetRegistryEntry<string>(liveviewKeyName, "LastSystem", "127.0.0.1");
            }
            set
            {
                SetRegistryEntry<string>(liveviewKeyName, "LastSystem", value);
            }
        }

        /// <summary>
        /// Returns the stored addresses ordered by value name and skips empty ones. An absent
        /// IPAddrlist subkey gives an empty list.
        /// </summary>
        public static List<string> GetLiveViewIPAddrList()
        {
            List<string> result = new List<string>();
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Rx Monitoring Svc.\LiveView\IPAddrlist");
            if (key != null)
            {
                string[] valueNames = key.GetValueNames();
                // SetLiveViewIPAddrList writes names with a two-digit index, so sorting them
                // restores the saved order, e.g. IPAddr_02 before IPAddr_10.
                Array.Sort(valueNames);
                for (int i = 0; i < valueNames.Length; i++)
                {
                    string val = key.GetValue(valueNames[i], "").ToString();
                    if (!String.IsNullOrEmpty(val)) { result.Add(val); }
                }
                key.Close();
            }
            return result;
        }

        public static void SetLiveViewIPAddrList(List<string> ipaddrlist)
        {
            // An empty list returns at once and leaves the list already stored untouched.
            if (ipaddrlist.Count == 0) { return; }

            // OpenSubKey does not create the key; if IPAddrlist is absent, key is null and nothing
            // is written.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Rx Monitoring Svc.\LiveView\IPAddrlist", true); // true means 'writable'
            if (key != null)
            {
                string[] valueNames = key.GetValueNames();
                // All old values are deleted first, so entries from a longer earlier list do not
                // remain. The false argument stops a name that has already vanished from raising
                // an error.
                foreach (string valuename in valueNames) { key.DeleteValue(valuename, false); }

                for (int i = 0; i < ipaddrlist.Count; i++)
                {
                    // The first entry becomes IPAddr_00, the third IPAddr_02.
                    key.SetValue("IPAddr_" + i.ToString("00"), ipaddrlist[i]);
                }

                key.Close();
            }
        }


        /// <summary>
        /// Registry.GetValue returns null when the key is absent, so ToString throws and the catch
        /// leaves defaultvalue; any other read error ends the same way.
        /// </summary>
        public static string GetLiveViewRegistryIPAddress(string defaultvalue)
        {
            string s = defaultvalue;
            try
            {
                s = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Rx Monitoring Svc.\LiveView", "LastSystem", defaultvalue).ToString();
            }
            catch (Exception) { }
            return s;
        }
        /// <summary>
        /// Saves the trimmed address as both LastSystem and ConnectSelectedMonID, then moves it to
        /// the front of the stored list. Returns true only when every step ran without an
        /// exception; a null ipaddy fails at Trim and returns false.
        /// </summary>
        public static bool SetLiveViewRegistryIPAddress(string ipaddy)
        {
            bool retval = false;
            try
            {
                ipaddy = ipaddy.Trim();
                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Rx Monitoring Svc.\LiveView", "LastSystem", ipaddy);

                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Rx Monitoring Svc.\LiveView", "ConnectSelectedMonID", ipaddy);

                // save to ipaddrlist
                List<string> iplist = GetLiveViewIPAddrList();
                // Removing before inserting keeps one copy and puts it first: with [A, B, C],
                // saving B gives [B, A, C].
                if (iplist.Contains(ipaddy)) { iplist.Remove(ipaddy); }
                iplist.Insert(0, ipaddy);
                SetLiveViewIPAddrList(iplist);

                retval = true;
            }
            catch (Exception)
            {
            }
            return retval;
        }

        #endregion
        #region Application Directories

        /// <summary>
        /// Relative to HKEY_CURRENT_USER; gHKCU and sHKCU add the hive prefix.
        /// </summary>
        private static string SettingsSubKey
        {
            get
            {
                return ApplicationSoftwareKey + "\\Settings";
            }
        }

        /// <summary>
        /// Rebuilt on each access from the executing assembly's AssemblyTitle and AssemblyCompany
        /// attributes. Either one that is missing keeps its built-in fallback, giving
        /// SOFTWARE\&lt;company&gt;\&lt;title&gt;.
        /// </summary>
        private static string ApplicationSoftwareKey
        {
            get
            {
                string topKey = "SOFTWARE\\";
                // rip the Company and Title from the assembly
                string Company = "Rx Monitoring Services";
                string Application = "Cx_Emulator";
                Assembly assem = Assembly.GetExecutingAssembly();
                foreach (Attribute attrbt in assem.GetCustomAttributes(true))
                {
                    if (attrbt is AssemblyTitleAttribute) Application = (attrbt as AssemblyTitleAttribute).Title;
                    if (attrbt is AssemblyCompanyAttribute) Company = (attrbt as AssemblyCompanyAttribute).Company;
                }

                string retval = topKey + Company + "\\" + Application;

                return retval;
            }
        }
        /// <summary>
        /// The location where the server was installed (from the registry)
        /// </summary>
        public static string InstallDirectory
        {
            get
            {
                const string key = "InstallDirectory";
                // Read-only, returning an empty string when absent; nothing in this class writes
                // it.
                return gHKCU<string>(SettingsHandler.ApplicationSoftwareKey, key, "");
            }
        }

        /// <summary>
        /// The location where this s/w should log activities
        /// </summary>
        public static string LogsDirectory
        {
            get
            {
                const string key = "LogsDirectory";
                // The default is the working directory at the moment of reading. Because the
                // property also has a setter, InitSettings writes that default into the registry
                // when no value exists, fixing it to the working directory of that startup.
                return SettingsHandler.gHKCU<string>(SettingsHandler.ApplicationSoftwareKey, key, Environment.CurrentDirectory);
            }
            set
            {
                const string key = "LogsDirectory";
                SettingsHandler.sHKCU<string>(SettingsHandler.ApplicationSoftwareKey, key, value);
            }
        }

        /// <summary>
        /// The last location where this s/w was run
        /// Please not that we NEVER USE this within the Cx_Emulator application. This value is actually used by the TOM. 
        /// We set the value here, but should never use the value.
        /// </summary>
        public static string LastRunDirectory
        {
            get
            {
                return gHKCU<string>(SettingsHandler.ApplicationSoftwareKey, "LastRunDirectory", "");
            }
            // UpdateExeLocation sets this during InitSettings, and the write-back that follows
            // stores the same value again.
            set
            {
                sHKCU<string>(SettingsHandler.ApplicationSoftwareKey, "LastRunDirectory", value);
            }
        }

        /// <summary>
        /// Stores the directory holding assembly a in LastRunDirectory.
        /// </summary>
        private static void UpdateExeLocation(Assembly a)
        {
            // take the assembly (hopefully the "main" assembly) and get its location
            Uri uri;
            bool bOk = Uri.TryCreate(a.CodeBase, UriKind.RelativeOrAbsolute, out uri);
            string finalLoc = "";
            if (bOk)
            {
                finalLoc = Path.GetFullPath(uri.LocalPath);
            }
            else
            {
                // Used only when CodeBase cannot be parsed: Location, or c:\ when Location is
                // empty.
                string location = a != null ? (string.IsNullOrEmpty(a.Location) ? @"c:\" : a.Location) : @"c:\";
                finalLoc = Path.GetFullPath(location);
            }

            // we want the directory name, whether the "last run" was .net or the .exe
            finalLoc = Path.GetDirectoryName(finalLoc);

            SettingsHandler.LastRunDirectory = finalLoc;
        }

        #endregion 
        #region Initialization

        /// <summary>
        /// This method is called by the Main() method as the very first thing it does before loading any forms etc.
        /// 
        /// It records the location of the executable, then calls ForcePopulate() and ForcePopulateChildClasses().
        /// 
        /// These reflect all of the public static properties of this class and its nested classes and, for each one
        /// that has both a "get" and a "set", read the value and write it back, to ensure the registry values all exist. 
        /// </summary>
        public static void InitSettings(Assembly a)
        {
            UpdateExeLocation(a);
            ForcePopulate();
            ForcePopulateChildClasses();
        }

        public static void ForcePopulate()
        {
            // This method's declaring type is SettingsHandler, so only its own public static
            // properties are processed here, not those of the nested Settings class.
            MethodBase mb = MethodInfo.GetCurrentMethod();
            Type settingsType = mb.DeclaringType;
            GetSetProperties(settingsType);
        }

        public static void ForcePopulateChildClasses()
        {
            MethodBase mb = MethodInfo.GetCurrentMethod();
            Type settingsType = mb.DeclaringType;
            // GetNestedTypes without flags returns public nested types only, which reaches
            // Settings.
            Type[] childtypes = settingsType.GetNestedTypes();
            foreach (Type tc in childtypes) { GetSetProperties(tc); }
        }

        private static void GetSetProperties(Type settingsType)
        {
            // DeclaredOnly with Public and Static picks public static properties declared on this
            // exact type; private ones such as __LiveViewIP are excluded.
            PropertyInfo[] properties = settingsType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static);
            foreach (PropertyInfo pi in properties)
            {
                object Getter = pi.GetGetMethod();
                object Setter = pi.GetSetMethod();
                // GetGetMethod and GetSetMethod return public accessors only, so read-only
                // properties such as ServerPortNumber and InstallDirectory are skipped.
                if (Getter != null && Setter != null)
                {
                    // The getter returns the stored value or its default after any clamping.
                    // Writing that back creates a missing value, or replaces an out-of-range or
                    // unparsable one, with what the getter returned.
                    object value = pi.GetValue(null, null);
                    pi.SetValue(null, value, null);
                }
            }
        }
        #endregion 
        #region Registry HKCU access

        /// <summary>
        /// Prepends the HKEY_CURRENT_USER hive so key can be a relative path such as
        /// SettingsSubKey.
        /// </summary>
        private static bool sHKCU<T>(string key, string valueName, T data)
        {
            return SetRegistryEntry<T>(@"HKEY_CURRENT_USER\" + key, valueName, data);
        }

        /// <summary>
        /// Read counterpart of sHKCU; DefaultValue is returned whenever GetRegistryEntry cannot
        /// produce a T.
        /// </summary>
        private static T gHKCU<T>(string key, string valueName, T DefaultValue)
        {
            return GetRegistryEntry<T>(@"HKEY_CURRENT_USER\" + key, valueName, DefaultValue);
        }

        #endregion 
        #region LOCAL_MACHINE Registry
        /// <summary>
        /// Registry.SetValue creates the key if needed; any exception is logged and reported as
        /// false instead of being thrown.
        /// </summary>
        private static bool SetRegistryEntry<T>(string key, string valueName, T data)
        {
            bool retval = false;
            try
            {
                Registry.SetValue(key, valueName, data);
                retval = true;
            }
            catch (Exception ee)
            {
                LogHandler.LogError("SetRegistryString<" + typeof(T).Name + ">('" + valueName + "','" + (data != null ? data.ToString() : null) + "')", ee);
            }
            return retval;
        }

        private static T GetRegistryEntry<T>(string key, string valueName, T DefaultValue)
        {
            T retval = DefaultValue;
            try
            {
                // Registry.GetValue returns null if the key is absent, and DefaultValue if only
                // the value name is absent.
                object o = Registry.GetValue(key, valueName, (object)DefaultValue);
                if (o == null)
                {
                    retval = DefaultValue;
                }
                else if (o.GetType() == typeof(T))
                {
                    // An exact type match is cast directly, e.g. a string value read with T =
                    // string.
                    retval = (T)o;
                }
                else if (typeof(T) == typeof(bool))
                {
                    bool _tmp;
                    // Otherwise the value is parsed from its text for bool and the numeric types
                    // listed; a failed parse, or any T not listed, keeps DefaultValue.
                    if (bool.TryParse(o.ToString(), out _tmp)) retval = (T)(object)_tmp;
                }
                else if (typeof(T) == typeof(Int32))
                {
                    int _tmp;
                    if (Int32.TryParse(o.ToString(), out _tmp)) retval = (T)(object)_tmp;
                }
                else if (typeof(T) == typeof(Int64))
                {
                    Int64 _tmp;
                    if (Int64.TryParse(o.ToString(), out _tmp)) retval = (T)(object)_tmp;
                }
                else if (typeof(T) == typeof(uint))
                {
                    uint _tmp;
                    if (uint.TryParse(o.ToString(), out _tmp)) retval = (T)(object)_tmp;
                }
                else if (typeof(T) == typeof(UInt64))
                {
                    UInt64 _tmp;
                    if (UInt64.TryParse(o.ToString(), out _tmp)) retval = (T)(object)_tmp;
                }
                else if (typeof(T) == typeof(double))
                {
                    double _tmp;
                    if (Double.TryParse(o.ToString(), out _tmp)) retval = (T)(object)_tmp;
                }
                else if (typeof(T) == typeof(float))
                {
                    float _tmp;
                    if (float.TryParse(o.ToString(), out _tmp)) retval = (T)(object)_tmp;
                }
            }
            catch (Exception ee)
            {
                // On any exception the error is logged and DefaultValue is returned.
                Logging.LogError("GetRegistryEntry<" + typeof(T).Name + ">('" + key + "','" + valueName + "')", ee);
            }
            return retval;
        }

        #endregion
    }
}
