// Stand-in for the sign-in (CAS), myApps, 3DSpace, 3DSwym and HomeByMe OAuth web services, for an
// HTTP proxy that asks for credentials, and for the launcher settings the library reads (tests only).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;

class Request { public string Method, Path, Accept, User; public NameValueCollection Query, FormData; public Dictionary<string, string> Cookies; }

class Reply
{
    public int Status = 200; public string ContentType = "text/plain", Location, SetCookie; public byte[] Body = new byte[0];
    public Reply(int status = 200, string body = "", string contentType = "text/plain") { Status = status; Body = Encoding.UTF8.GetBytes(body); ContentType = contentType; }
}

static class Program
{
    static string Base, Dir = AppDomain.CurrentDomain.BaseDirectory;
    static Dictionary<string, string[]> Users = new Dictionary<string, string[]>();
    static HashSet<string> Clients;
    static ConcurrentDictionary<string, string> Tgts = new ConcurrentDictionary<string, string>(), Spaces = new ConcurrentDictionary<string, string>();
    static ConcurrentDictionary<string, string[]> Codes = new ConcurrentDictionary<string, string[]>();
    static byte[] Key = Bytes(32);
    static JavaScriptSerializer Js = new JavaScriptSerializer();

    static byte[] Bytes(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
    static string Rnd() { return BitConverter.ToString(Bytes(16)).Replace("-", ""); }
    static string[] Lines(string f) { return File.ReadAllLines(Path.Combine(Dir, "..", "stubs", f)).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#').ToArray(); }
    static void LoadUsers() { foreach (var l in Lines("users.txt")) { var p = l.Split(new[] { ':' }, 4); Users[p[0]] = p.Skip(1).ToArray(); } }
    static Reply Json(object o, int s = 200) { return new Reply(s, Js.Serialize(o), "application/json"); }

    static int Main(string[] a)
    {
        if (a.Length == 2 && a[0] == "serve") return Serve(int.Parse(a[1]));
        if (a.Length == 4 && a[0] == "settings") return Settings(a[1], a[2], a[3]);
        if (a.Length == 3 && a[0] == "proxy") return Proxy(int.Parse(a[1]), new Uri(a[2]));
        Console.Error.WriteLine("usage: serve PORT | proxy PORT SERVERURL | settings BASEURL passport|loginserver TENANT (after signing in with the browser stand-in)");
        return 2;
    }

    static void Set(string key, string name, object v, RegistryValueKind k = RegistryValueKind.String)
    {
        using (var r = Registry.CurrentUser.CreateSubKey(key)) r.SetValue(name, v, k);
    }

    static int Settings(string url, string mode, string tenant)
    {
        const string online = "SOFTWARE\\SolidWorks\\Licenses\\Online";
        if (mode == "passport")
        {
            // The launcher shares the session of the browser stand-in: its CASTGC cookie for this host, if signed in.
            string jar = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".standin-browser", "cookies.txt"), host = new Uri(url).Host;
            string cas = File.Exists(jar) ? File.ReadAllLines(jar).Select(l => l.Split('\t')).Where(c => c.Length == 7 && c[0].EndsWith(host) && c[5] == "CASTGC")
                .Select(c => c[6]).LastOrDefault() ?? "" : "";
            string f = SwymServer.SWSystemHelper.GetLauncherParamsFile(), u = SecurityElement.Escape(url);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, "<SWXAppLauncher><Eenvironment T3DSWYMER_CAS_URL=\"" + u + "\"/><Params CasCookie=\"" + SecurityElement.Escape(cas) + "\" MyAppsURL=\"" + u
                + "/myapps\" Tenant=\"" + SecurityElement.Escape(tenant) + "\"/></SWXAppLauncher>");
            using (var r = Registry.CurrentUser.OpenSubKey(online, true)) if (r != null) r.DeleteValue("SolidWorks", false);
        }
        else if (mode == "loginserver")
        {
            Set(online, "SolidWorks", 1, RegistryValueKind.DWord);
            Set("Software\\SolidWorks\\LoginManager", "SolidworksLoginBaseUrl", url);
            Set("Software\\SolidWorks\\LoginManager", "SolidworksLoginPageUrl", url + "/nidp/app/login?id=swapp&option=credential&lang=en");
        }
        else return 2;
        Set("Software\\Tellenix Systemes\\SolidWorksPDM\\Servers\\3DEXPERIENCE", "TenantId", tenant);
        Set("Software\\Tellenix Systemes\\DSDrive", "SelectedDriveId", tenant);
        Set("Software\\Tellenix Systemes\\DSDrive\\" + tenant, "TenantId", tenant);
        return 0;
    }

