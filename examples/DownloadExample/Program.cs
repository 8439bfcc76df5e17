/*
 * Example program: downloads one URL to a file with DownloadHelper and prints the result.
 * Usage: mono DownloadExample.exe <url> <target path>
 */
using System;
using System.Threading;
using Calnevel.Downloader.Business.DownloadManagerAPI;

namespace DownloadExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: DownloadExample.exe <url> <target path>");
                return 2;
            }

            var finished = new ManualResetEventSlim();
            NotificationEventData result = null;
            var helper = new DownloadHelper();
            helper.SetDownloadCallback(data =>
            {
                result = data;
                finished.Set();
            });
            helper.Start(args[0], args[1], Guid.NewGuid());
            finished.Wait();

            Console.WriteLine($"{result.State} {result.Guid}");
            return result.State == DownloadResult.COMPLETE ? 0 : 1;
        }
    }
}
