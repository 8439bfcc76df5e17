/*
 * Keeps a running SHA-256 over bytes fed in that can survive binary serialization, and offers
 * static MD5-based comparisons of byte blocks against memory or a file. The live JSha is not
 * serialized, so PrepareHashObjectForSerialization must copy its state into serializedJSha before
 * a HashHelper is serialized. After deserialization sha is null, and the instance methods rebuild
 * it from serializedJSha on first use and then clear those bytes.
 */
using System;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.IO;


namespace Calnevel.Downloader.Business.Utils
{

    
    [Serializable()]
    public class HashHelper
    {

        /// <summary>
        /// Left out of BinaryFormatter output, so only serializedJSha and totalBytesAdded are
        /// written.
        /// </summary>
        [NonSerialized()]
        JSha sha = null;
        /// <summary>
        /// Set by PrepareHashObjectForSerialization and cleared once sha has been rebuilt from it.
        /// </summary>
        private byte[] serializedJSha = null;
        public long totalBytesAdded =0;

        public HashHelper()
        {
            sha = new JSha();
            if (sha!=null)
            {
                LogWrapper.Logger.Debug("NEW JSha created... it is not null");
            }
        }

        public void AddBytes(byte[] b)
        {
            try
            {
               
                // Rebuilds only when sha is missing, as after deserialization. One of sha or
                // serializedJSha must be set before this is called.
                if (serializedJSha!=null &&  sha==null)
                {
                 sha = JSha.InitFromSerializedBytes(serializedJSha); 
                    // The intermediate hash is logged from a finalized clone, so the live sha
                    // stays open for more data.
                    JSha temp = sha.Clone();
                    temp.FinalizeHash();
                    LogWrapper.Logger.Debug(
                        "sha was successfully instantiated from serialzied bytess.....  (add bytes) added bytes is " +totalBytesAdded + " and temphash is " + GetHashStringFromHashBytes(temp.Hash) + " and bytes added to hh is  " +
                        totalBytesAdded);

                    serializedJSha = null;
                  
                }

                sha.WriteData(b, (uint)b.Length);

                // The count is increased only after the write succeeds, and it includes bytes
                // added before a save.
                totalBytesAdded += b.Length;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void FinalizeHashBytes()
        {
            
            try
            {
              
                // With neither a live sha nor saved bytes there is no state to finalize, so an
                // exception is thrown.
                if (sha == null)
                {
                    if (serializedJSha !=null )
                    {

                        LogWrapper.Logger.Debug("SHA is NULL! which should happen here only very rarely..");
                        sha = JSha.InitFromSerializedBytes(serializedJSha);
                       
                        LogWrapper.Logger.Debug("sha was successfully instantiated from serialized bytes.  added bytes is " + totalBytesAdded + " and temphash is " + sha.GetHashValue() +
                            " and bytes added to hh is  "+ totalBytesAdded);
                       
                        serializedJSha = null;
                    }
                    else
                    {
                        throw new Exception("Sha is NULL! (and serializedJSha is null also)");
                    }
                 
                }

                sha.FinalizeHash();

            }
            catch (Exception e)
            {
               
                throw e;
            }
        }

        public void PrepareHashObjectForSerialization()
        {
          
            // Needs a live sha. The BinaryFormatter skips sha itself, so the state saved here is
            // the only part of the hash that is written.
            serializedJSha = sha.GetSerializedBytes();
        }

 
        public HashHelper Clone()
        {
            try
            {
                // The round trip copies totalBytesAdded and serializedJSha as they are before the
                // rebuild below. The copy then gets its own JSha.Clone, so later writes to either
                // helper leave the other unchanged. Any failure is logged and gives null.
                using (var ms = new MemoryStream())
                {
                    var binaryFormatter = new BinaryFormatter();

                    binaryFormatter.Serialize(ms, this);
                    var outputBytes = ms.ToArray();

                    var copyHH =
                        (HashHelper)
                            binaryFormatter.Deserialize(new MemoryStream(outputBytes));
                   

                    // Restores the original's sha from the saved bytes when it has been
                    // deserialized but not used yet.
                    if (serializedJSha != null && sha == null)
                    {
                        sha = JSha.InitFromSerializedBytes(serializedJSha);
                        serializedJSha = null;
                    
                  }
                    else if (sha == null)
                    {
                        sha=new JSha();
                    }

                    copyHH.sha = sha.Clone();
                    return copyHH;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Found exception in HH.Clone: " +e);
            }
            return null;
        }

        public static bool DoesMatch(byte[] b1, int offsetB, byte[] b2, int offsetC,int length)
        {
           
            // Each array must hold length bytes from its offset, or ArraySegment throws. Equality
            // is decided by comparing the MD5 hex strings of the two copies.
            var hashOfClientData=GetMd5HashOfData(new ArraySegment<byte>(b1, offsetB, length).ToArray());
            var hashOfServerData = GetMd5HashOfData(new ArraySegment<byte>(b2, offsetC, length).ToArray());

            return hashOfClientData.Equals(hashOfServerData);
        }
        public static bool DoesMatch(byte[] b1, FileInfo fileInfo, long fileOffset, int count)
        {

            // count must not exceed b1.Length, because both this segment and the read buffer below
            // are bounded by it.
            var hashOfClientData = GetMd5HashOfData(new ArraySegment<byte>(b1, 0, count).ToArray());

            try
            {
                var comparedBytes = new byte[b1.Length];

                using (var fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read))
                {
                    fs.Seek(fileOffset, SeekOrigin.Begin);
                    fs.Read(comparedBytes, 0, count);
                }

                var hashOfServerData = GetMd5HashOfData(new ArraySegment<byte>(comparedBytes, 0, count).ToArray());

                return hashOfClientData.Equals(hashOfServerData);

            }
            catch (FileNotFoundException e)
            {
                LogWrapper.Logger.Error(e.ToString());
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(e.ToString());
            }

            // Any exception, such as a missing file, is logged and reported as a mismatch.
            return false;
        }

        public static string GetMd5HashOfData(byte[] data)
        {

            using (var md5 = MD5.Create())
            {
                // Data is fed in blocks of 8192 bytes: 20000 bytes go in as 8192, 8192 and 3616,
                // and then an empty final block completes the hash.
                var buffer = new byte[8192];
                int read;
                System.IO.Stream stream = new MemoryStream(data);
                try
                {
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        md5.TransformBlock(buffer, 0, read, buffer, 0);

                    md5.TransformFinalBlock(buffer, 0, 0);
                    
                    return GetByteString(md5.Hash);
                }
                finally
                {
                    stream?.Dispose();
                }
            }
        }

       
        public static string GetHashStringFromHashBytes(byte[] b)
        {
            return GetByteString(b);

        }

        private static string GetByteString(byte[] b)
        {
            var result = "";

            foreach (var x in b)
            {
                // Each byte becomes two lowercase hex digits, so 10 becomes "0a", and a 16-byte
                // MD5 digest becomes 32 characters.
                result += String.Format("{0:x2}", x);
            }
            return result;
        }

        public string GetSha256String()
        {
            // A deserialized helper is rebuilt and finalized here. A live sha is read as it is.
            if (sha == null)
            {
                
                    if (serializedJSha != null)
                    {
                        LogWrapper.Logger.Debug("SHA is NULL! which should happen here only very rarely or after a resume..");
                        sha = JSha.InitFromSerializedBytes(serializedJSha);
                       
                        serializedJSha = null;
                        sha.FinalizeHash();
                    }
                    else
                    {
                        LogWrapper.Logger.Debug("sha is null and serializedJSha bytes is also null...");
                    }
               
             
            }
            return GetHashStringFromHashBytes(sha.Hash);
          
        }
      
    }

}
