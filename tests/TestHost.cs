/*
 * Starts a GameHost in a fresh temp data folder whose plug-in config points at a free loopback
 * port, loads the plug-in, and gives tests a synchronous RPC client. Frames run on the test's own
 * thread, so each HTTP call is sent asynchronously and the caller keeps calling Frame until the
 * reply completes; without that pumping no reply would arrive. Console output is redirected once
 * into a shared LogWriter, and each instance records where it started so Log shows only its own
 * text. Dispose closes the editor, lets the plug-in disable, destroys it and deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PummelPartyMcp;
using PummelPartyMcp.Example;
using Xunit;
using Object = UnityEngine.Object;

// One engine, one editor and one port at a time: the tests run in sequence.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The example host with the plug-in loaded and armed, and a client that calls its RPC server
/// while the frames run on the test's thread.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// One client for all instances; the 90 second timeout bounds a call that never gets its reply.
    /// </summary>
    private static readonly HttpClient s_http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
    private static readonly LogWriter s_log = new LogWriter();

    private readonly GameHost m_host;
    private readonly int m_logStart;

    private TestHost(GameHost host, int port)
    {
        m_host = host;
        Port = port;
        // The log is shared across tests, so its current length marks where this instance's output
        // begins.
        m_logStart = s_log.Length;
    }

    public int Port { get; }
    public string DataDir => m_host.DataDir;
    public GameHost Host => m_host;
    public PummelPartyMcpPlugin Plugin => m_host.Plugin;
    public string Log => s_log.Since(m_logStart);
    /// <summary>
    /// Read from disk on every use and trimmed of surrounding whitespace.
    /// </summary>
    public string Token => File.ReadAllText(Path.Combine(DataDir, "BepInEx", "config", "PummelPartyMcp.token")).Trim();

    /// <summary>
    /// A fresh data folder with a free port (and the given config lines) in the plug-in's config,
    /// the Mod Editor open and the plug-in loaded.
    /// </summary>
    public static TestHost Start(string cfg = null, bool openEditor = true)
    {
        // Only the first Start redirects the console; later ones find it already set.
        if (Console.Out != s_log)
        {
            Console.SetOut(s_log);
        }
        // A new GUID per run keeps each test's data folder apart.
        string dir = Path.Combine(Path.GetTempPath(), "ppmcp-" + Guid.NewGuid().ToString("N"));
        string configDir = Path.Combine(dir, "BepInEx", "config");
        Directory.CreateDirectory(configDir);
        int port = FreePort();
        // The Server section sets the port; any caller-supplied config lines are appended after
        // it.
        File.WriteAllText(Path.Combine(configDir, "com.pummelpartymcp.plugin.cfg"),
            "[Server]\nPort = " + port + "\n\n" + (cfg ?? ""));
        var host = new GameHost(dir);
        var test = new TestHost(host, port);
        if (openEditor)
        {
            host.OpenEditor();
        }
        host.LoadPlugin();
        // One frame runs before returning so the loaded plug-in gets its first update before any
        // call.
        host.Frame();
        return test;
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            m_host.Frame();
            // A short sleep between frames gives the server's other threads a moment to run.
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Posts a raw body; the frames run until the reply comes. Returns the status and the body.
    /// </summary>
    public (int Status, string Body) Post(string body, string token, string path = "/rpc")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + Port + path)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        if (token != null)
        {
            request.Headers.Add("X-PummelPartyMcp-Token", token);
        }
        var send = s_http.SendAsync(request);
        // Keeps running frames until the reply arrives.
        while (!send.IsCompleted)
        {
            Frames(1);
        }
        HttpResponseMessage response = send.GetAwaiter().GetResult();
        return ((int)response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public JObject Call(string method, object prms = null)
    {
        // Null params are sent as an empty object, not as JSON null.
        var body = new JObject { ["method"] = method, ["params"] = prms == null ? new JObject() : JToken.FromObject(prms) };
        return JObject.Parse(Post(body.ToString(Formatting.None), Token).Body);
    }

    public JToken Ok(string method, object prms = null)
    {
        JObject reply = Call(method, prms);
        Assert.True((bool)reply["ok"], method + ": " + reply);
        return reply["result"];
    }

    public string Fail(string method, object prms = null)
    {
        JObject reply = Call(method, prms);
        Assert.False((bool)reply["ok"], method + ": " + reply);
        return (string)reply["error"]["code"];
    }

    /// <summary>
    /// Creates a test mod and runs frames until it is open and loaded.
    /// </summary>
    public JToken OpenTestMod(string name, string type = null)
    {
        // The cast to object lets both anonymous types share one conditional.
        JToken created = Ok("create_test_mod", type == null ? (object)new { name } : new { name, type });
        // Polls get_status up to 600 times, with two frames between polls, until this mod is
        // loaded and no longer loading.
        for (int i = 0; i < 600; i++)
        {
            JToken status = Ok("get_status");
            if ((bool)status["modLoaded"] && (string)status["modName"] == name && !(bool)status["isLoading"])
            {
                return created;
            }
            Frames(2);
        }
        throw new TimeoutException("the test mod did not open: " + name);
    }

    public void Dispose()
    {
        m_host.CloseEditor();
        // Waits at most 500 frames for the plug-in to disable itself after the editor closes.
        for (int i = 0; i < 500 && Plugin != null && Plugin.enabled; i++)
        {
            Frames(1);
        }
        if (Plugin != null)
        {
            Object.Destroy(Plugin.gameObject);
        }
        Frames(1);
        // Deletion is best effort; an IO or access error is ignored and the folder stays.
        try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped before returning so the
        // plug-in can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Keeps what the plug-in's logger prints.</summary>
    private sealed class LogWriter : TextWriter
    {
        private readonly StringBuilder m_text = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// Length and Since take the same lock as the writes, so a read never sees half of an
        /// append.
        /// </summary>
        public int Length { get { lock (m_text) { return m_text.Length; } } }

        /// <summary>
        /// Returns everything appended since the given length.
        /// </summary>
        public string Since(int start) { lock (m_text) { return m_text.ToString(start, m_text.Length - start); } }

        public override void Write(char value)
        {
            lock (m_text) { m_text.Append(value); }
        }

        public override void Write(string value)
        {
            lock (m_text) { m_text.Append(value); }
        }
    }
}
