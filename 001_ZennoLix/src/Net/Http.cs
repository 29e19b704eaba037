/*
 * Wraps HttpWebRequest for the device drivers. Post, TryPost and TryGet share _send, which writes
 * an optional body and reads the reply through _read_response. UploadByMultipart streams a file as
 * chunked multipart/form-data instead. _read_response treats an HTTP error status as a normal
 * result, so only transport failures where no reply arrived reach the retry loops. Post rethrows
 * the last of these, while the Try methods turn it into BadRequest with a null body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ZennoLix.Device;

namespace ZennoLix.Net
{
    /// <summary>
    /// Plain HTTP calls of the device drivers. An error status still hands back the reply body.
    /// </summary>
    public static class Http
    {
        /// <summary>
        /// Each read from the file and each write to the request moves at most 64 KiB. isAbort is
        /// asked once per chunk, so an abort takes effect after at most one more chunk.
        /// </summary>
        private const int UploadChunkSize = 64 * 1024;

        /// <summary>
        /// Posts, trying again after retryInterval milliseconds while no reply comes (the
        /// connection failed or dropped); the last failure is thrown.
        /// </summary>
        public static HttpStatusCode Post(Uri uri, string post, int timeout, int retry, int retryInterval, ref string responseBody)
        {
            // retry counts total attempts, not extra ones. retry 3 allows three sends and two
            // pauses, and retry 0 or 1 both mean a single send.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // An HTTP error status returns here just like a success, since _read_response
                    // does not throw for it.
                    return _send("POST", uri, post, timeout, ref responseBody);
                }
                catch (Exception ex) when (ex is WebException || ex is IOException)
                {
                    if (attempt >= retry) { throw; }
                    // The pause comes only between attempts, never after the last one, which
                    // rethrows instead.
                    Thread.Sleep(retryInterval);
                }
            }
        }

        /// <summary>
        /// Like Post without the pause, but gives BadRequest and a null body when no reply came.
        /// </summary>
        public static HttpStatusCode TryPost(Uri uri, string post, int timeout, int retry, ref string responseBody)
        {
            // There is no pause, so the attempts follow one another at once.
            return _try_send("POST", uri, post, timeout, retry, ref responseBody);
        }

        /// <summary>
        /// A GET carries no body, so post is not sent.
        /// </summary>
        public static HttpStatusCode TryGet(Uri uri, string post, int timeout, int retry, ref string responseBody)
        {
            // Passing null keeps _send from setting a content type or opening a request stream.
            return _try_send("GET", uri, null, timeout, retry, ref responseBody);
        }

        public static bool UploadByMultipart(FileInfo file, Uri uri, string name, long offset, int timeout, ref string responseBody, CheckAbortDelegate isAbort)
        {
            return UploadByMultipart(file, new string[0], uri, name, offset, timeout, ref responseBody, isAbort);
        }

        /// <summary>
        /// Sends the form fields (name, value pairs) and then the file from offset as
        /// multipart/form-data. When isAbort says so, the file part ends early and false is
        /// given, so the receiver keeps what came.
        /// </summary>
        public static bool UploadByMultipart(FileInfo file, string[] formFields, Uri uri, string name, long offset, int timeout, ref string responseBody, CheckAbortDelegate isAbort)
        {
            // A fresh GUID in "N" form (32 hex digits) makes it unlikely that the boundary appears
            // inside the file bytes.
            string boundary = "----ZennoLix" + Guid.NewGuid().ToString("N");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            // Chunked sending with write buffering off streams the file without a known total
            // length and without holding it all in memory.
            request.SendChunked = true;
            request.AllowWriteStreamBuffering = false;
            request.ContentType = "multipart/form-data; boundary=" + boundary;

            bool aborted = false;
            try
            {
                using (Stream body = request.GetRequestStream())
                {
                    StringBuilder head = new StringBuilder();
                    // Fields are read in pairs, so a trailing name without a value is skipped:
                    // {"a", "1", "b"} sends only a=1. Names and values are written as given,
                    // without escaping.
                    for (int i = 0; i + 1 < formFields.Length; i += 2)
                    {
                        head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + formFields[i] + "\"\r\n\r\n" + formFields[i + 1] + "\r\n");
                    }
                    // The file part always comes last, under the form name "file", with name used
                    // only as its filename.
                    head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + name + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    _write(body, head.ToString());

                    using (FileStream source = file.OpenRead())
                    {
                        // Seeking to offset resumes a partial upload: only the bytes from offset
                        // onward are sent, so offset 65536 skips the first full chunk.
                        source.Seek(offset, SeekOrigin.Begin);
                        byte[] buffer = new byte[UploadChunkSize];
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            body.Write(buffer, 0, read);
                            // The chunk just read is written before isAbort is asked, so an abort
                            // still sends that chunk.
                            if (isAbort != null && isAbort())
                            {
                                aborted = true;
                                break;
                            }
                        }
                    }
                    // The closing boundary is written even after an abort, so the receiver gets a
                    // complete body holding the bytes sent so far.
                    _write(body, "\r\n--" + boundary + "--\r\n");
                }
                HttpStatusCode status = _read_response(request, ref responseBody);
                // An abort gives false even when the server accepted the body. Otherwise only a
                // 2xx status counts as success.
                return !aborted && (int)status >= 200 && (int)status < 300;
            }
            catch (WebException)
            {
                // A transport failure without a reply gives false and leaves responseBody as it
                // was.
                return false;
            }
            catch (IOException)
            {
                // IOException also covers file errors such as a missing file from OpenRead. These
                // give false as well.
                return false;
            }
        }

        private static HttpStatusCode _try_send(string method, Uri uri, string post, int timeout, int retry, ref string responseBody)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return _send(method, uri, post, timeout, ref responseBody);
                }
                catch (Exception ex) when (ex is WebException || ex is IOException)
                {
                    if (attempt >= retry)
                    {
                        // After the last failed attempt the body is set to null. A real 400 reply
                        // always comes with a non-null body, which is the only way to tell it
                        // apart from this case.
                        responseBody = null;
                        return HttpStatusCode.BadRequest;
                    }
                }
            }
        }

        private static HttpStatusCode _send(string method, Uri uri, string post, int timeout, ref string responseBody)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            if (post != null)
            {
                // A body that starts like JSON goes as JSON, any other as a form.
                string trimmed = post.TrimStart();
                // Leading whitespace is ignored for this check: "  {\"a\":1}" goes as
                // application/json, and "a=1&b=2" goes as a form.
                request.ContentType = trimmed.StartsWith("{") || trimmed.StartsWith("[") ? "application/json" : "application/x-www-form-urlencoded";
                byte[] data = Encoding.UTF8.GetBytes(post);
                // ContentLength is the UTF-8 byte count, not the character count; "é" counts as 2
                // bytes.
                request.ContentLength = data.Length;
                using (Stream body = request.GetRequestStream())
                {
                    body.Write(data, 0, data.Length);
                }
            }
            return _read_response(request, ref responseBody);
        }

        private static HttpStatusCode _read_response(HttpWebRequest request, ref string responseBody)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // A WebException that carries a reply, such as a 401 or 500, is read like a
                // success. Only one without a reply, such as a timeout or a refused connection, is
                // rethrown to the retry loops.
                response = ex.Response as HttpWebResponse;
                if (response == null) { throw; }
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // The reply is always decoded as UTF-8, whatever charset its header names.
                responseBody = reader.ReadToEnd();
                return response.StatusCode;
            }
        }

        private static void _write(Stream stream, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }
}
