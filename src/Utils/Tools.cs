/*
 * Builds a random string of the given length from the letters A–Z and digits 0–9. A length of 0
 * gives an empty string, and a negative length makes Enumerable.Repeat throw.
 */
using System;
using System.Linq;


namespace Calnevel.Downloader.Business.Utils
{
    class Tools
    {
        public static string RandomString(int length)
        {
            Random random = new Random();
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
