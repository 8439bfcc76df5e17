/*
 * Compares DownloadRange values whose Start and End bounds are both inclusive. One method tests
 * whether two ranges overlap, and the other removes one range from another, returning up to two
 * leftover pieces.
 */
using System.Collections.Generic;
using Calnevel.Downloader.Business.Contract;

namespace Calnevel.Downloader.Business.Utils
{
    public class DownloadRangeHelper
    {
        public bool RangesCollide(DownloadRange range1, DownloadRange range2)
        {
            var doRangesCollide = false;

            if (range1 != null && range2 != null)
            {
                // With inclusive bounds, 0–9 and 9–20 collide because they share byte 9, while 0–9
                // and 10–20 do not. A null range never collides.
                if (range1.Start <= range2.End && range2.Start <= range1.End)
                {
                    doRangesCollide = true;
                }
            }

            return doRangesCollide;
        }

        public List<DownloadRange> RangeDifference(DownloadRange fullRange, DownloadRange range)
        {
            var result = new List<DownloadRange>();

            // With no overlap, or when either argument is null, the fullRange instance itself is
            // returned in a one-item list.
            if (!RangesCollide(fullRange, range))
            {
                result.Add(fullRange);

                return result;
            }

            // When range covers fullRange entirely, nothing is left and the list is empty.
            if (fullRange.Start >= range.Start && fullRange.End <= range.End)
            {
                return result;
            }

            if (fullRange.Start < range.Start)
            {
                // For fullRange 0–99 and range 20–49, this adds DownloadRange(0, 20), and the next
                // step adds DownloadRange(50, 50).
                result.Add(new DownloadRange(fullRange.Start, range.Start - fullRange.Start));
            }

            if (fullRange.End > range.End)
            {
                result.Add(new DownloadRange(range.End + 1, fullRange.End - range.End));
            }

            return result;
        }
    }
}
