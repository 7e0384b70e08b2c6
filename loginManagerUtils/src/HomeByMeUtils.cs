using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace loginManagerUtils
{
    public class HomeByMeUtils
    {
        static readonly object mHBMLock = new object();
        static HttpListener mHBMListener = null;
        static string mHBMAccessToken = null;
        static readonly TimeSpan mHBMTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Signs in through the default browser (OAuth code flow with a loopback redirect) and keeps the access token.
        /// </summary>
        public static void HomeByMeLoginBrowser(string serverHBM, string clientId)
        {
            HttpListener listener = null;
            try
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                string redirectUri = "http://127.0.0.1:" + port + "/";
                listener = new HttpListener();
                listener.Prefixes.Add(redirectUri);
                lock (mHBMLock)
                {
                    stopHBMListener();
                    mHBMListener = listener;
                }
                listener.Start();

                string state = Guid.NewGuid().ToString("N");
                string url = serverHBM + "/oauth/authorize?response_type=code&client_id=" + Uri.EscapeDataString(clientId)
                    + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&state=" + state;
                try
                {
                    System.Diagnostics.Process.Start(url);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Mono on Linux does not open a URL by itself: hand it to the desktop's opener.
                    System.Diagnostics.Process.Start("xdg-open", url);
                }

                string code = null;
                DateTime deadline = DateTime.UtcNow + mHBMTimeout;
                while (code == null)
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return;
                    IAsyncResult pending = listener.BeginGetContext(null, null);
                    if (!pending.AsyncWaitHandle.WaitOne(left))
                        return;
                    HttpListenerContext context = listener.EndGetContext(pending);
                    NameValueCollection query = context.Request.QueryString;
                    bool done = query["code"] != null || query["error"] != null;
                    bool ok = !string.IsNullOrEmpty(query["code"]) && query["state"] == state;
                    string page = ok ? "Sign-in complete." : "Sign-in failed.";
                    byte[] body = Encoding.UTF8.GetBytes("<html><body><p>" + page + " You can close this window.</p></body></html>");
                    context.Response.StatusCode = done ? 200 : 404;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.OutputStream.Close();
                    if (ok)
                        code = query["code"];
                    else if (done)
                        return;
                }

                NameValueCollection form = new NameValueCollection();
                form["grant_type"] = "authorization_code";
                form["code"] = code;
                form["client_id"] = clientId;
                form["redirect_uri"] = redirectUri;
                string reply;
                using (WebClient client = new WebClient())
                {
                    reply = Encoding.UTF8.GetString(client.UploadValues(serverHBM + "/oauth/token", "POST", form));
                }
                Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(reply) as Dictionary<string, object>;
                object token;
                if (data != null && data.TryGetValue("access_token", out token) && token is string && ((string)token).Length > 0)
                    mHBMAccessToken = (string)token;
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (mHBMLock)
                {
                    if (mHBMListener == listener)
                        stopHBMListener();
                }
            }
        }

        /// <summary>
        /// The access token kept by the last sign-in, null before any.
        /// </summary>
        public static string getHBMAccessToken()
        {
            return mHBMAccessToken;
        }

        /// <summary>
        /// True when the JWT's exp is past or the token cannot be read.
        /// </summary>
        public static bool isByMePlatformTokenExpired(string token)
        {
            try
            {
                string[] parts = token.Split('.');
                if (parts.Length < 3)
                    return true;
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                Dictionary<string, object> claims = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object exp;
                if (claims == null || !claims.TryGetValue("exp", out exp) || exp == null || exp is string)
                    return true;
                return Convert.ToDouble(exp) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Stops and closes the redirect listener if it runs.
        /// </summary>
        public static void stopHBMListener()
        {
            lock (mHBMLock)
            {
                if (mHBMListener == null)
                    return;
                try
                {
                    mHBMListener.Close();
                }
                catch (Exception)
                {
                }
                mHBMListener = null;
            }
        }
    }
}
