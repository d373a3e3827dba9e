// Stand-in for the back-office (retaguarda) ASP.NET SignalR 2 server, for running and testing the sync
// client here (Mono, no ASP.NET SignalR server package available). It speaks the part of the SignalR 2
// protocol the Microsoft.AspNet.SignalR.Client 2.4.2 .NET client uses (negotiate, connect/reconnect over
// serverSentEvents, start, send, abort, ping) with HttpListener + Newtonsoft.Json, on loopback only.
// Hubs: SynchServerHub, RegistrationHub. Lines typed on stdin call the connected clients.
// Usage: mono RetaguardaStandIn.exe [url] [--xml <folder>]   (defaults http://localhost:8088/, ./retaguarda)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class Conn { public string Id, Hubs; public HttpListenerResponse Resp; }

static class Program
{
    static readonly object LogLock = new object();
    static readonly ConcurrentDictionary<string, Conn> Conns = new ConcurrentDictionary<string, Conn>();
    static readonly Dictionary<string, long> Reg = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    static long nextReg, msgId;
    static string Root, Down, Up, Read;
    static Timer keepAlive;

    static void Log(string s)
    {
        lock (LogLock) { Console.Out.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + s); Console.Out.Flush(); }
    }

    static int Main(string[] args)
    {
        string url = "http://localhost:8088/";
        Root = "retaguarda";
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--xml" && i + 1 < args.Length) Root = args[++i]; else url = args[i];
        if (!url.EndsWith("/")) url += "/";
        var u = new Uri(url);
        // Only localhost or a loopback address is accepted, whereas an ASP.NET SignalR server can
        // be bound to any host.
        if (!(u.Host == "localhost" || IPAddress.TryParse(u.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
        {
            Console.Error.WriteLine("refusing non-loopback url " + url);
            return 2;
        }
        Down = Path.Combine(Root, "downloads"); Up = Path.Combine(Root, "uploads"); Read = Path.Combine(Down, "read");
        Directory.CreateDirectory(Up); Directory.CreateDirectory(Read);
        var l = new HttpListener();
        l.Prefixes.Add(url);
        l.Start();
        Log("listening on " + url);
        Log($"xml folder {Path.GetFullPath(Root)} (downloads/ to serve, downloads/read/ when marked read, uploads/ received)");
        new Thread(Stdin) { IsBackground = true }.Start();
        keepAlive = new Timer(_ => { foreach (var c in Conns.Values) Write(c, "{}"); }, null, 10000, 10000);
        while (true)
        {
            var x = l.GetContext();
            Task.Run(() => Handle(x));
        }
    }

    static void Handle(HttpListenerContext x)
    {
        var q = x.Request.QueryString;
        var path = x.Request.Url.AbsolutePath.TrimEnd('/');
        var op = path.Substring(path.LastIndexOf('/') + 1);
        string tok = q["connectionToken"];
        Conn c = null;
        if (tok != null) Conns.TryGetValue(tok, out c);
        try
        {
            switch (op)
            {
                case "negotiate": // client 2.4.2 asks clientProtocol=2.1, accepts 1.4..2.1
                    var id = Guid.NewGuid().ToString();
                    // TryWebSockets is fixed to false here, while ASP.NET SignalR offers
                    // WebSockets whenever the host supports them.
                    Reply(x, new
                    {
                        Url = path.Substring(0, path.Length - op.Length - 1), ConnectionToken = id, ConnectionId = id,
                        KeepAliveTimeout = 20.0, DisconnectTimeout = 30.0, ConnectionTimeout = 110.0, TryWebSockets = false,
                        ProtocolVersion = "2.1", TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                    });
                    break;
                case "connect":
                case "reconnect":
                    // Only the serverSentEvents transport is served. ASP.NET SignalR also accepts
                    // webSockets, longPolling and foreverFrame, which get 400 here.
                    if (tok == null || q["transport"] != "serverSentEvents") { x.Response.StatusCode = 400; x.Response.Close(); break; }
                    Connect(x, tok, op);
                    break;
                case "start": Reply(x, new { Response = "started" }); break;
                case "ping": Reply(x, new { Response = "pong" }); break;
                case "abort":
                    Drop(c, "abort");
                    Reply(x, null);
                    break;
                case "send":
                    string body;
                    using (var r = new StreamReader(x.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    var data = body.Split('&').FirstOrDefault(p => p.StartsWith("data="));
                    var m = JObject.Parse(WebUtility.UrlDecode(data.Substring(5)));
                    Reply(x, Invoke(m));
                    break;
                default:
                    x.Response.StatusCode = 404;
                    x.Response.Close();
                    break;
            }
        }
        catch (Exception e)
        {
            Log($"error in {op}: {e.Message}");
            try { x.Response.StatusCode = 500; x.Response.Close(); } catch { }
        }
    }

    static void Reply(HttpListenerContext x, object o)
    {
        var b = Encoding.UTF8.GetBytes(o == null ? "" : o as string ?? JsonConvert.SerializeObject(o));
        x.Response.ContentType = "application/json; charset=UTF-8";
        x.Response.ContentLength64 = b.Length;
        x.Response.OutputStream.Write(b, 0, b.Length);
        x.Response.Close();
    }

    static void Connect(HttpListenerContext x, string tok, string op)
    {
        var r = x.Response;
        r.ContentType = "text/event-stream";
        r.Headers["Cache-Control"] = "no-cache";
        r.SendChunked = true;
        var c = new Conn { Id = tok, Hubs = (x.Request.QueryString["connectionData"] ?? "").ToLowerInvariant(), Resp = r };
        if (Conns.TryGetValue(tok, out var old)) lock (old) try { old.Resp.Abort(); } catch { }
        Conns[tok] = c;
        if (!Write(c, "initialized")) return;
        var h = x.Request.Headers;
        Log($"{op}ed {tok} hubs={c.Hubs} Endpoint={h["Endpoint"]} ServerToken={h["ServerToken"]} LocalToken={h["LocalToken"]}");
        Write(c, JsonConvert.SerializeObject(new { C = NextId(), S = 1, M = new object[0] }));
    }

    static string NextId() => Interlocked.Increment(ref msgId).ToString();

    static bool Write(Conn c, string data)
    {
        lock (c)
        {
            try
            {
                var b = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
                c.Resp.OutputStream.Write(b, 0, b.Length);
                c.Resp.OutputStream.Flush();
                return true;
            }
            catch (Exception e)
            {
                Drop(c, "connection lost: " + e.Message);
                return false;
            }
        }
    }

    static void Drop(Conn c, string why)
    {
        if (c == null || !Conns.TryRemove(c.Id, out _)) return;
        Log($"disconnected {c.Id} ({why})");
        lock (c) try { c.Resp.Abort(); } catch { }
    }

    static string Invoke(JObject m)
    {
        string id = (string)m["I"], hub = (string)m["H"], met = (string)m["M"];
        var a = (JArray)m["A"] ?? new JArray();
        try
        {
            return JsonConvert.SerializeObject(new { I = id, R = Call(hub.ToLowerInvariant() + "." + met.ToLowerInvariant(), a) });
        }
        catch (Exception e)
        {
            Log($"{hub}.{met} failed: {e.Message}");
            // The exception text goes back to the caller, whereas ASP.NET SignalR by default
            // replaces it with a generic error unless detailed errors are enabled.
            return JsonConvert.SerializeObject(new { I = id, E = e.Message });
        }
    }

    static object T(bool ok, string s) => new { Item1 = ok, Item2 = s };
    static readonly object Ok = T(true, "");

    static string[] Files() =>
        Directory.GetFiles(Down, "*.xml").OrderBy(Path.GetFileName, StringComparer.Ordinal).ToArray();

    static object Call(string hm, JArray a)
    {
        switch (hm)
        {
            case "synchserverhub.echo":
                Log("Echo()");
                return null;
            case "synchserverhub.login":
                Log($"Login(endpoint={a[0]}, serverToken={a[1]}, localToken={a[2]})");
                return Ok;
            case "synchserverhub.uploadxml":
            {
                long reg = (long)a[0];
                string xml = (string)a[1], f = Path.Combine(Up, $"registro-{reg}.xml");
                for (int n = 2; File.Exists(f); n++) f = Path.Combine(Up, $"registro-{reg}-{n}.xml");
                File.WriteAllText(f, xml);
                Log($"UploadXml(registro={reg}) saved {f}:\n{xml}");
                return Ok;
            }
            case "synchserverhub.updateendpointstatusreplicacoes":
                Log($"UpdateEndpointStatusReplicacoes(sucesso={a[0]}, erro={a[1]}, registro={a[2]}, operacao={a[3]})");
                return Ok;
            case "synchserverhub.candownloadxml":
            {
                bool any = Files().Length > 0;
                Log($"CanDownloadXML() -> {any}");
                return any ? Ok : T(false, "Não há XML para download.");
            }
            case "synchserverhub.downloadxml":
                lock (Reg)
                {
                    var f = Files().FirstOrDefault();
                    if (f == null) { Log("DownloadXml() -> none"); return new { Item1 = true, Item2 = false, Item3 = 0L, Item4 = "" }; }
                    var n = Path.GetFileName(f);
                    if (!Reg.TryGetValue(n, out var r)) Reg[n] = r = ++nextReg;
                    string xml;
                    try { xml = File.ReadAllText(f); }
                    catch (IOException e)
                    {
                        Log($"DownloadXml() -> {n} unreadable: {e.Message}");
                        return new { Item1 = false, Item2 = false, Item3 = 0L, Item4 = e.Message };
                    }
                    Log($"DownloadXml() -> {n} registro={r}");
                    return new { Item1 = true, Item2 = true, Item3 = r, Item4 = xml };
                }
            case "synchserverhub.downloadxml_markasread":
                lock (Reg)
                {
                    long r = (long)a[0];
                    var n = Reg.FirstOrDefault(kv => kv.Value == r).Key;
                    if (n == null || !File.Exists(Path.Combine(Down, n)))
                    {
                        Log($"DownloadXML_MarkAsRead({r}) -> unknown registro");
                        return T(false, $"Registro {r} não encontrado.");
                    }
                    var dest = Path.Combine(Read, n);
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(Path.Combine(Down, n), dest);
                    Reg.Remove(n);
                    Log($"DownloadXML_MarkAsRead({r}) -> {n} moved to {dest}");
                    return Ok;
                }
            case "synchserverhub.sendclientresponse":
                Log($"SendClientResponse(identificador={a[0]}, response={a[1].ToString(Formatting.None)})");
                return true;
            case "synchserverhub.gravaridentificacaoendpoint":
            case "registrationhub.gravaridentificacaoendpoint":
                Log($"GravarIdentificacaoEndpoint(endpoint={a[0]}, token={a[1]}, identificadorEndpoint={a[2]})");
                return Ok;
            default:
                throw new InvalidOperationException($"'{hm}' method could not be resolved.");
        }
    }

    static void Stdin()
    {
        try
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                try { Command(line.Trim()); } catch (Exception e) { Log("command failed: " + e.Message); }
        }
        catch { }
    }

    static void Command(string s)
    {
        if (s == "") return;
        var w = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        var g = Guid.NewGuid();
        string name;
        object[] args;
        switch (w[0].ToLowerInvariant())
        {
            case "print": name = "Print"; args = new object[0]; break;
            case "forceclientdisconnect":
                name = "ForceClientDisconnect"; args = new object[] { s.Substring(w[0].Length).Trim() }; break;
            case "sendonexmltoserver":
                name = "SendOneXmlToServer"; args = new object[] { int.Parse(w[1]), g }; break;
            case "receiveonexmlfromserver":
            {
                name = "ReceiveOneXmlFromServer";
                var f = string.Join(" ", w.Skip(2).Take(w.Length - 3));
                if (!File.Exists(f)) f = Path.Combine(Root, f);
                args = new object[] { int.Parse(w[1]), File.ReadAllText(f), int.Parse(w[w.Length - 1]), g };
                break;
            }
            default:
                Log("commands: Print | ForceClientDisconnect <reason> | SendOneXmlToServer <timeout> | ReceiveOneXmlFromServer <endpoint> <xml file> <timeout>");
                return;
        }
        var to = Conns.Values.Where(c => c.Hubs.Contains("\"synchserverhub\"")).ToList();
        Log($"{name} -> {to.Count} client(s)" + (args.Contains(g) ? $", identificador={g}" : ""));
        foreach (var c in to)
            Write(c, JsonConvert.SerializeObject(new { C = NextId(), M = new[] { new { H = "SynchServerHub", M = name, A = args } } }));
    }
}
