/*
 * Keeps a running SHA-256 over downloaded bytes in a form that survives binary serialization, and
 * also offers MD5 comparisons between buffers and file contents. The live JSha is never
 * serialized, so PrepareHashObjectForSerialization must copy its state into serializedJSha before
 * the HashHelper is serialized. After deserialization the live hash is null. AddBytes,
 * FinalizeHashBytes, Clone and GetSha256String each rebuild it from the saved bytes on first use
 * and then clear those bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Calnevel.Downloader.Business.Properties;
using Calnevel.Downloader.Business.Utils;

namespace Calnevel.Downloader.Business.Utils {
  [Serializable]
    public class HashHelper {
    [NonSerialized()] private JSha sha;
    private byte[] serializedJSha;
    /// <summary>
    /// Counts the bytes passed to AddBytes. As a plain serialized field, it survives a save and
    /// restore.
    /// </summary>
    public long totalBytesAdded = 0;

    public HashHelper() {
      sha = new JSha();
      if ( sha != null ) {
        LogWrapper.Logger.Debug( "NEW JSha created... it is not null" );
      }
    }

    public void AddBytes(byte[] b) {
      try {
        if ( serializedJSha != null && sha == null ) {
            sha = JSha.InitFromSerializedBytes( this.serializedJSha );
      
            // The hash so far is finalized on a copy, so the log line leaves the live state open
            // for more data.
            JSha temp = sha.Clone();
            temp.FinalizeHash();
            string tempHash=GetHashStringFromHashBytes( temp.Hash );
            LogWrapper.Logger.Debug("sha was successfully instantiated from serialzied bytess.....  (add bytes) added bytes is " + this.totalBytesAdded.ToString() + " and temphash is " + tempHash + " and bytes added to hh is  " + this.totalBytesAdded.ToString() );
        

                    serializedJSha = null;
        }
        // The whole of b is hashed, so b must not be null.
        sha.WriteData( b, (uint)b.Length );
        this.totalBytesAdded += (uint)b.Length;
      } catch (Exception e) {
throw e;
      }
    }

    public void FinalizeHashBytes() {
      try {
        if ( this.sha == null )  {
            if ( this.serializedJSha != null ) {
                LogWrapper.Logger.Debug("SHA is NULL! which should happen here only very rarely..");
                this.sha = JSha.InitFromSerializedBytes( this.serializedJSha );

                LogWrapper.Logger.Debug("sha was successfully instantiated from serialized bytes.  added bytes is " + this.totalBytesAdded.ToString() + " and temphash is " + this.sha.GetHashValue()?.ToString() + " and bytes added to hh is  " + this.totalBytesAdded.ToString() );
                this.serializedJSha = null;
            } else {
                // With neither a live nor a saved state, there is nothing to finalize.
                throw new Exception("Sha is NULL! (and serializedJSha is null also)");
            }
        }
        this.sha.FinalizeHash();
      } catch ( Exception e ) {
        throw e;
      }
    }


    public void PrepareHashObjectForSerialization() {
      // Takes a snapshot of the current state. Later AddBytes calls do not update it, so call this
      // right before serializing.
      this.serializedJSha = this.sha.GetSerializedBytes();
    }

    public HashHelper Clone() {
      try {
        using (MemoryStream memorystream = new MemoryStream()) {
          BinaryFormatter binaryFormatter = new BinaryFormatter();
          // The round trip copies only the serialized fields, totalBytesAdded and serializedJSha,
          // into the new instance. Its live hash is set separately below.
          binaryFormatter.Serialize( memorystream, this );
          var serializedBytes = memorystream.ToArray();
          HashHelper hh = (HashHelper) binaryFormatter.Deserialize( new MemoryStream( serializedBytes ) );
          
          if (this.serializedJSha != null && this.sha == null) { //this is saved from last writechunk
            this.sha = JSha.InitFromSerializedBytes( this.serializedJSha );
            this.serializedJSha = null;
          } else if(this.sha == null) {
            // With no saved state either, this instance starts a fresh empty hash so the clone
            // step has something to copy.
            this.sha = new JSha();
          }
          

          // The copy gets its own JSha, so hashing or finalizing one of the two objects leaves the
          // other unchanged.
          hh.sha = this.sha.Clone();
          
          return hh;
        }
      } catch ( Exception ee ) {
        LogWrapper.Logger.Error( "Found exception in HH.Clone: " + ee );
      }
      // Any failure is logged and yields null.
      return null;
    }

    /// <summary>
    /// Compares length bytes taken from each offset by their MD5 hex strings. Offsets and length
    /// must fall inside the arrays, or ArraySegment throws.
    /// </summary>
    public static bool DoesMatch(byte[] b, int offsetB, byte[] c, int offsetC, int length) {
      string hashB = GetMd5HashOfData( new ArraySegment<byte>( b, offsetB, length ).ToArray() );
      string hashC = GetMd5HashOfData( new ArraySegment<byte>( c, offsetC, length ).ToArray() );
      return hashB.Equals( hashC );
    }

    /// <summary>
    /// Compares the first count bytes of b with count bytes read from file f at fileOffset, again
    /// by MD5. Any error, including a missing file, is logged and returns false.
    /// </summary>
    public static bool DoesMatch(byte[] b, FileInfo f, long fileOffset, int count) {
      string streamHash = GetMd5HashOfData( new ArraySegment<byte>( b, 0, count ).ToArray() );
      try {
        byte[] fileBytes = new byte[b.Length];
        string fileHash;
        using ( FileStream fs = new FileStream( f.FullName, FileMode.Open, FileAccess.Read ) ) {
          fs.Seek( fileOffset, SeekOrigin.Begin );
          fs.Read( fileBytes, 0, count );
        }
        fileHash = GetMd5HashOfData( new ArraySegment<byte>( fileBytes, 0, count ).ToArray() );
        return streamHash.Equals( fileHash );
      }
      catch ( FileNotFoundException err ) {
        LogWrapper.Logger.Error( err.ToString() );
      }
      catch ( Exception err ) {
        LogWrapper.Logger.Error( err.ToString() );
      }
      return false;
    }

    /// <summary>
    /// Feeds data to MD5 in 8192-byte blocks followed by an empty final block. The 16-byte digest
    /// becomes a 32-character lowercase hex string.
    /// </summary>
    public static string GetMd5HashOfData(byte[] data) {
      using ( MD5 md5Provider = MD5.Create() ) {
        byte[] buffer = new byte[8192];
        int length;
        using ( MemoryStream inputStream = new MemoryStream( data ) ) {
          while ( ( length = inputStream.Read( buffer, 0, buffer.Length ) ) > 0 ) {
            md5Provider.TransformBlock( buffer, 0, length, buffer, 0 );
          }
          md5Provider.TransformFinalBlock( buffer, 0, 0 );
          return GetByteString( md5Provider.Hash );
        }
      }
    }
    public static string GetHashStringFromHashBytes(byte[] data) {
      
          return GetByteString( data );
        
    }
    /// <summary>
    /// Writes two lowercase hex digits per byte, so { 0x0A, 0xFF } gives "0aff".
    /// </summary>
    private static string GetByteString(byte[] b) {
      string result = "";
      foreach ( byte bb in b ) {
        result += String.Format( "{0:x2}", bb );
      }
      return result;
    }

    /// <summary>
    /// State rebuilt from saved bytes is finalized here. When sha is already live, the hash value
    /// it holds is returned as is, so FinalizeHashBytes must run first.
    /// </summary>
    public string GetSha256String() {
      if ( this.sha == null )  {
        if ( this.serializedJSha != null ) {
            LogWrapper.Logger.Debug("SHA is NULL! which should happen here only very rarely or after a resume..");
            this.sha = JSha.InitFromSerializedBytes( this.serializedJSha );
            this.serializedJSha = null;
            this.sha.FinalizeHash();
        } else {
            LogWrapper.Logger.Debug("sha is null and serializedJSha bytes is also null...");
        }
      }
      return GetHashStringFromHashBytes( this.sha.Hash );

    }

  }
}
