/*
 * Sends requests to the site as JSON calls, gzip log uploads and resumable file downloads. Req
 * builds every request from Site plus a path, with IPv4-only binding, default timeouts and the
 * Bearer token when one is set. Call and Upload run their single-attempt versions once. If that
 * attempt fails with Status 0 (no HTTP response), they switch Site to Main through SwitchToDirect
 * and try once more. Download keeps its own retry loop and reports byte counts through a callback
 * that can go negative to take back bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace VelteRo
{
    class Api
    {
        /// <summary>
        /// Address that SwitchToDirect moves to; its host part is also the test for whether a Site
        /// belongs to the same portal.
        /// </summary>
        public const string Main = "https://game-portal.example";
        /// <summary>
        /// Site has no trailing slash and is prefixed to every request path; Token, when non-empty,
        /// is added by Req as a Bearer header.
        /// </summary>
        public string Site, Token;

        // Заливка сжатого лога; при недоступности сайта — повтор через основной адрес.
        public void Upload(string path, byte[] gz, string name, long mtime)
        {
            try { UploadOnce(path, gz, name, mtime); }
            catch (ApiException e)
            {
                // Status 0 means no HTTP response arrived; the upload is repeated once on Main,
                // and any other status, or a failed switch, rethrows the original exception.
                if (e.Status == 0 && SwitchToDirect()) { UploadOnce(path, gz, name, mtime); return; }
                throw;
            }
        }

        void UploadOnce(string path, byte[] gz, string name, long mtime)
        {
            HttpWebRequest r = Req(path);
            r.Method = "POST";
            r.ContentType = "application/gzip";
            r.ContentLength = gz.Length;
            // Replaces the 15 s timeout set by Req for this request only.
            r.Timeout = 60000;
            // A null name falls back to a fixed default file name.
            r.Headers["X-Log-Name"] = name ?? "Launch.log";
            r.Headers["X-Log-Mtime"] = mtime.ToString(System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                using (Stream s = r.GetRequestStream()) s.Write(gz, 0, gz.Length);
                // The response body is not read; any status that does not raise a WebException
                // counts as success.
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) { /* достаточно ответа */ }
            }
            catch (WebException e)
            {
                HttpWebResponse resp = e.Response as HttpWebResponse;
                // No response object means a connection-level failure, and Status 0 is what lets
                // Upload and Call retry on the main address.
                if (resp == null) throw new ApiException("Сайт не отвечает (" + Site + "): " + e.Message, 0);
                using (resp) throw new ApiException("Ошибка сайта " + (int)resp.StatusCode, (int)resp.StatusCode);
            }
        }

        /// <summary>
        /// Trailing slashes are trimmed so that Site + "/api/..." has one slash; a null site
        /// becomes "", which SwitchToDirect never switches.
        /// </summary>
        public Api(string site) { Site = (site ?? "").TrimEnd('/'); }

        // Переход с зеркала на основной адрес сайта.
        public bool SwitchToDirect()
        {
            // Example: a mirror Site on a subdomain of the main host contains the host name and
            // differs from Main, so it is replaced. After that, the equality check makes every
            // later call return false, so each Api instance falls back at most once.
            if (Site.IndexOf("game-portal.example", StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (string.Equals(Site, Main, StringComparison.OrdinalIgnoreCase)) return false;
            Site = Main;
            return true;
        }

        // Подключаемся только по ipv4: для остальных адресов — SocketException(10047),
        // и .NET пробует следующий адрес.
        public static IPEndPoint OnlyV4(ServicePoint sp, IPEndPoint remote, int retry)
        {
            // IPAddress.Any with port 0 lets the system choose the local interface and port.
            if (remote.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                return new IPEndPoint(IPAddress.Any, 0);
            throw new System.Net.Sockets.SocketException(10047);
        }

        HttpWebRequest Req(string path)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Site + path);
            // The delegate is set on the ServicePoint, which every request to the same host
            // shares.
            r.ServicePoint.BindIPEndPointDelegate = OnlyV4;
            r.Timeout = 15000;
            r.ReadWriteTimeout = 60000;
            r.UserAgent = "VelteRoLauncher/1.0";
            // Raw bytes are kept so that downloads write exactly what the server sent; CallOnce
            // turns gzip back on for JSON replies.
            r.AutomaticDecompression = DecompressionMethods.None;
            if (!string.IsNullOrEmpty(Token)) r.Headers["Authorization"] = "Bearer " + Token;
            return r;
        }

        public Dictionary<string, object> Call(string path, object body)
        {
            try { return CallOnce(path, body); }
            catch (ApiException e)
            {
                if (e.Status == 0 && SwitchToDirect()) return CallOnce(path, body);
                throw;
            }
        }

        Dictionary<string, object> CallOnce(string path, object body)
        {
            HttpWebRequest r = Req(path);
            r.AutomaticDecompression = DecompressionMethods.GZip;
            try
            {
                // With a null body the request stays a GET with no content.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(J.S.Serialize(body));
                    r.Method = "POST";
                    r.ContentType = "application/json";
                    r.ContentLength = data.Length;
                    using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return J.Parse(sr.ReadToEnd());
            }
            catch (WebException e)
            {
                HttpWebResponse resp = e.Response as HttpWebResponse;
                if (resp == null) throw new ApiException("Сайт не отвечает (" + Site + "): " + e.Message, 0);
                using (resp)
                {
                    string msg = null;
                    // The error body is parsed for an "error" field. A non-JSON body or a missing
                    // field leaves msg null, and the generic status text is used instead.
                    try { using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) msg = J.Str(J.Parse(sr.ReadToEnd()), "error"); } catch { }
                    throw new ApiException(msg ?? ("Ошибка сайта " + (int)resp.StatusCode), (int)resp.StatusCode);
                }
            }
        }

        /// <summary>
        /// Скачивание с продолжением: оборванный файл дотягивается Range-
        /// запросом с уже скачанного места, а при 416 начинается заново.
        /// Сбои связи и ошибки сервера повторяются до шести попыток.
        /// Байты идут колбэком.
        /// </summary>
        public void Download(string path, string dest, Action<long> onBytes, Func<bool> cancelled)
        {
            // tries counts passes from 1, and every retry path checks tries < 6, so there are at
            // most six passes.
            int tries = 1;
            for (;; tries++)
            {
                // The length is measured again on every pass, so a retry resumes from whatever
                // earlier passes wrote.
                long done = File.Exists(dest) ? new FileInfo(dest).Length : 0;
                long told = 0;
                HttpWebRequest r = Req(path);
                if (done > 0) r.AddRange(done);
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                    {
                        // A 200 reply to a Range request carries the whole file, so the file is
                        // recreated instead of appended. Example: dest holds 1000 bytes; on 206,
                        // onBytes(1000) is reported and new data is appended; on 200, the file is
                        // truncated and rewritten from byte 0.
                        bool partial = done > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                        if (done > 0 && partial && onBytes != null) { onBytes(done); told = done; }
                        using (Stream s = resp.GetResponseStream())
                        using (FileStream fs = new FileStream(dest, partial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            byte[] buf = new byte[256 * 1024];
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                // Cancellation is checked between chunks.
                                // OperationCanceledException is not caught here, so the partial
                                // file stays on disk for a later resume.
                                if (cancelled != null && cancelled()) throw new OperationCanceledException();
                                fs.Write(buf, 0, n);
                                if (onBytes != null) { onBytes(n); told += n; }
                            }
                        }
                    }
                    return;
                }
                catch (WebException e)
                {
                    HttpWebResponse resp = e.Response as HttpWebResponse;
                    int code = resp != null ? (int)resp.StatusCode : 0;
                    if (resp != null) resp.Close();
                    // 416 means the requested range start lies beyond the server's file. The local
                    // copy is deleted and the next pass starts from zero without a pause; on the
                    // sixth pass the code falls through to the throw below.
                    if (code == 416)
                    {
                        File.Delete(dest);
                        if (tries < 6) continue;
                    }
                    if (code == 0 || code >= 500)
                    {
                        if (tries < 6)
                        {
                            // Bytes reported in this pass are taken back before the retry,
                            // because the next pass reports them again as resumed bytes.
                            if (onBytes != null) onBytes(-told);
                            // Backoff grows with tries: 2 s after the first pass, 4 s after the
                            // second, 10 s after the fifth.
                            System.Threading.Thread.Sleep(Math.Min(30000, 2000 * tries));
                            continue;
                        }
                    }
                    throw new ApiException("Не скачался " + path + ": " + (code != 0 ? code.ToString() : e.Message), code);
                }
                catch (IOException)
                {
                    if (tries >= 6)
                        throw new ApiException("Связь с сервером оборвалась (" + path + "). Нажмите «Играть» ещё раз — скачивание продолжится с места.", 0);
                    // This pass may have reported resumed bytes plus new chunks. The current file
                    // length is taken back because the next pass reports it again as resumed
                    // bytes.
                    if (onBytes != null && File.Exists(dest)) onBytes(-new FileInfo(dest).Length);
                    System.Threading.Thread.Sleep(Math.Min(30000, 2000 * tries));
                    continue;
                }
            }
        }
    }
}