    static int Serve(int port)
    {
        Base = "http://127.0.0.1:" + port;
        LoadUsers();
        Clients = new HashSet<string>(Lines("clients.txt"));
        var hl = new HttpListener();
        hl.Prefixes.Add(Base + "/");
        hl.Start();
        Console.WriteLine("listening on " + Base);
        while (true) { var c = hl.GetContext(); ThreadPool.QueueUserWorkItem(_ => Run(c)); }
    }

    static void Run(HttpListenerContext c)
    {
        var o = c.Response;
        try
        {
            var q = c.Request;
            var r = new Request { Method = q.HttpMethod, Path = q.Url.AbsolutePath, Accept = q.Headers["Accept"] ?? "", Query = q.QueryString, Cookies = new Dictionary<string, string>() };
            foreach (var kv in (q.Headers["Cookie"] ?? "").Split(';'))
            {
                int i = kv.IndexOf('=');
                if (i > 0) r.Cookies[kv.Substring(0, i).Trim()] = kv.Substring(i + 1).Trim();
            }
            using (var s = new StreamReader(q.InputStream)) r.FormData = HttpUtility.ParseQueryString(q.HasEntityBody ? s.ReadToEnd() : "");
            string t;
            if (r.Cookies.TryGetValue("CASTGC", out t)) Tgts.TryGetValue(t, out r.User);
            var p = Handle(r);
            o.StatusCode = p.Status;
            o.ContentType = p.ContentType;
            if (p.Location != null) o.AddHeader("Location", p.Location);
            if (p.SetCookie != null) o.AddHeader("Set-Cookie", p.SetCookie);
            o.ContentLength64 = p.Body.Length;
            o.OutputStream.Write(p.Body, 0, p.Body.Length);
        }
        catch (Exception e) { Console.Error.WriteLine(e); o.StatusCode = 500; }
        try { o.Close(); } catch { }
    }

    static Reply Form(string action, string err)
    {
        return new Reply(200, "<html><body><p>" + HttpUtility.HtmlEncode(err) + "</p><form method=\"post\" action=\"" + HttpUtility.HtmlAttributeEncode(action)
            + "\"><input name=\"username\"/><input name=\"password\" type=\"password\"/><button>Sign in</button></form></body></html>", "text/html");
    }

    static bool Local(string s) { return s != null && (s == Base || s.StartsWith(Base + "/")); }
    static string Plus(string url, string q) { return url + (url.Contains("?") ? "&" : "?") + q; }
    static Reply Redirect(string loc) { return new Reply(302) { Location = loc }; }
    static object Me(string u) { return new { username = u, tenant = Users[u][1] }; }
    static object Platform(string[] u, bool services)
    {
        if (!services) return new { id = u[1], name = u[2] };
        return new { id = u[1], name = u[2], services = new[] { new { id = "3ddashboard", url = Base + "/dashboard" }, new { id = "3dspace", url = Base + "/space" }, new { id = "registry", url = Base + "/registry" } } };
    }

