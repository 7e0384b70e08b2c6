using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NUnit.Framework;
using DraroTia;

namespace Security.Tests
{
    /// <summary>
    /// Passport mode and HomeByMe against stubs/StandInServer, signed in with the browser stand-in, as the README starts them.
    /// </summary>
    public class StandInTests
    {
        static readonly string Out = TestContext.CurrentContext.TestDirectory;
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Out, "..", "stubs"));
        static readonly string StandIn = Path.Combine(Out, "StandInServer.exe");
        Process mServer;
        string mBaseUrl;
        readonly System.Collections.Concurrent.ConcurrentQueue<string> mServerLines = new System.Collections.Concurrent.ConcurrentQueue<string>();

        static string Run(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.AreEqual(0, p.ExitCode, file + " " + args);
                return output;
            }
        }

        /// <summary>Starts a long-running mode of the stand-in server once it says it listens.</summary>
        static Process StartStandIn(string args, string firstLine)
        {
            Process p = Process.Start(new ProcessStartInfo("mono", StandIn + " " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            StringAssert.StartsWith(firstLine, p.StandardOutput.ReadLine());
            return p;
        }

        [OneTimeSetUp]
        public void StartStandIns()
        {
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            int port = 19000 + new Random().Next(500);
            mBaseUrl = "http://127.0.0.1:" + port;
            mServer = StartStandIn("serve " + port, "listening on");
            new Thread(() => { string line; while ((line = mServer.StandardOutput.ReadLine()) != null) mServerLines.Enqueue(line); }) { IsBackground = true }.Start();
            Run(Path.Combine(Stubs, "xdg-open"), "--sign-in " + mBaseUrl + " alice Wonder1and");
            Run("mono", StandIn + " settings " + mBaseUrl + " passport R1132100001");
            loginManagerUtils.SWHttpService.mPassportUrl = null;
        }

        [OneTimeTearDown]
        public void StopStandIns()
        {
            mServer.Kill();
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int open(string path, int flags);
        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int dup(int fd);
        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int dup2(int fd, int to);

        static string CasCookieInBrowserJar()
        {
            string jar = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".standin-browser", "cookies.txt");
            return File.ReadAllLines(jar).Select(l => l.Split('\t')).Single(f => f.Length == 7 && f[5] == "CASTGC")[6];
        }

        [Test]
        public void PassportJobsReturnWhatTheStandInIssued()
        {
            LoginManagerClient client = new LoginManagerClient();
            Assert.AreEqual(mBaseUrl + "/dashboard", client.getPlatformURL());
            Assert.AreEqual(mBaseUrl + "/registry", client.getRegistryURL());
            Assert.AreEqual(mBaseUrl, client.getPassportURL());
            Assert.AreEqual(mBaseUrl + "/myapps", client.getmyAppsURL());
            Assert.AreEqual(mBaseUrl + "/swym", client.get3DSwymURL());
            Assert.AreEqual(mBaseUrl + "/space", client.getSpaceURL());
            Assert.AreEqual("R1132100001", client.getTenantId());
            Assert.AreEqual("Alice Design", client.getTenantName());
            Assert.AreEqual("R1132100001", client.getTenantIds());

            string cookie = CasCookieInBrowserJar();
            StringAssert.StartsWith("TGT-", cookie);
            Assert.AreEqual(cookie, client.GetCookie());
            Assert.AreEqual(cookie, client.getCASCookie());
            Assert.AreEqual(cookie, client.getAccessToken());

            string ticket = client.getLoginTicket(mBaseUrl + "/space");
            StringAssert.IsMatch("^[0-9A-F]{32}$", ticket);
            Assert.AreNotEqual(ticket, client.getLoginTicket(mBaseUrl + "/space"));
        }

        [Test]
        public void HomeByMeBrowserSignInKeepsTheIssuedToken()
        {
            LoginManagerClient.HomeByMeLoginBrowser(mBaseUrl + "/hbm", "hbm-desktop");
            string token = LoginManagerClient.getHBMAccessToken();
            Thread.Sleep(200);
            CollectionAssert.Contains(mServerLines.ToArray(), "issued token " + token);
            Assert.IsFalse(LoginManagerClient.isByMePlatformTokenExpired(token));
        }

        [Test]
        public void ProxyCredentialsArePromptedOnceStoredReadBackAndClearedByReset()
        {
            int proxyPort = 19600 + new Random().Next(300);
            string proxy = "http://127.0.0.1:" + proxyPort;
            string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Process proxyServer = StartStandIn("proxy " + proxyPort + " " + mBaseUrl, "proxy listening");
            try
            {
                // A passport name that only the proxy reaches, in launcher settings of their own, with
                // the cookie of a browser that signs in through the proxy from a home of its own.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                string passport = "http://passport.standin:" + new Uri(mBaseUrl).Port;
                Run("env", "HOME=" + config + " http_proxy=http://alice:Wonder1and@127.0.0.1:" + proxyPort + " " + Path.Combine(Stubs, "xdg-open") + " --sign-in " + passport + " alice Wonder1and");
                Run("env", "HOME=" + config + " mono " + StandIn + " settings " + passport + " passport R1132100001");
                string output = null;
                // No earlier session's cookie to fall back on.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Tellenix Systemes\\SolidWorks Shared\\Servers\\3DEXPERIENCE"))
                    key.DeleteValue("CAS", false);
                Func<string, int> prompts = input =>
                {
                    ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Out, "Example.exe") + " tenants") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                    info.EnvironmentVariables["http_proxy"] = proxy;
                    using (Process p = Process.Start(info))
                    {
                        p.StandardInput.Write(input);
                        p.StandardInput.Close();
                        output = p.StandardOutput.ReadToEnd();
                        string errors = p.StandardError.ReadToEnd();
                        p.WaitForExit();
                        return Regex.Matches(errors, "proxy user name").Count;
                    }
                };
                // A wrong password is not stored, so the next lookup prompts again.
                Assert.GreaterOrEqual(prompts("alice\nwrong\n"), 1);
                Assert.AreEqual(1, prompts("alice\nWonder1and\n"));
                Assert.AreEqual(0, prompts(""));
                // The cookie is checked and the platform read through the proxy with the stored credentials.
                StringAssert.Contains("name: Alice Design", output);

                loginManagerUtils.SWHttpService.InitializeProxyCredential(new Uri(proxy).Host);
                Assert.AreEqual("alice", loginManagerUtils.SWHttpService.GetProxyUsername());
                Assert.AreEqual("Wonder1and", loginManagerUtils.SWHttpService.GetProxyPassword());
                loginManagerUtils.SWHttpService.Reset();
                Assert.AreEqual(1, prompts("alice\nWonder1and\n"));

                // The other prompt, here in this process, with a user name past 16 characters.
                string stdinFile = Path.GetTempFileName(), user, password;
                File.WriteAllText(stdinFile, new string('u', 40) + "\nWonder1and\n");
                int stdin = dup(0);
                dup2(open(stdinFile, 0), 0);
                try
                {
                    Assert.IsTrue(loginManagerUtils.SWHttpService.PromptForCredentials(out user, out password));
                }
                finally
                {
                    dup2(stdin, 0);
                }
                Assert.AreEqual(new string('u', 40), user);
                Assert.AreEqual("Wonder1and", password);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                proxyServer.Kill();
            }
        }

        [Test]
        public void StopHBMListenerEndsAWaitingSignIn()
        {
            // An unknown client: the server never redirects back, so the sign-in waits on its listener.
            Thread signIn = new Thread(() => LoginManagerClient.HomeByMeLoginBrowser(mBaseUrl + "/hbm", "unknown-client"));
            signIn.Start();
            Thread.Sleep(1500);
            Assert.IsTrue(signIn.IsAlive);
            new LoginManagerClient().stopHBMListener();
            Assert.IsTrue(signIn.Join(5000));
        }
    }
}
