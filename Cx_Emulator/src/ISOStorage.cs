/*
 * Keeps byte files in a single per-user, per-domain, per-assembly isolated storage store, which
 * each method opens and disposes on its own. Names go through Path.GetFileName, so every file sits
 * at the store root. A static lock serializes file listing, reading, writing and clearing within
 * the process. Read failures are swallowed and give an empty array, while write and clear failures
 * propagate to the caller.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using NorvoRo;

namespace NorvoRo.Cx_Emulator
{
  public static class ISOStorage
  {
    /// <summary>
    /// Shared by the listing, clear, read and write methods, so a clear cannot interleave with a
    /// read or write in this process.
    /// </summary>
    private static object ISO_LOCK_OBJ = new object();

    //-----------------------------
    public static string GetRealPath()
    {
      string rPath = "";
      using( IsolatedStorageFile f = IsolatedStorageFile.GetStore( IsolatedStorageScope.User
                                          | IsolatedStorageScope.Domain
                                          | IsolatedStorageScope.Assembly, null, null ) )
      {
        // Reads the non-public instance field m_RootDir by reflection; if the field is absent,
        // GetField yields null, the dereference throws, and the error is logged and "" returned.
        try
        {
          Type it = f.GetType();
          FieldInfo fi = it.GetField("m_RootDir", BindingFlags.NonPublic | BindingFlags.Instance);
          rPath = fi.GetValue( f )?.ToString() ?? "";
        }
        catch( Exception esx ) { Logging.LogError("GetRealPath()", esx); }
      }
      return rPath;
    }

    //-----------------------------
    public static string[] ISO_FILENAMES
    {
      get
      {
        string[] files = new string[0];

        using( IsolatedStorageFile f = IsolatedStorageFile.GetStore( IsolatedStorageScope.User
                                            | IsolatedStorageScope.Domain
                                            | IsolatedStorageScope.Assembly, null, null ) )
        {
          // Lists only files at the store root, not subdirectories or their contents.
          lock( ISO_LOCK_OBJ )
            files = f.GetFileNames( "*" );
        }
        return files;
      }
    }

    //-----------------------------
    public static bool ClearISOStorage()
    {
      bool res = false;
      using( IsolatedStorageFile f = IsolatedStorageFile.GetStore( IsolatedStorageScope.User 
                                          | IsolatedStorageScope.Domain
                                          | IsolatedStorageScope.Assembly, null, null) )
      {
        // The lock covers both the listing and the deletes, so no write can add a file midway;
        // directories are left in place.
        lock( ISO_LOCK_OBJ )
        {
          string[] filenames = f.GetFileNames( "*" );
          foreach( string s in filenames )
            f.DeleteFile( s );
          res = true;
        }
      }

      return res;
    }

    //-----------------------------
    public static byte[] ReadISOFile( string NameOfFile )
    {
      byte[] payload = new byte[0];

      // Strips any directory part, so "a/b/save.bin" reads "save.bin" from the store root.
      string s = Path.GetFileName( NameOfFile );
      try
      {
        using( IsolatedStorageFile f = IsolatedStorageFile.GetStore( IsolatedStorageScope.User
                                           | IsolatedStorageScope.Domain
                                           | IsolatedStorageScope.Assembly, null, null) )
        {
          lock( ISO_LOCK_OBJ )
          {
            using( IsolatedStorageFileStream iFileStream = new IsolatedStorageFileStream( s, FileMode.Open, FileAccess.Read, f ) )
            {
              // Sized from the stream length up front, then filled in a loop because one Read call
              // may return fewer bytes than asked.
              payload = new byte[iFileStream.Length];
              int read = 0;
              while( read < payload.Length )
              {
                int r = iFileStream.Read( payload, read, payload.Length - read );
                read += r;
              }
            }
          }
        }
      }
      catch( Exception )
      {
      }

      return payload;
    }
    
    //-----------------------------
    public static bool WriteISOFile( string NameOfFile, byte[] payload )
    {
      bool res = false;
      // A null payload writes nothing and returns false.
      if( payload != null )
      {
        string s = Path.GetFileName( NameOfFile );
        using( IsolatedStorageFile f = IsolatedStorageFile.GetStore( IsolatedStorageScope.User
                                            | IsolatedStorageScope.Domain
                                            | IsolatedStorageScope.Assembly, null, null) )
        {
          lock( ISO_LOCK_OBJ )
          {
            // FileMode.Create replaces an existing file of the same name, so a shorter payload
            // leaves no old bytes behind.
            using( IsolatedStorageFileStream iFileStream = new IsolatedStorageFileStream( s, FileMode.Create, f ) )
            {
              iFileStream.Write( payload, 0, payload.Length );
              res = true;
            }
          }
        }
      }
      return res;
    }

    //-----------------------------
    private static string FormatByteSize( ulong value )
    {
      string result = "";
      string[] units = new string[]{ "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB" };
      double v = value;
      int p = 0;
      // Divides by 1024 until under 1024, counting steps: 1536 gives v = 1.5, p = 1, shown as
      // "1.50KB" under the "N" format.
      while( v >= 1024 )
      {
        v /= 1024;
        p += 1;
      }
      // The bracketed form is used only if p passes the eight named units.
      result = v.ToString( "N" ) + ( p < units.Length ? units[p] : ("(*1024*"+p.ToString()+")") );

      return result;
    }

    //-----------------------------
    private static void ISO_Storage()
    {
      using( IsolatedStorageFile f = IsolatedStorageFile.GetStore( IsolatedStorageScope.User
                                          | IsolatedStorageScope.Domain
                                          | IsolatedStorageScope.Assembly, null, null) )
      {
        string[] dirlist = f.GetDirectoryNames( "*" );
        string[] filelist = f.GetFileNames( "*" );
        string UsedStorageSpace = FormatByteSize( (ulong)(f.UsedSize + 24) );
        string AllocatedStorageSpace = FormatByteSize( (ulong)(f.Quota) );
        IsolatedStorageScope curScope = f.Scope;
      }
    }
  }
}
