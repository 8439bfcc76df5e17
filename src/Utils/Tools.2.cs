/*
 * Builds a string of the requested length, with each character picked by a new Random from
 * uppercase letters and digits.
 */
using System;
using System.Linq;

namespace Calnevel.Downloader.Business.Utils {
  internal class Tools {
    public static string RandomString(int length) {
      Random random = new Random();
      const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
      return new string(Enumerable.Repeat(chars, length)
        .Select(s => s[random.Next(s.Length)]).ToArray());
    }
  }
}
