/*
 * Extends the SHA256ManagedLegacy hash so its unfinished state can take data directly, be
 * finalized on demand, and be copied or saved as bytes. Saving, restoring and copying all go
 * through BinaryFormatter with JShaSurrogate, which carries the internal hash fields. Restoring
 * also uses a binder that accepts this type alone.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.SHAUtils;

namespace Calnevel.Downloader.Business.Utils {
  [Serializable]
  public class JSha: SHA256ManagedLegacy {
    /// <summary>
    /// Forwards unchanged to the base class. WriteData is the public way in.
    /// </summary>
    protected override void HashCore(byte[] rgb, int ibStart, int cbSize) {
      base.HashCore( rgb, ibStart, cbSize );
    }

    /// <summary>
    /// Adds size bytes from the start of stuff to the running hash without finishing it.
    /// </summary>
    public void WriteData(byte[] stuff, uint size) {
      this.HashCore( stuff, 0, (int) size );
    }

    public void SetHashValue(byte[] b) {
      this.HashValue = b;
    }
    public byte[] GetHashValue() {
      return this.HashValue;
    }

    /// <summary>
    /// Completes the hash and keeps the digest in HashValue, where the Hash property and
    /// GetHashValue read it.
    /// </summary>
    public void FinalizeHash() {
      LogWrapper.Logger.Debug( "Calling HashFinal" );
      this.HashValue = this.HashFinal();
    }

    /// <summary>
    /// The binder rejects every type name except JSha's by throwing SerializationException, so
    /// these bytes can only rebuild a JSha.
    /// </summary>
    public static JSha InitFromSerializedBytes(byte[] b) {
      JSha result;
      using ( MemoryStream memorystream = new MemoryStream() ) {
        SurrogateSelector selector = new SurrogateSelector();
        selector.AddSurrogate( typeof( JSha ), new StreamingContext( StreamingContextStates.All ), new JShaSurrogate() );
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        binaryFormatter.SurrogateSelector = selector;
        binaryFormatter.Binder = new JShaBinder();
        memorystream.Write( b, 0, b.Length );
        memorystream.Seek( 0, SeekOrigin.Begin );
        result = (JSha) binaryFormatter.Deserialize( memorystream );
      }
      return result;
    }

    /// <summary>
    /// The bytes written here are in the format that InitFromSerializedBytes reads back.
    /// </summary>
    public byte[] GetSerializedBytes() {
      using ( MemoryStream memorystream = new MemoryStream() ) {
        SurrogateSelector selector = new SurrogateSelector();
        selector.AddSurrogate( typeof( JSha ), new StreamingContext( StreamingContextStates.All ), new JShaSurrogate() );
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        binaryFormatter.SurrogateSelector = selector;
        binaryFormatter.Serialize( memorystream, this );
        memorystream.Seek( 0, SeekOrigin.Begin );
        byte[] result = new byte[memorystream.Length];
        memorystream.Read( result, 0, result.Length );
        return result;
      }
    }

    /// <summary>
    /// An in-memory round trip through the surrogate yields an independent copy of the running
    /// state.
    /// </summary>
    public JSha Clone() {
      JSha result;
      using ( MemoryStream memorystream = new MemoryStream() ) {
        SurrogateSelector selector = new SurrogateSelector();
        selector.AddSurrogate( typeof( JSha ), new StreamingContext( StreamingContextStates.All ), new JShaSurrogate() );
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        binaryFormatter.SurrogateSelector = selector;

        binaryFormatter.Serialize( memorystream, this );
        memorystream.Seek( 0, SeekOrigin.Begin );
        result = (JSha) binaryFormatter.Deserialize( memorystream );

      }
      return result;
    }

    private sealed class JShaBinder: SerializationBinder {
      public override Type BindToType(string assemblyName, string typeName) {
        if ( typeName == typeof( JSha ).FullName ) {
          return typeof( JSha );
        }
        throw new SerializationException( "Unexpected type in serialized hash state: " + typeName );
      }
    }

  }
}
