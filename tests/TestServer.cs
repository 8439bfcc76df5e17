/*
 * In-process HTTP server on 127.0.0.1 for the tests: serves made-up bytes by path with
 * Accept-Ranges, 206 for a Range request and an X-Cache header; unknown paths get 404.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Calnevel.Downloader.Business.Tests
{
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, byte[]> _files = new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Counts every request for a path, 404 and 503 answers included, because it is bumped
        /// before either check.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> Requests = new ConcurrentDictionary<string, int>();
        /// <summary>Byte ranges asked for with both bounds, as start and length.</summary>
        public readonly ConcurrentQueue<Tuple<long, long>> BoundedRanges = new ConcurrentQueue<Tuple<long, long>>();
        public readonly string BaseUrl;

        /// <summary>
        /// Read on each answer, so a change affects only later requests. It is sent on every
        /// response, 404 and 503 included.
        /// </summary>
        public string XCache = "TCP_HIT from test";
        /// <summary>When false the server ignores Range and sends no Accept-Ranges.</summary>
        public bool SupportsRanges = true;
        /// <summary>Number of requests for a path to answer with 503 before serving it.</summary>
        public readonly ConcurrentDictionary<string, int> FailFirst = new ConcurrentDictionary<string, int>();
        /// <summary>Milliseconds to wait between blocks of the body.</summary>
        public int DelayPerBlockMs;

        public TestServer()
        {
            // Binding a TcpListener to port 0 lets the system pick a free port. The port is
            // released at once so the HttpListener can register it in its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static byte[] MakeBytes(int length, int seed = 1)
        {
            var data = new byte[length];
            // A fixed seed gives the same bytes for the same length and seed, so a test can build
            // the expected data once and compare it to what was saved.
            new Random(seed).NextBytes(data);
            return data;
        }

        public string Add(string path, byte[] data)
        {
            _files[path] = data;
            return BaseUrl + path;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    // GetContext blocks until a request arrives, and each request is answered on
                    // the thread pool, so parallel part requests are served together. Once Dispose
                    // closes the listener, GetContext throws and the loop ends.
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                Requests.AddOrUpdate(path, 1, (_, n) => n + 1);
                response.Headers.Add("X-Cache", XCache);
                if (!_files.TryGetValue(path, out byte[] data))
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                if (FailFirst.TryGetValue(path, out int failures) && failures > 0)
                {
                    // A count of 2 gives two 503 answers, after which the path is served normally.
                    FailFirst[path] = failures - 1;
                    response.StatusCode = 503;
                    response.Close();
                    return;
                }
                long start = 0, end = data.Length - 1;
                string range = context.Request.Headers["Range"];
                if (SupportsRanges)
                {
                    response.Headers.Add("Accept-Ranges", "bytes");
                    // Only the bytes=start-end form is parsed. For "bytes=100-199" on a 50000-byte
                    // file, the answer is 206 with Content-Range bytes 100-199/50000 and 100 body
                    // bytes, and (100, 100) is logged.
                    if (range != null && range.StartsWith("bytes="))
                    {
                        string[] bounds = range.Substring(6).Split('-');
                        start = long.Parse(bounds[0]);
                        // An open end such as "bytes=100-" still gets 206 from byte 100 to the
                        // last byte but is not logged. An end past the file is cut to the last
                        // byte.
                        if (bounds[1].Length > 0)
                        {
                            end = Math.Min(end, long.Parse(bounds[1]));
                            BoundedRanges.Enqueue(Tuple.Create(start, end - start + 1));
                        }
                        response.StatusCode = 206;
                        response.Headers.Add("Content-Range", $"bytes {start}-{end}/{data.Length}");
                    }
                }
                response.ContentLength64 = end - start + 1;
                using (Stream output = response.OutputStream)
                {
                    // The body goes out in 16384-byte blocks with the delay before each one; a
                    // 2,000,000-byte file is 123 blocks.
                    for (long at = start; at <= end; at += 16384)
                    {
                        if (DelayPerBlockMs > 0) Thread.Sleep(DelayPerBlockMs);
                        output.Write(data, (int)at, (int)Math.Min(16384, end - at + 1));
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as a client closing the connection mid-body, aborts the
                // response instead of finishing it.
                response.Abort();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
