// Stand-in for ComponentOne's C1.C1Zip (a commercial zip library that no registry serves).
// Only the members that NorvoRo calls; the work is handed on to System.IO.Compression.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace C1.C1Zip
{
    public class C1ZipFile
    {
        readonly ZipArchive _archive;
        readonly Dictionary<string, uint> _crcs;

        /// <summary>Opens an existing zip file for reading</summary>
        public C1ZipFile(string fileName)
        {
            byte[] data = File.ReadAllBytes(fileName);
            _crcs = ReadCentralDirectoryCrcs(data);
            _archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            Entries = new C1ZipEntryCollection(this);
        }

        public C1ZipEntryCollection Entries { get; private set; }
        internal ZipArchive Archive { get { return _archive; } }
        internal uint StoredCrc(string name) { uint crc; return _crcs.TryGetValue(name, out crc) ? crc : 0; }

        public static bool IsZipFile(string fileName)
        {
            try
            {
                using (FileStream fs = File.OpenRead(fileName))
                {
                    byte[] sig = new byte[4];
                    return fs.Read(sig, 0, 4) == 4 && BitConverter.ToUInt32(sig, 0) == 0x04034b50;
                }
            }
            catch (IOException) { return false; }
        }

        public void Close()
        {
            _archive.Dispose();
        }

        /// <summary>CRC-32 of every entry as the central directory records it</summary>
        static Dictionary<string, uint> ReadCentralDirectoryCrcs(byte[] data)
        {
            Dictionary<string, uint> retval = new Dictionary<string, uint>();
            int eocd = data.Length - 22;
            while (eocd >= 0 && BitConverter.ToUInt32(data, eocd) != 0x06054b50)
                eocd--;
            if (eocd < 0)
                return retval;
            int count = BitConverter.ToUInt16(data, eocd + 10);
            int idx = (int)BitConverter.ToUInt32(data, eocd + 16);
            for (int i = 0; i < count && idx + 46 <= data.Length && BitConverter.ToUInt32(data, idx) == 0x02014b50; i++)
            {
                int nameLen = BitConverter.ToUInt16(data, idx + 28);
                string name = Encoding.UTF8.GetString(data, idx + 46, nameLen);
                retval[name] = BitConverter.ToUInt32(data, idx + 16);
                idx += 46 + nameLen + BitConverter.ToUInt16(data, idx + 30) + BitConverter.ToUInt16(data, idx + 32);
            }
            return retval;
        }
    }

    public class C1ZipEntryCollection : IEnumerable<C1ZipEntry>
    {
        readonly List<C1ZipEntry> _entries = new List<C1ZipEntry>();

        internal C1ZipEntryCollection(C1ZipFile owner)
        {
            foreach (ZipArchiveEntry e in owner.Archive.Entries)
                _entries.Add(new C1ZipEntry(owner, e));
        }

        public int Count { get { return _entries.Count; } }
        public C1ZipEntry this[int index] { get { return _entries[index]; } }

        /// <summary>Extracts every entry below path, keeping the folders of the zip and overwriting files</summary>
        public void ExtractFolder(string path)
        {
            foreach (C1ZipEntry e in _entries)
            {
                if (e.FileName.EndsWith("/"))
                    continue;
                string dest = Path.Combine(path, e.FileName.Replace('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                e.Extract(dest);
            }
        }

        public IEnumerator<C1ZipEntry> GetEnumerator() { return _entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class C1ZipEntry
    {
        readonly C1ZipFile _owner;
        readonly ZipArchiveEntry _entry;

        internal C1ZipEntry(C1ZipFile owner, ZipArchiveEntry entry)
        {
            _owner = owner;
            _entry = entry;
        }

        /// <summary>Name including any folder inside the zip</summary>
        public string FileName { get { return _entry.FullName; } }
        public long SizeCompressed { get { return _entry.CompressedLength; } }
        public long SizeUncompressed { get { return _entry.Length; } }
        public DateTime Date { get { return _entry.LastWriteTime.DateTime; } }

        public Stream OpenReader()
        {
            return _entry.Open();
        }

        public void Extract(string destFile)
        {
            using (Stream src = _entry.Open())
            using (FileStream dst = File.Create(destFile))
                src.CopyTo(dst);
        }

        /// <summary>Decompresses the entry and compares its CRC-32 with the stored one</summary>
        public bool CheckCRC32()
        {
            try
            {
                uint crc = 0xFFFFFFFF;
                byte[] buffer = new byte[8192];
                using (Stream s = _entry.Open())
                {
                    int n;
                    while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                        for (int i = 0; i < n; i++)
                        {
                            crc ^= buffer[i];
                            for (int k = 0; k < 8; k++)
                                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                        }
                }
                return ~crc == _owner.StoredCrc(_entry.FullName);
            }
            catch (InvalidDataException) { return false; }
        }
    }
}
