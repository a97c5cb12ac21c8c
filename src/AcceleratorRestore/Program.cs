/*
 * Restores a configuration or database backup on a server by posting the backup file as a
 * multipart form upload over HTTP with Basic authentication. Main checks the five arguments, maps
 * the config or database choice to a CGI path and calls Upload. Upload writes the multipart
 * preamble, then streams the file in 32 MB chunks: each read's callback writes its chunk to the
 * shared request stream while Upload starts the next read. It then writes the closing boundary and
 * judges success from the response text.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace AcceleratorRestore
{
    static class Program
    {
        /// <summary>
        /// Set by the callback when a read returns zero bytes; this ends Upload's read loop.
        /// </summary>
        static bool _eof;
        static Stream _httpWebRequestStream;
        static FileStream _fileStream;
        /// <summary>
        /// Signalled by the callback once a read has finished, so Upload can start the next read
        /// before the previous chunk is written.
        /// </summary>
        static AutoResetEvent _waitReadEnd;
        /// <summary>
        /// Serializes writes to the request stream, keeping chunks in file order, because each
        /// callback takes it before signalling the next read.
        /// </summary>
        static Mutex _waitWriteEnd;

        static void Usage()
        {
            Console.WriteLine("Usage: <server host name>[:<port>] <user> <password> config|database <backup file>");
        }

        static void EndReadCallback(IAsyncResult asyncResult)
        {
            var buffer = (byte[])asyncResult.AsyncState;
            var len = _fileStream.EndRead(asyncResult);
            // Taken before signalling Upload, so the next chunk's callback waits until this chunk
            // has been written.
            _waitWriteEnd.WaitOne();
            if (len == 0)
            {
                _eof = true;
                _waitWriteEnd.ReleaseMutex();
                _waitReadEnd.Set();
                return;
            }
            // Released before writing, so reading the next chunk overlaps writing this one.
            _waitReadEnd.Set();
            _httpWebRequestStream.Write(buffer, 0, len);
            _waitWriteEnd.ReleaseMutex();
        }

        static int Upload(string server, string user, string password, string resource, string filename)
        {
            _fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 32 * 1024 * 1024, FileOptions.SequentialScan);

            var preamble = string.Format("--{0}{1}" +
                "content-disposition: form-data; name=\"file\"; filename=\"file\"{1}" +
                "Content-Type: application/octet-stream{1}{1}", "71vbmBJSHqSfOWSLj0ZxUkUNSO6MNRTcFKNxfsO1AaWZWWQDQghZROBp32bwZEaEaCaovb7PnhwToim6PxtX78YitKu1th5lNdFgEZoznE", "\r\n");

            var footer = string.Format("{0}--{1}--{2}", "\r\n", "71vbmBJSHqSfOWSLj0ZxUkUNSO6MNRTcFKNxfsO1AaWZWWQDQghZROBp32bwZEaEaCaovb7PnhwToim6PxtX78YitKu1th5lNdFgEZoznE", "\r\n");

            // Chunked sending and write buffering are off, so the exact body length must be known
            // up front. The preamble and footer are ASCII, so their character counts equal their
            // byte counts.
            long contentInfoLength = 0;
            contentInfoLength += preamble.Length;
            contentInfoLength += _fileStream.Length;
            contentInfoLength += footer.Length;

            var url = string.Format("http://{0}/{1}", server, resource);
            var uri = new Uri(url);

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);

            // Basic credentials are "user:password" encoded as ASCII and then Base64.
            var byteAuthorization = System.Text.Encoding.ASCII.GetBytes(string.Format("{0}:{1}", user, password));
            var encodedAuthorization = Convert.ToBase64String(byteAuthorization);
            httpWebRequest.Headers.Add("Authorization", "Basic " + encodedAuthorization);
            httpWebRequest.SendChunked = false;
            httpWebRequest.ContentLength = contentInfoLength;
            httpWebRequest.ContentType = string.Format("multipart/form-data; boundary={0}", "71vbmBJSHqSfOWSLj0ZxUkUNSO6MNRTcFKNxfsO1AaWZWWQDQghZROBp32bwZEaEaCaovb7PnhwToim6PxtX78YitKu1th5lNdFgEZoznE");
            httpWebRequest.Method = "POST";
            httpWebRequest.AllowWriteStreamBuffering = false;
            // 7 × 24 × 60 × 60 × 1000 = 604,800,000 ms, or seven days, for both timeouts.
            httpWebRequest.ReadWriteTimeout = 7 * 24 * 60 * 60 * 1000;
            httpWebRequest.Timeout = 7 * 24 * 60 * 60 * 1000;

            _httpWebRequestStream = httpWebRequest.GetRequestStream();

            var buffer = System.Text.Encoding.ASCII.GetBytes(preamble);
            _httpWebRequestStream.Write(buffer, 0, buffer.Length);

            _waitReadEnd = new AutoResetEvent(false);
            _waitWriteEnd = new Mutex(false);
            AsyncCallback endReadCallbackDelegate = EndReadCallback;

            // Each pass reads one chunk into a fresh buffer, so a buffer still being written by a
            // callback is never overwritten.
            while (!_eof)
            {
                buffer = new byte[32 * 1024 * 1024];
                _fileStream.BeginRead(buffer, 0, buffer.Length, endReadCallbackDelegate, buffer);
                _waitReadEnd.WaitOne();
            }

            _fileStream.Close();

            buffer = System.Text.Encoding.ASCII.GetBytes(footer);
            _httpWebRequestStream.Write(buffer, 0, buffer.Length);

            _httpWebRequestStream.Close();

            var webResponse = httpWebRequest.GetResponse();

            var responseStream = webResponse.GetResponseStream();

            var content = "";

            // The whole response is decoded as ASCII and gathered into one string.
            buffer = new byte[32 * 1024 * 1024];

            while (true)
            {
                if (responseStream == null) break;
                var count = responseStream.Read(buffer, 0, buffer.Length);
                if (count <= 0) break;
                var chars = System.Text.Encoding.ASCII.GetChars(buffer, 0, count);
                content += new string(chars);
            }

            webResponse.Close();

            Console.WriteLine(content);

            // Success is judged only by this phrase in the response body, not by the HTTP status.
            if (content.Contains("successful completed."))
            {
                return 0;
            }
            Console.WriteLine("upload failed, check logs.");
            return 1;
        }

        static int Main(string[] args)
        {
            // Stays 1 if an exception is caught, so any failure after argument checking exits with
            // 1.
            var result = 1;

            try
            {
                if (args.Length != 5)
                {
                    Usage();
                    // A wrong argument count exits with -1, unlike the 1 used for other failures.
                    return -1;
                }

                string resource;
                switch (args[3])
                {
                    case "config":
                        resource = "cgi-bin/cfg-restore.cgi";
                        break;
                    case "database":
                        resource = "cgi-bin/db-restore.cgi";
                        break;
                    default:
                        // Caught and printed below, so Main returns 1.
                        throw new Exception("Invalid parameter");
                }

                result = Upload(args[0], args[1], args[2], resource, args[4]);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return result;
        }
    }
}