    static Reply Handle(Request r)
    {
        string p = r.Path, svc = r.Query["service"], u = r.User;
        bool json = r.Accept.Contains("application/json");
        if (r.Method == "POST" && (p == "/" || p == "/nidp/app/login" || p == "/cas/login"))
        {
            string n = r.FormData["username"], pw = r.FormData["password"];
            if (string.IsNullOrEmpty(n)) return new Reply(400, "missing username");
            string[] e;
            if (!Users.TryGetValue(n, out e) || e[0] != pw)
                return json ? Json(new { error = "invalid user name or password" }, 401) : Form(p + (svc != null ? "?service=" + Uri.EscapeDataString(svc) : ""), "Invalid user name or password.");
            string tgt = "TGT-" + Rnd();
            Tgts[tgt] = n;
            var ok = json ? Json(new { username = n, access_token = tgt }) : Redirect(Local(svc) ? svc : Base + "/3DPassport/my-profile");
            ok.SetCookie = "CASTGC=" + tgt + "; Path=/";
            return ok;
        }
        if (r.Method == "POST" && p == "/hbm/oauth/token") return Token(r.FormData);
        if (r.Method != "GET") return new Reply(405, "method not allowed");
        switch (p)
        {
            case "/": return new Reply(200, "ok");
            case "/nidp/app/login": return Form("/nidp/app/login", "");
            case "/cas/login":
                if (u == null) return Form("/cas/login" + (svc != null ? "?service=" + Uri.EscapeDataString(svc) : ""), "");
                if (svc == null) return Redirect(Base + "/3DPassport/my-profile");
                if (!Local(svc)) return Redirect(Plus(svc, "ticket=ST-" + Rnd()));
                var s = new Uri(svc);
                return Handle(new Request { Method = "GET", Path = s.AbsolutePath, Accept = r.Accept, Query = HttpUtility.ParseQueryString(s.Query), FormData = new NameValueCollection(), Cookies = r.Cookies, User = u });
            case "/3DPassport/my-profile":
                return u != null ? Json(Me(u)) : Redirect(Base + "/cas/login?service=" + Uri.EscapeDataString(Base + "/3DPassport/my-profile"));
            case "/api/authenticated/user/me": return u != null ? Json(Me(u)) : new Reply(401, "unauthorized");
            case "/cas/logout":
                string t;
                if (r.Cookies.TryGetValue("CASTGC", out t)) Tgts.TryRemove(t, out t);
                return new Reply(200, "signed out") { SetCookie = "CASTGC=; Path=/; Expires=Thu, 01 Jan 1970 00:00:00 GMT" };
            case "/myapps/api/v1/public/services/":
                return Json(new { platforms = Users.Values.GroupBy(x => x[1]).Select(g => Platform(g.First(), true)) });
            case "/space/":
                string tn = r.Query["tenant"];
                if (u == null || tn != Users[u][1]) return new Reply(403, "forbidden");
                string ss = Rnd();
                Spaces[ss] = tn;
                return new Reply(200, "ok") { SetCookie = "SPACESESSION=" + ss + "; Path=/space" };
            case "/space/ticket/get":
                string sid, st;
                return new Reply(200, r.Cookies.TryGetValue("SPACESESSION", out sid) && Spaces.TryGetValue(sid, out st) && st == r.Query["tenant"]
                    ? "ticket=" + Rnd() + "\nstatus=success" : "status=failure");
            case "/hbm/oauth/authorize": return Authorize(r.Query);
        }
        bool pic = p.StartsWith("/swym/api/user/getpicture/login/") && p.EndsWith("/format/normal");
        if (!pic && !new[] { "/myapps/api/v1/services/", "/myapps/api/pull/self", "/myapps/apps/compassrich", "/myapps/user/startup", "/swym/api/index/tk" }.Contains(p))
            return new Reply(404, "not found");
        if (u == null) return new Reply(401, "unauthorized");
        if (pic)
        {
            string n = p.Split('/')[6];
            if (!Users.ContainsKey(n)) return new Reply(404, "not found");
            int h = n.Aggregate(17, (a, ch) => a * 31 + ch) & 0xFFFFFF;
            using (var b = new Bitmap(64, 64))
            using (var m = new MemoryStream())
            {
                using (var g = Graphics.FromImage(b)) g.Clear(Color.FromArgb(255, Color.FromArgb(h)));
                b.Save(m, ImageFormat.Png);
                return new Reply(200, "", "image/png") { Body = m.ToArray() };
            }
        }
        switch (p)
        {
            case "/myapps/api/v1/services/": return Json(new { platforms = new[] { Platform(Users[u], true) } });
            case "/myapps/api/pull/self": return Json(new { platforms = new[] { Platform(Users[u], false) } });
            case "/myapps/apps/compassrich":
                return new Reply(200, "<apps><app><ID>X3Ddash_AP</ID><launchINFOS>" + SecurityElement.Escape(Base) + "/dashboard</launchINFOS></app></apps>", "text/xml");
            case "/myapps/user/startup": return Json(new { swym = new[] { new { url = Base + "/swym" } } });
            default: return Json(new { result = new { ServerToken = Rnd() } });
        }
    }

