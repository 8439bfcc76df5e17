/*
 * Extends SHA256Managed so that a partly computed SHA-256 can take raw bytes, be finalized on
 * demand, and be saved or copied in the middle of the stream. WriteData and FinalizeHash call the
 * protected HashCore and HashFinal directly. GetSerializedBytes, InitFromSerializedBytes and Clone
 * all use a BinaryFormatter with JShaSurrogate registered for JSha. JShaSurrogate reads and writes
 * SHA256Managed's private working fields by name through reflection, so saved bytes only load into
 * a JSha whose base class has fields with those names.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

namespace Calnevel.Downloader.Business.Utils
{

    [Serializable()]
    public class JSha:SHA256Managed
    {
       
        
        /// <summary>
        /// Only forwards to the base implementation, and WriteData routes all data through here.
        /// </summary>
        protected override void HashCore(byte[] rgb, int ibStart, int cbSize)
        {
            
            base.HashCore(rgb, ibStart, cbSize);
        }

        public void WriteData(byte[] stuff, uint size)
        {
          
            // Always hashes from index 0, so the first size bytes of stuff are consumed.
            HashCore(stuff, 0, (int)size);
           
        }

        public void SetHashValue(byte[] b)
        {
            // Writes the protected HashValue field, which GetHashValue reads back.
            HashValue = b;
        }
        public byte[] GetHashValue()
        {
            return HashValue;
        }

        public void FinalizeHash()
        {
           LogWrapper.Logger.Debug("Calling HashFinal");
            HashValue = HashFinal();
        }

        public static JSha InitFromSerializedBytes(byte[] b)
        {
            

            JSha res=null;
                using (var ms = new MemoryStream())
                {
                    // Registering the surrogate under StreamingContextStates.All matches the
                    // context of a BinaryFormatter made with its default constructor. This setup
                    // must mirror GetSerializedBytes for saved bytes to load.
                    var surrogate = new SurrogateSelector();
                    surrogate.AddSurrogate(typeof(JSha), new StreamingContext(StreamingContextStates.All), new JShaSurrogate());
                    var binaryFormatter = new BinaryFormatter();
                    binaryFormatter.SurrogateSelector = surrogate;

                    // The bytes are copied into the stream and rewound first, because Deserialize
                    // reads from the current position.
                    ms.Write(b, 0, b.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                   res = (JSha)binaryFormatter.Deserialize(ms);

                }
                return res;
            
        }

        public byte[] GetSerializedBytes()
        {
            using (var ms = new MemoryStream())
            {
                var surrogate = new SurrogateSelector();
                surrogate.AddSurrogate(typeof(JSha), new StreamingContext(StreamingContextStates.All), new JShaSurrogate());
                var binaryFormatter = new BinaryFormatter();
                binaryFormatter.SurrogateSelector = surrogate;

                binaryFormatter.Serialize(ms,this);

                // The stream is rewound and read into an array sized to its full length, so the
                // result holds the whole serialized object.
                ms.Seek(0, SeekOrigin.Begin);

                var tmp = new byte[ms.Length];
                ms.Read(tmp,0,tmp.Length);

                return tmp;
            
            }
           
        }

        public JSha Clone()
        {
            JSha res=null;
            using (var ms = new MemoryStream())
            {
                var surrogate = new SurrogateSelector();
                surrogate.AddSurrogate(typeof(JSha), new StreamingContext(StreamingContextStates.All), new JShaSurrogate());
                var binaryFormatter = new BinaryFormatter();
                binaryFormatter.SurrogateSelector = surrogate;

                // Serializing and deserializing in one stream gives a JSha with its own copy of
                // the running state. HashHelper finalizes such a copy to log an intermediate hash
                // without closing the original.
                binaryFormatter.Serialize(ms, this);

                ms.Seek(0, SeekOrigin.Begin);

              res = (JSha)binaryFormatter.Deserialize(ms);

            }
            return res;
        }

     
    }

    /// <summary>
    /// Saves and restores the state of a JSha by copying SHA256Managed's private fields through
    /// reflection, in place of the formatter's default handling.
    /// </summary>
    public class JShaSurrogate : ISerializationSurrogate
    {
        public void GetObjectData(object obj,
                                  SerializationInfo info, StreamingContext context)
        {
            JSha shaObj = (JSha)(obj);

            // Each field is handled in its own try block, so a field that cannot be found or read
            // is left out and the rest are still saved.
            var fieldName = "_W";
            var fieldToFetch = typeof(SHA256Managed).GetField(fieldName, BindingFlags.Instance |
                                                               BindingFlags.NonPublic |
                                                               BindingFlags.GetField);

            try
            {
                var val = (uint[]) fieldToFetch.GetValue(shaObj);
                // Stores a copy of the array, so the saved value is a snapshot of the state at
                // this moment.
                var newVal = new uint[val.Length];
                val.CopyTo(newVal, 0);

                info.AddValue(fieldName, newVal);
            }
            catch (Exception e)
            {
                
            }

            fieldName= "_buffer";
            fieldToFetch = typeof(SHA256Managed).GetField(fieldName, BindingFlags.Instance |
                                                               BindingFlags.NonPublic |
                                                               BindingFlags.GetField);
           
            try
            {
                var val = (byte[]) fieldToFetch.GetValue(shaObj);
                var newVal = new byte[val.Length];
                val.CopyTo(newVal, 0);

                info.AddValue(fieldName, newVal);
            }
            catch (Exception e)
            {
                
            }
            fieldName = "_count";
            fieldToFetch = typeof(SHA256Managed).GetField(fieldName, BindingFlags.Instance |
                                                               BindingFlags.NonPublic |
                                                               BindingFlags.GetField);
            try
            {
                // _count is a long, so it is stored directly without copying.
                var val = (long) fieldToFetch.GetValue(shaObj);

                info.AddValue(fieldName, val);
            }
            catch (Exception e)
            {
               
            }

            fieldName = "_stateSHA256";
            fieldToFetch = typeof(SHA256Managed).GetField(fieldName, BindingFlags.Instance |
                                                               BindingFlags.NonPublic |
                                                               BindingFlags.GetField);
            try
            {
                var val = (uint[]) fieldToFetch.GetValue(shaObj);
                var newVal = new uint[val.Length];
                val.CopyTo(newVal, 0);

                info.AddValue(fieldName, newVal);
            }
            catch (Exception e)
            {
               
            }

            fieldName = "_K";
            typeof(SHA256Managed).GetField(fieldName, BindingFlags.Static |
                                                               BindingFlags.NonPublic |
                                                               BindingFlags.GetField);
            try
            {
                var val = (uint[])fieldToFetch.GetValue(shaObj);
                var newVal = new uint[val.Length];
                val.CopyTo(newVal, 0);

                info.AddValue(fieldName, newVal);
            }
            catch (Exception e)
            {
               
            }

        }

        public object SetObjectData(object obj,
                                    SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // obj is the instance the formatter is filling in. Fields are set on it through
            // reflection, and it is returned as the deserialized result.
            JSha shaObj = (JSha)(obj);

            var fieldName = "_W";
            var fieldToSet = typeof(SHA256Managed).GetField(fieldName, BindingFlags.Instance |
                                                               BindingFlags.NonPublic |
                                                               BindingFlags.GetField);

            try
            {
               // If a value is absent from info, GetValue throws, and the empty catch leaves that
               // field as it was.
               var val=(uint[])info.GetValue(fieldName, typeof (uint[]));
                fieldToSet.SetValue(shaObj,val);
            }
            catch (Exception e)
            {
            }

            fieldName = "_buffer";
            fieldToSet = typeof(SHA256Managed).GetField(fieldName, BindingFlags.Instance |
                                                            BindingFlags.NonPublic |
                                                            BindingFlags.GetField);
            
            try
            {
                var val=(byte[])info.GetValue(fieldName,typeof(byte[]));

                fieldToSet.SetValue(shaObj,val);
            }
            catch (Exception e)
            {
            }
            fieldName = "_count";
            fieldToSet = typeof(SHA256Managed).GetField(fieldName, BindingFlags.Instance |
                                                            BindingFlags.NonPublic |
                                                            BindingFlags.GetField);
            try
            {
                var val=(long)info.GetValue(fieldName,typeof(long));

                fieldToSet.SetValue(shaObj, val);
            }
            catch (Exception e)
            {
            }

            fieldName = "_stateSHA256";
            fieldToSet = typeof(SHA256Managed).GetField(fieldName, BindingFlags.Instance |
                                                            BindingFlags.NonPublic |
                                                            BindingFlags.GetField);
            try
            {
                var val=(uint[])info.GetValue(fieldName,typeof(uint[]));

                fieldToSet.SetValue(shaObj, val);
            }
            catch (Exception e)
            {
            }

            fieldName = "_K";
            typeof(SHA256Managed).GetField(fieldName, BindingFlags.Static |
                                                             BindingFlags.NonPublic |
                                                             BindingFlags.GetField);
            try
            {
                var val=(uint[])info.GetValue(fieldName,typeof(uint[]));

                fieldToSet.SetValue(shaObj, val);
            }
            catch (Exception e)
            {
            }

            // Returning the same object makes the formatter use it as the result.
            return shaObj;
        }
    }
}
