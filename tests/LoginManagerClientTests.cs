using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using NUnit.Framework;
using DraroTia;
using loginManagerCore;
using loginManagerUtils;

namespace Security.Tests
{
    /// <summary>
    /// Login-server mode against a login server played by a listener in the test.
    /// </summary>
    public class LoginManagerClientTests
    {
        HttpListener mServer;
        string mBaseUrl;

        [OneTimeSetUp]
        public void StartServer()
        {
            int port = 18700 + new Random().Next(200);
            mBaseUrl = "http://127.0.0.1:" + port + "/";
            mServer = new HttpListener();
            mServer.Prefixes.Add(mBaseUrl);
            mServer.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\SolidWorks\\Licenses\\Online"))
                key.SetValue("SolidWorks", 1);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\SolidWorks\\LoginManager"))
                key.SetValue("SolidworksLoginBaseUrl", mBaseUrl);
        }

        void Serve()
        {
            while (mServer.IsListening)
            {
                HttpListenerContext context;
                try { context = mServer.GetContext(); } catch { return; }
                string form = new StreamReader(context.Request.InputStream).ReadToEnd();
                bool ok = form == "username=alice&password=Wonder1and";
                context.Response.StatusCode = ok ? 200 : 401;
                byte[] body = Encoding.UTF8.GetBytes(ok ? "{\"username\":\"alice\",\"access_token\":\"TK-" + Guid.NewGuid().ToString("N") + "\"}" : "{}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        [OneTimeTearDown]
        public void StopServer()
        {
            mServer.Close();
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\SolidWorks\\Licenses\\Online");
        }

        [Test]
        public void LoginStoresUserAndLogoutRemovesItWithNotifications()
        {
            int logins = 0, logouts = 0;
            LoginManagerClient client = new LoginManagerClient(() => logins++, () => logouts++);
            client.Logout();
            LoginResponse response = client.login("alice", "Wonder1and");
            Assert.AreEqual("alice", response.userName);
            StringAssert.StartsWith("TK-", response.accessToken);
            Assert.AreEqual(response.accessToken, client.getLoggedInUser().accessToken);
            Assert.AreEqual(response.accessToken, client.getAccessToken());
            Assert.AreEqual("http://t/x?a=1&access_token=" + response.accessToken, client.formatAccessURL("http://t/x?a=1"));

            client.Logout();
            Assert.IsNull(client.getLoggedInUser());
            Thread.Sleep(1500);
            Assert.AreEqual(1, logins);
            Assert.AreEqual(1, logouts);
        }

        [Test]
        public void WrongOrMissingCredentialsThrowTheirCodeAndStoreNothing()
        {
            LoginManagerClient client = new LoginManagerClient();
            client.Logout();
            Assert.AreEqual(loginManagerStatusCode.AUTHENTICATION_ERROR, Assert.Throws<LoginManagerException>(() => client.login("alice", "wrong")).statusCode);
            Assert.AreEqual(loginManagerStatusCode.INVALID_PASSWORD, Assert.Throws<LoginManagerException>(() => client.login("alice", "")).statusCode);
            Assert.IsNull(client.getLoggedInUser());
            Assert.AreEqual(loginManagerStatusCode.AUTHENTICATION_ERROR, Assert.Throws<LoginManagerException>(() => client.formatAccessURL("http://t/")).statusCode);
        }

        [Test]
        public void UnreachableServerGivesItsCode()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\SolidWorks\\LoginManager"))
                key.SetValue("SolidworksLoginBaseUrl", "http://127.0.0.1:9/");
            try
            {
                LoginManagerClient client = new LoginManagerClient();
                client.Logout();
                Assert.AreEqual(loginManagerStatusCode.UNABLE_TO_CONNECT_TO_SERVER, Assert.Throws<LoginManagerException>(() => client.login("alice", "Wonder1and")).statusCode);
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\SolidWorks\\LoginManager"))
                    key.SetValue("SolidworksLoginBaseUrl", mBaseUrl);
            }
        }

        [Test]
        public void HomeByMeTokenExpiryReadsTheJwtExp()
        {
            Func<long, string> jwt = exp => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":" + exp + "}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.IsFalse(LoginManagerClient.isByMePlatformTokenExpired(jwt(now + 600)));
            Assert.IsTrue(LoginManagerClient.isByMePlatformTokenExpired(jwt(now - 600)));
            Assert.IsTrue(LoginManagerClient.isByMePlatformTokenExpired("not-a-token"));
            Assert.IsNull(LoginManagerClient.getHBMAccessToken());
        }
    }
}