    static Reply Authorize(NameValueCollection q)
    {
        string cl = q["client_id"], ru = q["redirect_uri"], state = q["state"];
        Uri uri;
        if (q["response_type"] != "code" || cl == null || !Clients.Contains(cl) || ru == null || !(ru.StartsWith("http://127.0.0.1:") || ru.StartsWith("http://localhost:"))
            || !Uri.TryCreate(ru, UriKind.Absolute, out uri) || (uri.Host != "127.0.0.1" && uri.Host != "localhost"))
            return Json(new { error = "invalid_request" }, 400);
        string code = Rnd();
        Codes[code] = new[] { cl, ru };
        return Redirect(Plus(ru, "code=" + code + (state != null ? "&state=" + Uri.EscapeDataString(state) : "")));
    }

    static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    static string B64(string s) { return B64(Encoding.UTF8.GetBytes(s)); }

    static Reply Token(NameValueCollection f)
    {
        string code = f["code"] ?? "";
        string[] c;
        lock (Codes)
            if (f["grant_type"] != "authorization_code" || !Codes.TryGetValue(code, out c) || c[0] != f["client_id"] || c[1] != f["redirect_uri"] || !Codes.TryRemove(code, out c))
                return Json(new { error = "invalid_grant" }, 400);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string jwt = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + B64(Js.Serialize(new { sub = c[0], iat = now, exp = now + 3600 }));
        using (var h = new HMACSHA256(Key)) jwt += "." + B64(h.ComputeHash(Encoding.ASCII.GetBytes(jwt)));
        Console.WriteLine("issued token " + jwt);
        return Json(new { access_token = jwt, token_type = "Bearer", expires_in = 3600 });
    }

    // An HTTP proxy that asks for Basic credentials of a user in users.txt (407 without them) and
    // relays each request it accepts to the stand-in server, whatever host it names: .NET sends no
    // request for a loopback address through a proxy, so the library is given a name that only
    // this proxy reaches. One request a connection once relayed.
    static int Proxy(int port, Uri server)
    {
        LoadUsers();
        var tl = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
        tl.Start();
        Console.WriteLine("proxy listening on 127.0.0.1:" + port);
        while (true) { var c = tl.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Relay(c, server)); }
    }

    static string ReadHead(Stream s)
    {
        var b = new List<byte>();
        int x;
        while ((x = s.ReadByte()) >= 0)
        {
            b.Add((byte)x);
            int n = b.Count;
            if (n >= 4 && b[n - 4] == '\r' && b[n - 3] == '\n' && b[n - 2] == '\r' && b[n - 1] == '\n') return Encoding.ASCII.GetString(b.ToArray());
        }
        return null;
    }

    static void Relay(System.Net.Sockets.TcpClient c, Uri server)
    {
        using (c)
        using (var s = c.GetStream())
        {
            try
            {
                string head;
                while ((head = ReadHead(s)) != null)
                {
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    var first = lines[0].Split(' ');
                    var hs = lines.Skip(1).Select(h => h.Split(new[] { ':' }, 2)).Where(h => h.Length == 2).ToList();
                    Func<string, string> header = name => hs.Where(h => h[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h[1].Trim()).FirstOrDefault();
                    var len = int.Parse(header("Content-Length") ?? "0");
                    var body = new byte[len];
                    for (int i = 0, n; i < len && (n = s.Read(body, i, len - i)) > 0; i += n) { }
                    var auth = header("Proxy-Authorization") ?? "";
                    string[] up = null, u;
                    if (auth.StartsWith("Basic ")) up = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
                    if (up == null || up.Length != 2 || !Users.TryGetValue(up[0], out u) || u[0] != up[1])
                    {
                        var r = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"stand-in proxy\"\r\nContent-Length: 0\r\n\r\n");
                        s.Write(r, 0, r.Length);
                        continue;
                    }
                    var target = new Uri(first[1]);
                    using (var t = new System.Net.Sockets.TcpClient(server.Host, server.Port))
                    using (var ts = t.GetStream())
                    {
                        var sb = new StringBuilder(first[0] + " " + target.PathAndQuery + " HTTP/1.1\r\n");
                        foreach (var h in hs)
                            if (!h[0].Trim().StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !new[] { "connection", "host" }.Contains(h[0].Trim().ToLowerInvariant()))
                                sb.Append(h[0] + ":" + h[1] + "\r\n");
                        var req = Encoding.ASCII.GetBytes(sb.Append("Host: " + server.Authority + "\r\nConnection: close\r\n\r\n").ToString());
                        ts.Write(req, 0, req.Length);
                        ts.Write(body, 0, body.Length);
                        ts.CopyTo(s);
                    }
                    return;
                }
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
        }
    }
}
