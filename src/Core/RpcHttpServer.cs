using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    public sealed class RpcHttpServerOptions
    {
        public int Port;                  // 0 = OS-chosen; the bound port is exposed via RpcHttpServer.Port
        public string Token;              // required; constant-time compared against X-PummelPartyMcp-Token
        public int MaxBodyBytes = 1048576;   // a mod save request is small; reject anything large up front
        public int MaxHeaderBytes = 16384;
        /// <summary>
        /// The constructor raises values below 1 to 1.
        /// </summary>
        public int MaxConcurrentRequests = 16;
        public int MaxBusyResponses = 4;     // small independent lane for SERVER_BUSY replies
        public TimeSpan IoTimeout = TimeSpan.FromSeconds(10);   // total deadline from connect to the last body byte
    }

    /// <summary>
    /// Minimal, dependency-free HTTP/1.1 server bound to the loopback interface. It is the transport only;
    /// it does not know any Pummel Party types. Each accepted connection is handed to the supplied handler
    /// on a thread-pool thread, so the game's main thread is never blocked.
    /// </summary>
    public sealed class RpcHttpServer : IDisposable
    {
        public const string RpcPath = "/rpc";

        private readonly RpcHttpServerOptions m_options;
        private readonly Func<string, RpcResponse> m_handler;
        private readonly IPluginLog m_log;
        private readonly SemaphoreSlim m_slots;
        private readonly SemaphoreSlim m_busySlots;
        private TcpListener m_listener;
        private Thread m_acceptThread;
        private volatile bool m_stopping;

        public int Port { get; private set; }

        public RpcHttpServer(RpcHttpServerOptions options, Func<string, RpcResponse> handler, IPluginLog log)
        {
            m_options = options ?? throw new ArgumentNullException(nameof(options));
            m_handler = handler ?? throw new ArgumentNullException(nameof(handler));
            m_log = log ?? NullPluginLog.Instance;
            if (!TokenAuth.IsWellFormed(options.Token))
                throw new ArgumentException("token is missing or malformed", nameof(options));
            // There is always at least one work slot. A busy lane of 0 means overflow connections
            // are closed with no reply at all.
            m_slots = new SemaphoreSlim(Math.Max(1, options.MaxConcurrentRequests));
            m_busySlots = new SemaphoreSlim(Math.Max(0, options.MaxBusyResponses));
        }

        /// <summary>
        /// Port is valid only after Start returns. IsAllowedHost compares against it, so with Port
        /// 0 the Host check uses the port the OS chose.
        /// </summary>
        public void Start()
        {
            // Loopback only (IPAddress.Loopback is 127.0.0.1). We never bind a wildcard address.
            m_listener = new TcpListener(IPAddress.Loopback, m_options.Port);
            try
            {
                // On Windows, SO_EXCLUSIVEADDRUSE forbids stealing the port. On other platforms this throws
                // (not applicable) and the default reuse-address semantics are acceptable.
                m_listener.Server.ExclusiveAddressUse = true;
            }
            catch (Exception e)
            {
                m_log.Warning("could not set ExclusiveAddressUse: " + e.Message);
            }
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            m_acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "PummelPartyMcp.Http" };
            m_acceptThread.Start();
        }

        public void Stop()
        {
            // Stop is idempotent. The join is skipped when Stop runs on the accept thread, which
            // would otherwise wait on itself for the full 2 s.
            if (m_stopping) return;
            m_stopping = true;
            // Stopping the listener makes the blocking AcceptTcpClient throw, which is how the
            // accept loop wakes up and exits.
            try { m_listener?.Stop(); }
            catch (Exception e) { m_log.Warning("error stopping listener: " + e.Message); }
            if (m_acceptThread != null && m_acceptThread != Thread.CurrentThread)
                m_acceptThread.Join(2000);
        }

        public void Dispose() => Stop();

        private void AcceptLoop()
        {
            while (!m_stopping)
            {
                TcpClient client;
                try { client = m_listener.AcceptTcpClient(); }
                catch (Exception e) when (m_stopping || e is ObjectDisposedException) { break; }
                catch (Exception e)
                {
                    m_log.Warning("accept failed: " + e.Message);
                    Thread.Sleep(50);
                    continue;
                }

                // Wait(0) never blocks the accept thread. A connection takes a work slot if one is
                // free, otherwise a busy slot for a 503, otherwise it is closed with no reply.
                bool gotSlot = m_slots.Wait(0);
                bool gotBusySlot = !gotSlot && m_busySlots.Wait(0);
                if (!gotSlot && !gotBusySlot)
                {
                    try { client.Close(); } catch { }
                    continue;
                }
                // gotSlot and gotBusySlot are captured per connection, so each work item releases
                // exactly the semaphore it took.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        if (gotSlot) HandleConnection(client);
                        else
                        {
                            // The busy reply never reads the request, so only this short send
                            // timeout bounds it.
                            client.SendTimeout = 2000;
                            WriteResponse(client.GetStream(), 503, "SERVER_BUSY", "too many concurrent requests", null);
                        }
                    }
                    catch (Exception e) { m_log.Debug("connection error: " + e.Message); }
                    finally
                    {
                        // The work slot is released before the drain, so a slow-closing client
                        // does not hold one of MaxConcurrentRequests. The busy slot, by contrast,
                        // is held through the drain.
                        if (gotSlot) m_slots.Release();
                        // Every response path above is written with Connection: close, and writing a
                        // non-idempotent POST without reading the rest of its body risks the client retrying it.
                        // So we drain whatever the client still sends before closing our socket: closing with
                        // unread data in the receive buffer makes the OS answer with RST, which can destroy the
                        // very response we just wrote.
                        GracefulClose(client);
                        if (gotBusySlot) m_busySlots.Release();
                    }
                });
            }
        }

        /// <summary>Half-close our side, then drain whatever the client still sends until it closes its side, stays
        /// quiet for half a second or one second has passed, capped at <see cref="DrainByteLimit"/> bytes — so closing
        /// our socket cannot RST away the response we just wrote. Best effort: any failure falls through to an ordinary close.</summary>
        private static void GracefulClose(TcpClient client)
        {
            try
            {
                Socket socket = client.Client;
                // Sending FIN tells the client the reply is complete while this side keeps
                // reading.
                socket.Shutdown(SocketShutdown.Send);
                socket.ReceiveTimeout = 500;
                byte[] sink = new byte[8192];
                int drained = 0;
                DateTime deadline = DateTime.UtcNow.AddSeconds(1);
                // Each Receive can wait up to 500 ms after the deadline check, so a drain can last
                // about 1.5 s in the worst case.
                while (drained < DrainByteLimit && DateTime.UtcNow < deadline)
                {
                    int read = socket.Receive(sink);
                    // Zero means the client closed its side. A receive timeout throws and falls
                    // through to the close below.
                    if (read <= 0) break;
                    drained += read;
                }
            }
            catch { }
            try { client.Close(); } catch { }
        }

        private const int DrainByteLimit = 4 * 1024 * 1024;

        private void HandleConnection(TcpClient client)
        {
            // The stopwatch starts before any read, so IoTimeout covers headers and body together.
            // Eg with 10 s, a client that spends 9 s sending headers has 1 s left for the body.
            int ioTimeoutMs = (int)m_options.IoTimeout.TotalMilliseconds;
            Stopwatch clock = Stopwatch.StartNew();
            client.ReceiveTimeout = ioTimeoutMs;
            client.SendTimeout = ioTimeoutMs;
            client.NoDelay = true;
            NetworkStream stream = client.GetStream();

            // Defence in depth: we listen on loopback only, so the peer should always be loopback. Refuse otherwise.
            if (!(client.Client.RemoteEndPoint is IPEndPoint remote) || !IPAddress.IsLoopback(remote.Address))
            {
                WriteResponse(stream, 403, "FORBIDDEN", "non-loopback peer", null);
                return;
            }

            RequestHead head;
            byte[] bodyPrefix;
            int readStatus;
            string readError;
            try { readStatus = ReadHead(stream, clock, out head, out bodyPrefix, out readError); }
            catch (IOException) { WriteResponse(stream, 408, "REQUEST_TIMEOUT", $"timed out ({m_options.IoTimeout.TotalSeconds:0.#} s total) reading request headers", null); return; }
            if (readStatus != 0) { WriteResponse(stream, readStatus, readStatus == 431 ? "HEADERS_TOO_LARGE" : "BAD_REQUEST", readError, null); return; }

            // Refusing any Origin, whatever its value, keeps browser-issued cross-origin requests
            // out before authentication runs.
            if (head.Headers.ContainsKey("Origin"))
            { WriteResponse(stream, 403, "FORBIDDEN", "requests with an Origin header are not accepted", null); return; }

            // DNS rebinding defence: the Host header must be our own loopback authority.
            if (!head.Headers.TryGetValue("Host", out string host) || !IsAllowedHost(host))
            { WriteResponse(stream, 403, "FORBIDDEN", "Host header must be 127.0.0.1:<port> or localhost:<port>", null); return; }

            // Authentication comes before the path and method checks, so an unauthenticated caller
            // only ever sees 401, never which paths exist.
            head.Headers.TryGetValue("X-PummelPartyMcp-Token", out string presented);
            if (!TokenAuth.FixedTimeEquals(m_options.Token, presented))
            { WriteResponse(stream, 401, "UNAUTHORIZED", "missing or invalid X-PummelPartyMcp-Token header", null); return; }

            // The query string is ignored. The path must equal /rpc exactly, and the comparison is
            // case-sensitive.
            string path = head.Target;
            int q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            if (!string.Equals(path, RpcPath, StringComparison.Ordinal))
            { WriteResponse(stream, 404, "NOT_FOUND", "only POST /rpc exists", null); return; }
            // The path is checked before the method, so GET /other gets 404 rather than 405.
            if (!string.Equals(head.Method, "POST", StringComparison.Ordinal))
            { WriteResponse(stream, 405, "METHOD_NOT_ALLOWED", "only POST is allowed", "Allow: POST\r\n"); return; }

            head.Headers.TryGetValue("Content-Type", out string contentType);
            if (!IsJsonContentType(contentType))
            { WriteResponse(stream, 415, "UNSUPPORTED_MEDIA_TYPE", "Content-Type must be application/json", null); return; }

            if (head.Headers.ContainsKey("Transfer-Encoding"))
            { WriteResponse(stream, 411, "LENGTH_REQUIRED", "chunked bodies are not supported; send Content-Length", null); return; }
            // NumberStyles.None accepts digits only, so "-1", "+5" and "1,000" all fail.
            if (!head.Headers.TryGetValue("Content-Length", out string lenText) ||
                !long.TryParse(lenText, NumberStyles.None, CultureInfo.InvariantCulture, out long contentLength))
            { WriteResponse(stream, 411, "LENGTH_REQUIRED", "a valid Content-Length header is required", null); return; }
            // This is checked before the body buffer is allocated, so a huge declared length
            // allocates nothing. It also keeps contentLength within MaxBodyBytes, so the int casts
            // below stay in range.
            if (contentLength > m_options.MaxBodyBytes)
            { WriteResponse(stream, 413, "PAYLOAD_TOO_LARGE", $"request body exceeds {m_options.MaxBodyBytes} bytes", null); return; }

            // Respond to "Expect: 100-continue" (RFC 7231 §5.1.1) before awaiting the body, so clients that send
            // this header do not stall waiting for an interim response. Skipping the send when the client did not
            // ask keeps this a no-op for bare clients.
            if (head.Headers.TryGetValue("Expect", out string expectHeader) &&
                string.Equals(expectHeader.Trim(), "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] interim = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(interim, 0, interim.Length);
            }

            byte[] body = new byte[contentLength];
            // Bytes read along with the headers are the start of the body. Anything beyond
            // Content-Length is dropped here.
            int already = Math.Min(bodyPrefix.Length, (int)contentLength);
            Buffer.BlockCopy(bodyPrefix, 0, body, 0, already);
            try
            {
                while (already < contentLength)
                {
                    // Each read asks for exactly the remaining count, so bytes after the declared
                    // body never enter it. GracefulClose drains them later.
                    int n = ReadWithDeadline(stream, clock, body, already, (int)contentLength - already);
                    if (n <= 0) { WriteResponse(stream, 400, "BAD_REQUEST", "connection closed before the full body was received", null); return; }
                    already += n;
                }
            }
            catch (IOException) { WriteResponse(stream, 408, "REQUEST_TIMEOUT", $"timed out ({m_options.IoTimeout.TotalSeconds:0.#} s total) reading request body", null); return; }

            string text;
            // throwOnInvalidBytes makes malformed UTF-8 throw a DecoderFallbackException, which is
            // an ArgumentException, instead of silently becoming U+FFFD.
            try { text = new UTF8Encoding(false, true).GetString(body); }
            catch (ArgumentException) { WriteResponse(stream, 400, "INVALID_PARAMS", "request body is not valid UTF-8", null); return; }

            // The handler runs on this pool thread while the work slot is held, so a slow tool
            // occupies one of MaxConcurrentRequests.
            RpcResponse resp = m_handler(text);
            WriteRaw(stream, resp.StatusCode, resp.Json, null);
        }

        /// <summary>
        /// Only an exact match passes, case-insensitive: the port must be present and equal the
        /// bound port. A bare "localhost", "[::1]:port" or any other name is rejected.
        /// </summary>
        private bool IsAllowedHost(string host)
        {
            string h = host.Trim();
            string portSuffix = ":" + Port.ToString(CultureInfo.InvariantCulture);
            return string.Equals(h, "127.0.0.1" + portSuffix, StringComparison.OrdinalIgnoreCase)
                || string.Equals(h, "localhost" + portSuffix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsJsonContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType)) return false;
            // Parameters such as "; charset=utf-8" are ignored. Only the media type is compared.
            string mime = contentType.Split(';')[0].Trim();
            return string.Equals(mime, "application/json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Read with a total deadline measured from the start of the connection. Without this a trickle client could
        /// hold a connection open forever: <c>ReadTimeout</c> only bounds each Read call, and every byte it delivers
        /// resets the clock. The deadline is applied per-call as the remaining budget, so the connection dies on time.
        /// </summary>
        private int ReadWithDeadline(NetworkStream stream, Stopwatch clock, byte[] buffer, int offset, int count)
        {
            // Eg with a 10 s budget and 9.2 s elapsed, the next Read gets ReadTimeout 800. The
            // floor of 1 avoids 0, which NetworkStream rejects. A timed-out read throws
            // IOException, which callers answer with 408.
            double remainingMs = m_options.IoTimeout.TotalMilliseconds - clock.Elapsed.TotalMilliseconds;
            if (remainingMs <= 0) throw new IOException("request deadline exceeded");
            stream.ReadTimeout = (int)Math.Max(1, Math.Ceiling(remainingMs));
            return stream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Returns 0 on success, or an HTTP status (400 or 431) with error set. head and leftover
        /// are meaningful only when 0 is returned.
        /// </summary>
        private int ReadHead(NetworkStream stream, Stopwatch clock, out RequestHead head, out byte[] leftover, out string error)
        {
            head = null;
            leftover = Array.Empty<byte>();
            error = null;
            byte[] buf = new byte[m_options.MaxHeaderBytes];
            int filled = 0;
            int headerEnd = -1;
            while (headerEnd < 0)
            {
                // The whole head, including its terminator and any body bytes that arrive in the
                // same reads, must fit in MaxHeaderBytes, or the result is 431.
                if (filled == buf.Length) { error = "request headers too large"; return 431; }
                int n = ReadWithDeadline(stream, clock, buf, filled, buf.Length - filled);
                if (n <= 0) { error = "connection closed before headers were complete"; return 400; }
                // The search restarts three bytes back, so a \r\n\r\n split across two reads is
                // still found. Eg with filled=100, scanning starts at 97.
                int search = Math.Max(0, filled - 3);
                filled += n;
                for (int i = search; i + 3 < filled; i++)
                {
                    if (buf[i] == '\r' && buf[i + 1] == '\n' && buf[i + 2] == '\r' && buf[i + 3] == '\n')
                    { headerEnd = i; break; }
                }
            }

            int bodyStart = headerEnd + 4;
            leftover = new byte[filled - bodyStart];
            Buffer.BlockCopy(buf, bodyStart, leftover, 0, leftover.Length);

            string text;
            try { text = Encoding.ASCII.GetString(buf, 0, headerEnd); }
            catch (Exception) { error = "invalid header encoding"; return 400; }

            string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The request line must split into exactly three parts on single spaces, so a double
            // space or a missing version fails.
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal) ||
                requestLine[0].Length == 0 || requestLine[1].Length == 0)
            { error = "malformed request line"; return 400; }

            head = new RequestHead { Method = requestLine[0], Target = requestLine[1] };
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;
                // A line starting with whitespace would continue the previous header. Rejecting it
                // keeps every header self-contained on one line.
                if (line[0] == ' ' || line[0] == '\t') { error = "obsolete header folding is not supported"; return 400; }
                int colon = line.IndexOf(':');
                if (colon <= 0) { error = "malformed header line"; return 400; }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                // RFC 9112 §5: a duplicated singleton header field makes the message invalid. A request repeating one
                // means the two ends of the connection could read different framing (a smuggling setup).
                if (head.Headers.TryGetValue(name, out string prior))
                {
                    bool singleton =
                        name.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("X-PummelPartyMcp-Token", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase);
                    if (singleton) { error = "duplicate " + name + " header"; return 400; }
                    // Other repeated headers are joined with ", ", as HTTP allows for list-valued
                    // fields.
                    head.Headers[name] = prior + ", " + value;
                }
                else
                {
                    head.Headers[name] = value;
                }
            }
            return 0;
        }

        /// <summary>
        /// Transport-level refusals use the same envelope shape as RpcHandler.Error, so clients
        /// parse one format.
        /// </summary>
        private static void WriteResponse(Stream stream, int status, string code, string message, string extraHeaders)
        {
            string json = new JObject
            {
                ["ok"] = false,
                ["error"] = new JObject { ["code"] = code, ["message"] = message ?? string.Empty },
            }.ToString(Formatting.None);
            WriteRaw(stream, status, json, extraHeaders);
        }

        private static void WriteRaw(Stream stream, int status, string json, string extraHeaders)
        {
            byte[] body = new UTF8Encoding(false).GetBytes(json);
            // Every response closes the connection, so each request needs its own connection.
            // extraHeaders must be empty or end in \r\n, because the final \r\n ends the head.
            string head =
                $"HTTP/1.1 {status} {ReasonPhrase(status)}\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                "Cache-Control: no-store\r\n" +
                "X-Content-Type-Options: nosniff\r\n" +
                "Connection: close\r\n" +
                $"{extraHeaders}\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            // Write failures are swallowed because the peer is gone and the connection is closed
            // afterwards anyway.
            try { stream.Write(headBytes, 0, headBytes.Length); stream.Write(body, 0, body.Length); stream.Flush(); }
            catch (IOException) { /* client went away; nothing to do */ }
            catch (ObjectDisposedException) { }
        }

        private static string ReasonPhrase(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 408: return "Request Timeout";
                case 411: return "Length Required";
                case 413: return "Payload Too Large";
                case 415: return "Unsupported Media Type";
                case 431: return "Request Header Fields Too Large";
                case 503: return "Service Unavailable";
                default: return "Error";
            }
        }

        private sealed class RequestHead
        {
            public string Method;
            public string Target;
            /// <summary>
            /// Header names are matched case-insensitively, so "content-length" and
            /// "Content-Length" are the same entry.
            /// </summary>
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
