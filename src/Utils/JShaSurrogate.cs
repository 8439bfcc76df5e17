/*
 * Tells BinaryFormatter how to save and restore a JSha by writing and reading four internal hash
 * fields by name, so a partly computed hash can be resumed. Arrays are copied before they are
 * stored.
 */
using System;
using System.Runtime.Serialization;

namespace Calnevel.Downloader.Business.Utils {
  public class JShaSurrogate: ISerializationSurrogate {
    /// <summary>
    /// Each field has its own try block. A field that cannot be read, such as a null array, is left
    /// out of info, and the rest are still saved.
    /// </summary>
    public void GetObjectData(object obj, SerializationInfo info, StreamingContext context) {
      JSha j = (JSha) obj;
      string name = "_W";
      try {
        uint[] Wtemp = j._W;
        uint[] Wcopy = new uint[Wtemp.Length];
        Wtemp.CopyTo( Wcopy, 0 );
        info.AddValue( name, Wcopy );
      }
      catch ( Exception ) {
      }

      name = "_buffer";
      try {
        byte[] bufferTemp = j._buffer;
        byte[] buffer = new byte[bufferTemp.Length];
        bufferTemp.CopyTo( buffer, 0 );
        info.AddValue( name, buffer );
      }
      catch ( Exception ) {
      }

      name = "_count";
      try {
        long count = j._count;
        info.AddValue( name, count );
      }
      catch ( Exception ) {
      }

      name = "_stateSHA256";
      try {
        uint[] _state = j._stateSHA256;
        uint[] _statetemp = new uint[_state.Length];

        _state.CopyTo( _statetemp, 0 );

        info.AddValue( name, _statetemp );
      }
      catch ( Exception ) {
      }
    }

    /// <summary>
    /// Writes the saved values onto the instance the formatter supplies and returns it. If an entry
    /// is missing from info, GetValue throws and the error is ignored, so that field keeps the
    /// value it already had.
    /// </summary>
    public object SetObjectData(object obj, SerializationInfo info, StreamingContext context,
      ISurrogateSelector selector) {
      JSha j = (JSha) obj;
      string name = "_W";
      try {
        j._W = (uint[]) info.GetValue( name, typeof( uint[] ) );
      }
      catch ( Exception ) {
      }

      name = "_buffer";
      try {
        j._buffer = (byte[]) info.GetValue( name, typeof( byte[] ) );
      }
      catch ( Exception ) {
      }

      name = "_count";
      try {
        j._count = (long) info.GetValue( name, typeof( long ) );
      }
      catch ( Exception ) {
      }

      name = "_stateSHA256";
      try {
        j._stateSHA256 = (uint[]) info.GetValue( name, typeof( uint[] ) );
      }
      catch ( Exception ) {
      }

      return j;
    }
  }
}
