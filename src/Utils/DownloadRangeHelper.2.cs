/*
 * Compares download ranges whose Start and End bounds are both inclusive, so callers can find the
 * parts of one range that another does not cover.
 */
using System.Collections.Generic;
using Calnevel.Downloader.Business.Contract;


namespace Calnevel.Downloader.Business.Utils {
  public class DownloadRangeHelper {

    /// <summary>
    /// Two ranges collide if they share even one position: 0–9 and 9–20 collide, but 0–9 and 10–20
    /// do not. A null range never collides.
    /// </summary>
    public bool RangesCollide(DownloadRange range1, DownloadRange range2) {
      bool result = false;
      if ( range1 != null && range2 != null ) {
        result = range1.Start <= range2.End && range2.Start <= range1.End;
      }
      return result;
    }

    /// <summary>
    /// Returns the parts of fullRange that lie outside range, which is zero, one or two pieces. For
    /// fullRange 0–99 and range 20–49, the pieces are built as DownloadRange(0, 20) and
    /// DownloadRange(50, 50).
    /// </summary>
    public List<DownloadRange> RangeDifference(DownloadRange fullRange, DownloadRange range) {
      var result = new List<DownloadRange>();
      if ( !RangesCollide( fullRange, range ) ) {
        result.Add( fullRange );
        return result;
      }

      if ( fullRange.Start >= range.Start && fullRange.End <= range.End ) {
        //completely covered by "range"
        return result; //empty list is to be returned
      }

      //now we have 2 options/results
      if ( fullRange.Start < range.Start ) {
        result.Add( new DownloadRange( fullRange.Start, range.Start - fullRange.Start ) );
      }
      if ( fullRange.End > range.End ) {
        result.Add( new DownloadRange( range.End + 1, fullRange.End - range.End ) );
      }

      return result;
    }

  }
}
