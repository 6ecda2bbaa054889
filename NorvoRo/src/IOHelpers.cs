/*
 * Static file and process helpers: existence checks, whole-file reads into a string or a byte
 * array, launching an external program, and extracting selected entries from a zip archive into a
 * fixed temp folder. Both read methods check isFileAndNotDirectory first and return an empty
 * result instead of throwing when the path is missing or is a directory. ExtractZipFileToTemp
 * deletes and recreates the same temp subfolder on every call, so files from an earlier extraction
 * do not survive.
 */
using System;
using System.IO;
using C1.C1Zip;
using System.Diagnostics;

namespace NorvoRo
{
    public static class IOHelpers
    {
        [Obsolete("This CONST is not to be used anymore")]
        const string PDFDirectory = "\\\\storage.example\\Documentation\\Calibration_Sheets\\";
        public const string CalibrationCertificatesBaseDir = "\\\\storage.example\\Documentation\\Calibration_Sheets\\";
        /// <summary>
        /// returns TRUE only if the passed in parameter is a file and not a directory
        /// </summary>
        /// <param name="locationstr">directory/file location (if its a string)</param>
        /// <returns></returns>
        public static bool isFileAndNotDirectory(string locationstr)
        {
            bool fileexists = File.Exists(locationstr);
            bool directexists = Directory.Exists(locationstr);
            // Returns false both for a missing path and for a path that exists as a directory.
            return (fileexists && !directexists);           
        }

        /// <summary>
        /// read an entire file into a string
        /// </summary>
        /// <param name="Filename">The file to read</param>
        /// <returns>the entire contents of the file</returns>
        public static string ReadWholeFileToString(string Filename)
        {
            string wholefile = "";
            if (isFileAndNotDirectory(Filename))
            {
                using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                {
                    // StreamReader's default encoding handling applies: UTF-8 unless a byte-order
                    // mark says otherwise.
                    StreamReader ts = new StreamReader(fs);
                    wholefile = ts.ReadToEnd();
                }
            }
            return wholefile;
        }
        /// <summary>
        /// read an entire file into a byte array
        /// </summary>
        /// <param name="Filename">The file to read</param>
        /// <returns>the entire contents of the file</returns>
        public static byte[] ReadWholeFile(string Filename)
        {
            byte[] wholefile = new byte[0];
            if (isFileAndNotDirectory(Filename))
            {
                using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                {
                    // The buffer is sized to the file length up front and filled by a single Read
                    // call. A short read is reported through SomethingWentWrong, but the partly
                    // filled array is still returned.
                    wholefile = new byte[fs.Length];
                    int readdlength = fs.Read(wholefile, 0, wholefile.Length);
                    if (readdlength != wholefile.Length)
                    {
                        Helpers.Helpers.SomethingWentWrong("IOHelpers.ReadWholeFile", "Didn't read in the desired length");
                    }
                }
            }
            return wholefile;
        }

        public static bool LaunchProcess(string cmd, string arguments, int? IdleTime)
        {
            bool sucessfulopen = false;
            try
            {
                // A null IdleTime defaults to 3000 ms. For example, LaunchProcess(cmd, args, null)
                // waits up to 3 s for the new process to become idle.
                int waittime = IdleTime.HasValue ? IdleTime.Value : 3000;
                Process p = Process.Start(cmd, arguments);
                // Success is set as soon as Process.Start returns. The result is therefore true
                // even if the idle wait below times out or throws, and exceptions from either step
                // are swallowed.
                sucessfulopen = true;
                bool idled = p.WaitForInputIdle(waittime);
                if (idled)
                {
                    //something happended
                }
            }
            catch (Exception)
            {
            }
            return sucessfulopen;
        }

        /// <summary>
        /// extracts the zip file to the temp directrory, only extracts the EVENT.LGD, per* and hf* files
        /// </summary>
        public static bool ExtractZipFileToTemp(string ZipFileName)
        {
            bool suceess = false;
            if (File.Exists(ZipFileName) && C1ZipFile.IsZipFile(ZipFileName))
            {
                string folder = "NorvoRo";
                string basetemp = Path.GetTempPath();
                string extractfolder = Path.Combine(basetemp,folder);
                // The folder is deleted recursively and then recreated, which clears out files
                // from any earlier extraction.
                if (Directory.Exists(extractfolder)) Directory.Delete(extractfolder, true);
                Directory.CreateDirectory(extractfolder);
                if (Directory.Exists(extractfolder))
                {
                    C1ZipFile zipFile = new C1ZipFile(ZipFileName);
                    string rxcapturefilename;
                    foreach (C1ZipEntry entry in zipFile.Entries)
                    {
                        rxcapturefilename = Path.GetFileName(entry.FileName);
                        // Only the event log sets success, so a zip holding only per* and hf*
                        // entries still returns false even though those entries are extracted.
                        // Matching uses the file name without its archive path, so entries from
                        // subfolders land flat in the temp folder.
                        if (rxcapturefilename.Equals("Event.lgd", StringComparison.InvariantCultureIgnoreCase))
                        {
                            entry.Extract(Path.Combine(extractfolder, rxcapturefilename));
                            suceess = true;
                        }
                        else if (rxcapturefilename.StartsWith("per", StringComparison.InvariantCultureIgnoreCase))
                        {
                            entry.Extract(Path.Combine(extractfolder, rxcapturefilename));
                        }
                        else if (rxcapturefilename.StartsWith("hf", StringComparison.InvariantCultureIgnoreCase))
                        {
                            entry.Extract(Path.Combine(extractfolder, rxcapturefilename));
                        }
                    }
                }
            }
            return suceess;
        }
    }
}
