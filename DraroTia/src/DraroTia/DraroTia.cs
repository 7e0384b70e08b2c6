/*
 * Wraps a login core behind a client that finds the cached user, shows a browser-based sign-in
 * dialog when there is none, and hands out tokens, cookies and platform URLs. Two branches run
 * throughout: when SWHttpService.isPlatFormSupported or use3DpassportID is true, login goes
 * through the passport pages and a CAS cookie; otherwise credentials go to a login server URL read
 * from the registry. LoginForm hosts a WebBrowser whose page script calls back through
 * ScriptManager into LoginForm.LoginPOST, which calls LoginManagerClient.login(userName, password)
 * and closes the dialog. A FileSystemWatcher on the user details file turns its creation and
 * deletion into the login and logout callbacks. notificationLock serializes those callbacks with
 * login, Logout and the cached-user lookup.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Net;
using System.IO;
using SHDocVw;
using mshtml;
using loginManagerUtils;
using loginManagerCore;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;

namespace DraroTia
{
    public enum loginStatusCode
    {
        SUCCESS = 0,
        FAIL = 1,
        CANCELLED = 2
    }

    /// <summary>
    /// Callbacks with no arguments that FileMonitor_Changed invokes when the user details file
    /// appears (login) or disappears (logout); either may be null, and then that event is ignored.
    /// </summary>
    public delegate void LoginHandlerDelegate();
    public delegate void LogoutHandlerDelegate();

    public class LoginManagerClient
    {
        /// <summary>
        /// Shared by the watcher callback, both login overloads, getLoggedInUser and Logout; C#
        /// locks are reentrant on the same thread, so login can call getLoggedInUser while holding
        /// it.
        /// </summary>
        private object notificationLock = new object();
        private LogoutHandlerDelegate mLogoutHandlerDelegate;
        private LoginHandlerDelegate mLoginHandlerDelegate;
        private loginManagerCore.LoginManagerCore mloginManager = new loginManagerCore.LoginManagerCore(false, null);
        private loginManagerUtils.langCode mUiLangCode;
        private bool mPersistLogin = false;
        /// <summary>
        /// Watches the folder of the current Windows user's details file; the constructor sets
        /// which events are wired.
        /// </summary>
        private System.IO.FileSystemWatcher mfileWatcher = new System.IO.FileSystemWatcher();

        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);

        /// <summary>
        /// Static, so one dialog is tracked across all client instances; login disposes any
        /// leftover form before it creates a new one.
        /// </summary>
        static LoginForm mForm;

        /// <summary>
        /// All arguments are optional; a null delegate means that change is not reported to the
        /// caller.
        /// </summary>
        public LoginManagerClient(LoginHandlerDelegate loginDel = null,
                                  LogoutHandlerDelegate logoutDel = null,
                                  loginManagerUtils.langCode uiLangCode = default(loginManagerUtils.langCode))
        {
            mLoginHandlerDelegate = loginDel;
            mLogoutHandlerDelegate = logoutDel;
            mUiLangCode = uiLangCode;

            mfileWatcher.NotifyFilter = (NotifyFilters.LastAccess | NotifyFilters.LastWrite
                                       | NotifyFilters.FileName | NotifyFilters.DirectoryName);

            // Only Created and Deleted are subscribed, so rewriting the file in place raises no
            // callback even though the notify filter includes write and access times.
            mfileWatcher.Deleted += new FileSystemEventHandler(FileMonitor_Changed);
            mfileWatcher.Created += new FileSystemEventHandler(FileMonitor_Changed);

            // No Filter is set, so every file in this directory raises events; FileMonitor_Changed
            // discards those whose path is not the details file.
            mfileWatcher.Path = System.IO.Path.GetDirectoryName(mloginManager.getUserDetailsFileName(System.Environment.UserName));

            //Begin watching.
            mfileWatcher.EnableRaisingEvents = true;

            // Launcher info is only initialized on the platform branch; the same two-flag test
            // selects the branch in the methods below.
            if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
            {
                loginManagerUtils.SWHttpService.InitializeLauncherInfo();
            }

        }

        /// <summary>
        /// Nothing sets the watcher's SynchronizingObject, so this runs on a thread-pool thread and
        /// the delegates are called off the UI thread.
        /// </summary>
        private void FileMonitor_Changed(Object sender, FileSystemEventArgs e)
        {
            //Make sure the watcher fires for the right JSON file
            if (String.Compare(e.FullPath, mloginManager.getUserDetailsFileName(System.Environment.UserName), true) == 0)
            {
                // A callback waits here while login or Logout holds the lock, and login or Logout
                // waits while a callback runs.
                lock (notificationLock)
                {
                    // Dispatches on the enum's name; any other change type matches neither case
                    // and is ignored.
                    switch (e.ChangeType.ToString())
                    {
                        case "Created":
                            if (mLoginHandlerDelegate != null)
                                mLoginHandlerDelegate();
                            break;

                        case "Deleted":
                            if (mLogoutHandlerDelegate != null)
                                mLogoutHandlerDelegate();
                            break;
                    }
                }
            }
        }

        public string GetCookie()
        {
            // Reads the CAS cookie for the passport URL; getAccessToken uses it as its last
            // fallback, and LoginForm stores it on downloads and checks it on the profile page.
            return SWHttpService.GetCasCookieWinINet(SWHttpService.GetPassportUrl());
        }

        public void setCookie(bool setCookie)
        {
            // LoginForm sets this true once the browser reaches the profile page with a cookie,
            // and false on any other page or on a file download.
            mloginManager.isCookieSet = setCookie;
        }

        public void setLoginPageHTMLData(string html)
        {
            // The same HTML goes to both the core and SWHttpService.
            mloginManager.setLoginPageHTMLData(html);
            loginManagerUtils.SWHttpService.setHTMLmyProfile(html);
        }

        public void setLoginPageJSONData(string json)
        {
            mloginManager.setLoginPageJSONData(json);
        }

        private bool isConnectedToInternet()
        {
            // Only the boolean result is returned; the connection flags written to desc are
            // dropped.
            int desc;
            return InternetGetConnectedState(out desc, 0);
        }

        //Check that the authentication server is reachable
        private bool isAuthenticationServerReachable()
        {
            try
            {
                // This assignment is process-wide: every later ServicePointManager connection in
                // the process is limited to TLS 1.1 and 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

                if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
                {
                    // The platform branch probes the profile URL; the other branch probes a fixed
                    // login address.
                    return loginManagerUtils.SWHttpService.isWebSiteIsAvailable(LoginMgrUtils.getPassportUrlMyProfile());
                }
                else
                {
                    return loginManagerUtils.SWHttpService.isWebSiteIsAvailable("https://login.product.example/nidp/app/login");
                }
            }
            catch (System.Exception ex)
            {
                // The user sees the message box, and login then still throws NO_INTERNET_ACCESS.
                MessageBox.Show(ex.Message, "Login Error");
                return false;
            }
        }

        /// <summary>
        /// A null or empty registry value falls back to a default in both branches, so the registry
        /// can override the URL but does not have to be set.
        /// </summary>
        private string getLoginServerUrl()
        {
            string loginUrl = "";

            if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
            {
                // The registry value is looked up under the profile URL as its name; if it is
                // missing, the passport URL is used.
                loginUrl = LoginMgrUtils.getLoginManagerRegStr(LoginMgrUtils.getPassportUrlMyProfile());
                if (loginUrl == null || loginUrl == "")
                {
                    loginUrl = LoginMgrUtils.getPassportUrl();
                }
            }
            else
            {
                //Get the login service URL from the registry.
                loginUrl = LoginMgrUtils.getLoginManagerRegStr("SolidworksLoginBaseUrl");
                if (loginUrl == null || loginUrl == "")
                    loginUrl = @"https://login.product.example";
            }
            return loginUrl;
        }

        [STAThread]
        public LoginResponse login()
        {
            // This is checked before the cached-login lookup, so even a signed-in user gets
            // NO_INTERNET_ACCESS when the server is unreachable.
            if (!isAuthenticationServerReachable())
            {
                // Thrown before the lock is taken and before any dialog is created.
                throw new LoginManagerException(loginManagerStatusCode.NO_INTERNET_ACCESS);
            }
            
            // Held for the whole interactive login, including the modal dialog, so watcher
            // callbacks queue until the dialog closes.
            lock (notificationLock)
            {
                LoginResponse response = null;
                response = getLoggedInUser();

                if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
                {
                    //if 3DPassport  is present, but cookie is not synced with login page then sync the Cookie.
                    if (response == null)
                    {
                        // When the platform branch finds no cached user, it syncs the cookie once
                        // and looks again before any dialog is shown.
                        SWHttpService.SyncSWCasCookie();
                        response = getLoggedInUser();
                    }
                }


                //don't display login dialog if already logged in.
                if (response == null)
                {
                    // mForm is static, so a form left by an earlier call is disposed first.
                    if (mForm != null)
                    {
                        mForm.Dispose();
                        mForm = null;
                    }

                    // The last argument false makes the form load the login page rather than the
                    // logout page.
                    mForm = new LoginForm(this, mUiLangCode, false);
                    mForm.BringToFront();

                    // Blocks until the form closes, whether by LoginPOST, the page's Cancel call,
                    // Escape or the window's close box.
                    DialogResult dialogresult = mForm.ShowDialog();
                    if (dialogresult != DialogResult.Cancel)
                    {
                        if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
                        {
                            //if 3DPassport cookie is not available load the Login page again and hope to get it this time
                            if (!SWHttpService.CheckCasCookie(SWHttpService.GetPassportUrl(), SWHttpService.GetCASCookie()))
                            { 
                                login();
                            }
                        }
                    }
                    else if (dialogresult == DialogResult.Cancel)
                    {
                        // A form closed after a successful LoginPOST still leaves a cached user,
                        // so the registry cleanup below runs only when nobody is logged in.
                        response = getLoggedInUser();
                        if (response == null)
                        {
                            //canceling from ReLogin or Login dialog.Erase the login information 
                            //from Registry as well
                            string lastRunSW = @"Software\SolidWorks\SolidWorks 2022\General\Last Run SolidWorks";
                            string dslPath = @"SOFTWARE\Tellenix Systemes\SolidWorks Shared\Servers\3DEXPERIENCE";

                            try
                            {
                                using (RegistryKey localRegistry = Registry.CurrentUser.CreateSubKey(lastRunSW))
                                {
                                    localRegistry.SetValue("SOLIDWORKS_LOGIN_STATUS", "");
                                }

                                using (RegistryKey localRegistry = Registry.CurrentUser.CreateSubKey(dslPath))
                                {
                                    localRegistry.SetValue("CAS", "");
                                }
                            }
                            catch
                            { }
                        }
                    }

                    // The cached user comes first; the form's own copy is used only when the core
                    // has none, and it is null if LoginPOST never succeeded.
                    response = getLoggedInUser();
                    if (response == null)
                        response = mForm.response;

                    //Dispose of the dialog form
                    if (mForm != null)
                    {
                        mForm.Dispose();
                        mForm = null;
                    }
                }
                // Null means no user after the dialog, which getCASCookie treats as a failed
                // re-login.
                return response;
            }
        }

        /// <summary>
        /// Credential login used by LoginForm.LoginPOST; the download and profile-page paths both
        /// call it with empty strings.
        /// </summary>
        public LoginResponse login(string userName, string password)
        {
            lock (notificationLock)
            {
                LoginResponse response = null;
                // If someone is already logged in, that user's response is returned and the
                // credentials are never sent.
                response = getLoggedInUser();

                //don't perform a login if there is already a login, 
                //force a logout first
                if (response == null)
                {               
                    // Resolved on each call, so a registry change takes effect on the next login.
                    string loginUrl = getLoginServerUrl();
                    try
                    {
                        // The current Windows user name keys the stored login, the same key that
                        // getLoggedInUser and Logout use.
                        LoggedInUser loggedInUser = mloginManager.doUserLogin(userName, password, System.Environment.UserName, loginUrl, true);
                        
                        // A null user from the core yields a null response rather than an
                        // exception.
                        if (loggedInUser != null)
                        {
                            response = new LoginResponse();
                            LoginMgrUtils.copyLoginResponse(loggedInUser, ref response);
                        }
                    }
                    catch (LoginManagerException ex)
                    {
                        throw ex;
                    }                    
                }
                return response;
            }
        }

        /// <summary>
        /// Builds a new LoginResponse from the core's current user on each call; returns null when
        /// nobody is logged in.
        /// </summary>
        public LoginResponse getLoggedInUser()
        {
            lock (notificationLock)
            {
                LoggedInUser user = mloginManager.getCurrentlyLoggedInUser(System.Environment.UserName);
                LoginResponse loginResponse = null;
                if (user != null)
                {
                    loginResponse = new LoginResponse();
                    LoginMgrUtils.copyLoginResponse(user, ref loginResponse);
                }
                return loginResponse;
            }
        }

        /// <summary>
        /// Tries sources in order and stops at the first non-null: the core's token when a user is
        /// logged in, then on the platform branch getCASCookie, then GetCookie. This method takes
        /// no lock of its own, yet getCASCookie can log out and run the interactive login.
        /// </summary>
        public string getAccessToken()
        {
            LoggedInUser user = mloginManager.getCurrentlyLoggedInUser(System.Environment.UserName);

            string retVal = null;
            if (user != null)
            {
                try
                {
                    retVal = mloginManager.getAccessToken(System.Environment.UserName);
                }
                catch (LoginManagerException ex)
                {
                    throw ex;
                }
            }

            if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
            {
                //try CAS cookie from CEF JSON data or from registry
                if (retVal == null)
                {
                    // getCASCookie returns an empty string, not null, when its re-login yields no
                    // user, so the registry read below runs only when SWHttpService.GetCASCookie
                    // itself gave null.
                    retVal = getCASCookie();

                    //try from Registry directly
                    if (retVal == null)
                    {
                        retVal = GetCookie();
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Logs out on the core only when a user is logged in, but still clears the stored login
        /// information when nobody was.
        /// </summary>
        public void Logout()
        {
            lock (notificationLock)
            {
                try
                {
                    LoginResponse loginResponse = getLoggedInUser();
                    if (loginResponse != null)
                    {
                        mloginManager.doUserLogout(System.Environment.UserName);

                        if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
                        {
                            // Call 3dp login UI 
                            LoginForm form = new LoginForm(this, mUiLangCode, true);

                            getLoggedInUser();
                        }
                    }

                    // CEF Data has to be removed
                    loginManagerUtils.SWHttpService.SetLoginInformation(null);

                }
                catch (LoginManagerException ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Lets the core rewrite the target URL for the current Windows user; a
        /// LoginManagerException goes to the caller.
        /// </summary>
        public string formatAccessURL(string targetUrl)
        {
            try
            {
                targetUrl = mloginManager.formatAccessUrl(targetUrl, System.Environment.UserName);
            }
            catch (LoginManagerException ex)
            {
                throw ex;
            }
            return targetUrl;
        }

        /// <summary>
        /// The URL and tenant getters below pass straight through to SWHttpService.
        /// </summary>
        public string getPlatformURL()
        {
            return SWHttpService.GetPlatFormURL();
        }
        public string getRegistryURL()
        {
            return SWHttpService.GetRegistryURL();
        }
        public string getPassportURL()
        {
            return SWHttpService.GetPassportUrl();
        }

        /// <summary>
        /// If the stored CAS cookie fails the check, this logs out and runs the interactive login
        /// once. That can show a dialog or throw NO_INTERNET_ACCESS. Returns empty when the re-login yields
        /// no user.
        /// </summary>
        public string getCASCookie()
        {
            string cookie = "";

            if (SWHttpService.CheckCasCookie(SWHttpService.GetPassportUrl(), SWHttpService.GetCASCookie()))
            {
                cookie = SWHttpService.GetCASCookie();
            }
            //Re-login once
            else
            {
                Logout();

                if (login() != null)
                {
                    SWHttpService.SyncSWCasCookie();
                    cookie = SWHttpService.GetCASCookie();
                }
            }

            return cookie;
        }

        public string getmyAppsURL()
        {
            return SWHttpService.GetmyAppsURL();
        }

        public string getTenantId()
        {
            return SWHttpService.GetTenantId();
        }
        public string get3DSwymURL()
        {
            return SWHttpService.GetSwymUrl();
        }

        public string getTenantName()
        {
            return SWHttpService.getTenantName();
        }

        public string getTenantIds()
        {
            string[] tenantIds = SWHttpService.GetTenantIds();
            // Drops null and empty entries before joining: {"a", "", null, "b"} becomes "a,b", and
            // an array holding only empty ids gives an empty string.
            return string.Join(",", tenantIds.Where(s => !string.IsNullOrEmpty(s)));
        }


        public string getLoginTicket(string spaceurl)
        {
            // Arguments are evaluated left to right and the last one is getCASCookie, so asking
            // for a ticket can trigger a logout and an interactive re-login.
            return SWHttpService.GetLoginTicket(this.getPassportURL(), spaceurl, SWHttpService.GetCPLMTenant(), this.getCASCookie());
        }

        public string getSpaceURL()
        {
            return SWHttpService.GetSpaceURL();
        }

        /// <summary>
        /// The HomeByMe members forward to HomeByMeUtils; the three static ones need no client
        /// instance.
        /// </summary>
        public void stopHBMListener()
        {
            HomeByMeUtils.stopHBMListener();
        }

        public static string getHBMAccessToken()
        {
            return HomeByMeUtils.getHBMAccessToken();
        }

        public static void HomeByMeLoginBrowser(string serverHBM, string clientId)
        {
            HomeByMeUtils.HomeByMeLoginBrowser(serverHBM, clientId);
        }

        public static bool isByMePlatformTokenExpired(string token)
        {
            return HomeByMeUtils.isByMePlatformTokenExpired(token);
        }
    }
}

namespace DraroTia
{
    /***************************** LoginForm class **********************************************/
    public partial class LoginForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Both URLs come from the registry; when either one is null, the script for the account
        /// links is not injected.
        /// </summary>
        private string resetPwdUrl;
        private string createAccUrl;
        private string loginPageUrl;
        /// <summary>
        /// Set only by LoginPOST after a successful login; LoginManagerClient.login reads it
        /// through response.
        /// </summary>
        private LoginResponse _response;
        private LoginManagerClient mParent;
        private loginManagerUtils.langCode mUiLangCode;

        /// <summary>
        /// The logout flag picks the page: true loads the passport logout URL, false the login
        /// page.
        /// </summary>
        public LoginForm(LoginManagerClient parent, loginManagerUtils.langCode uiLangCode, bool logout)
        {
            InitializeComponent();
            mParent = parent;
            mUiLangCode = uiLangCode;
            resetPwdUrl = LoginMgrUtils.getLoginManagerRegStr("resetPwdUrl");
            createAccUrl = LoginMgrUtils.getLoginManagerRegStr("createAccUrl");
            // Page script calls LoginPOST and Cancel on this object through window.external.
            browserControl.ObjectForScripting = new ScriptManager(this);
            browserControl.DocumentCompleted += browserControl_DocumentCompleted;

            loginPageUrl = logout ? getLogoutPageUrl() : getLoginPageUrl();
            browserControl.Navigate(loginPageUrl);

            // The ActiveX browser exists once Navigate has run; Mono's WebBrowser has none.
            try
            {
                // BeforeNavigate2 and FileDownload are hooked straight on the COM object because
                // the managed WebBrowser does not expose them; the form still works without them.
                object activeX = browserControl.ActiveXInstance;
                new ComAwareEventInfo(typeof(DWebBrowserEvents2_Event), "BeforeNavigate2").AddEventHandler(activeX, new DWebBrowserEvents2_BeforeNavigate2EventHandler(webBrowser_BeforeNavigate2));
                new ComAwareEventInfo(typeof(DWebBrowserEvents2_Event), "FileDownload").AddEventHandler(activeX, new DWebBrowserEvents2_FileDownloadEventHandler(LoginForm_FileDownload));
            }
            catch (NotSupportedException)
            {
            }
        }

        public LoginResponse response
        {
           get { return _response;}
        }

        /// <summary>
        /// Get the logout page URL.
        /// </summary>
        private string getLogoutPageUrl()
        {
            return LoginMgrUtils.getPassportUrlLogout();
        }

        /// <summary>
        /// The platform branch uses the passport URL as it is; the other branch uses a registry URL
        /// or a default, localized below.
        /// </summary>
        private string getLoginPageUrl()
        {
            string url = "";

            if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
            {
                url = LoginMgrUtils.getPassportUrl();
            }
            else 
            {
            url = LoginMgrUtils.getLoginManagerRegStr("SolidworksLoginPageUrl");
            if (url == null || url == "")
                    url = "https://login.product.example/nidp/app/login?id=swapp&option=credential&lang=en";
            
            //Update the login UI so that the language displayed is the UI language selected.
            string langToReplace = "&lang=" + loginManagerUtils.LoginMgrUtils.getWebLangCode(mUiLangCode);
            // Replaces every "&lang=en" with the UI language: if getWebLangCode returns xx, the
            // suffix becomes "&lang=xx". A registry URL without "&lang=en" keeps its own language.
            url = url.Replace("&lang=en", langToReplace);
        }
            return url;
        }

        /// <summary>
        /// ActiveDocument false means the browser is about to download a file rather than show a
        /// page; the download is cancelled and treated as the end of sign-in.
        /// </summary>
        private void LoginForm_FileDownload(bool ActiveDocument, ref bool Cancel)
        {
            if (!ActiveDocument)
            {
                Cancel = true;
                // Stores the cookie and clears the core's cookie flag; LoginPOST with empty
                // credentials then logs in through the client and closes the form.
                SWHttpService.SetLoggedInUserCASCookie(mParent.GetCookie());
                mParent.setCookie(false);
                LoginPOST("", "");
            }
        }

        /// <summary>
        /// Runs before each navigation and adds the Number.isInteger shim to the current document;
        /// DocumentCompleted adds it again once the new page has loaded.
        /// </summary>
        private void webBrowser_BeforeNavigate2(
                            object pDisp, 
                            ref object URL, 
                            ref object Flags, 
                            ref object TargetFrameName,
                            ref object PostData, ref object Headers, ref bool Cancel)
        {
            //This javascript exists only to fix IE 8's missing of Number.isInteger
            string script = getIsIntegerPolyfillScript();

            //Fix Number.isInteger missing in IE 8
            browserControl.Document.InvokeScript("execScript", new object[] { script, "JavaScript" });
        }

        private string getFindIndexPolyfillScript()
        {
            // The step comments end in \n because the pieces are joined into one line; without it
            // each // comment would swallow the code after it. The shim is defined only when
            // findIndex is absent and returns the first index whose predicate is truthy, or -1:
            // [4, 7, 9] with x > 5 gives 1.
            return "" +
            "if (!Array.prototype.findIndex) {" +
            "  Object.defineProperty(Array.prototype, 'findIndex', {" +
            "    value: function(predicate) {" +
            "    // 1. Let O be ? ToObject(this value).\n" +
            "      if (this == null) {" +
            "        throw new TypeError('this is null or not defined');" +
            "      }" +
            "      var o = Object(this);" +
            "     // 2. Let len be ? ToLength(? Get(O, 'length')).\n" +
            "      var len = o.length >>> 0;" +
            "      // 3. If IsCallable(predicate) is false, throw a TypeError exception.\n" +
            "     if (typeof predicate !== 'function') {" +
            "        throw new TypeError('predicate must be a function');" +
            "      }" +
            "      // 4. If thisArg was supplied, let T be thisArg; else let T be undefined.\n" +
            "     var thisArg = arguments[1];" +
            "      // 5. Let k be 0.\n" +
            "      var k = 0;" +
            "      // 6. Repeat, while k < len\n" +
            "      while (k < len) {" +
            "        // a. Let Pk be ! ToString(k).\n" +
            "        // b. Let kValue be ? Get(O, Pk).\n" +
            "        // c. Let testResult be ToBoolean(? Call(predicate, T, « kValue, k, O »)).\n" +
            "        // d. If testResult is true, return k.\n" +
            "        var kValue = o[k];" +
            "        if (predicate.call(thisArg, kValue, k, o)) {" +
            "          return k;" +
            "        }" +
            "        // e. Increase k by 1.\n" +
            "        k++;" +
            "      }" +
            "      // 7. Return -1.\n" +
            "      return -1;" +
            "    }" +
            "  });" +
            "}";
        }

        private string getIsIntegerPolyfillScript()
        {
            // Keeps an existing Number.isInteger; the fallback accepts only finite numbers equal
            // to their floor: 5 and -2 pass, while 5.5, Infinity, NaN and the string "5" fail.
            return "" +
               "Number.isInteger = Number.isInteger || function(value) {" +
               "  return typeof value === 'number' &&" +
               "    isFinite(value) &&" +
               "    Math.floor(value) === value;" +
               "};";
        }

        /// <summary>
        /// After each page load it injects both shims, detects the profile page on the platform
        /// branch to finish sign-in, then adds the account-link functions.
        /// </summary>
        private void browserControl_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            string script = getFindIndexPolyfillScript();
            //Fix findIndex missing in IE 8
            browserControl.Document.InvokeScript("execScript", new object[] { script, "JavaScript" });

            script = getIsIntegerPolyfillScript();
            //Fix Number.isInteger missing in IE 8
            browserControl.Document.InvokeScript("execScript", new object[] { script, "JavaScript" });

            try
            {
                if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
                {
                    string json = null;
                    string title = null;

                    // The first script element inside the body is taken as the page's JSON data.
                    HtmlElement BodyTag = browserControl.Document.GetElementsByTagName("body")[0];
                    title = browserControl.DocumentTitle;

                    // try to get CEF json data 
                    if (BodyTag.GetElementsByTagName("Script")[0] != null)
                    {
                        json = BodyTag.GetElementsByTagName("Script")[0].InnerText;
                    }

                    string relativeUrl = browserControl.Url.AbsolutePath.ToLower();

                    // The page counts as the profile page when its title equals the platform's
                    // title, ignoring case, or when the title or path contains "profile".
                    if (string.Compare(title, "3DEXPERIENCE Platform", StringComparison.OrdinalIgnoreCase) == 0 ||
                        (title.ToLower().Contains("profile")) ||
                        (relativeUrl.Contains("profile")))
                    {
                        if (mParent.GetCookie() != null)
                        {
                            // Navigate is asynchronous, so the HTML read next comes from the page
                            // that just completed, not from the login page.
                            browserControl.Navigate(getLoginPageUrl());
                            string html = browserControl.Document.GetElementsByTagName("HTML")[0].OuterHtml;

                            mParent.setLoginPageHTMLData(html);
                            mParent.setLoginPageJSONData(json);
                            
                            // HTML, JSON and the cookie flag are stored on the client before
                            // LoginPOST logs in and closes the form; the cookie sync comes last.
                            mParent.setCookie(true);
                            LoginPOST("", "");
                            SWHttpService.SyncSWCasCookie();
                        }
                    }
                    else
                    {
                        // Any other page clears the stored HTML and the cookie flag.
                        mParent.setLoginPageHTMLData("");
                        mParent.setCookie(false);
                    }
                }
            }
            catch	// no CEF json data 
            {	}

            if (resetPwdUrl != null && createAccUrl != null)
            {
                HtmlElement headTag = browserControl.Document.GetElementsByTagName("head")[0];
                HtmlElement scriptTag = browserControl.Document.CreateElement("script");
                IHTMLScriptElement element = (IHTMLScriptElement)scriptTag.DomElement;
                // The doubled braces are string.Format escapes that become single braces; {0} and
                // {1} take the reset-password and create-account URLs, which the functions open in
                // new windows.
                string scriptFunc = string.Format(@"
                function openForgotPassword()
			    {{
				    window.open(""{0}"");
			    }}
                function openCreateId()
		        {{	
				    window.open(""{1}"");
			    }}", resetPwdUrl, createAccUrl);
                        element.text = scriptFunc;
                headTag.AppendChild(scriptTag);
            }
        }

        /// <summary>
        ///     Interop object to be exposed for scripting
        /// </summary>
        [ComVisible(true)]
        public class ScriptManager
        {
            LoginForm mForm;

            public ScriptManager(LoginForm form)
            {
                mForm = form;
            }

            /// <summary>
            /// Called from page script; forwards to the form's LoginPOST.
            /// </summary>
            public void LoginPOST(string userName, string password)
            {
                mForm.LoginPOST(userName, password);
            }

            /// <summary>
            /// Closes the form, which ends ShowDialog in LoginManagerClient.login.
            /// </summary>
            public void Cancel()
            {
                mForm.Close();
            }
        }

        /// <summary>
        /// On success it copies the client's response into _response and closes the form; a null
        /// response still closes it and leaves response null.
        /// </summary>
        public void LoginPOST(string userName, string password)
        {
            try
            {
                LoginResponse response = mParent.login(userName, password);

                if (response != null)
                {
                    _response = new LoginResponse();
                    _response.copyFrom(response);
                }

                this.Close();            
            }
            catch (LoginManagerException ex)
            {
                // On failure the form stays open and the message is written into the page's
                // loginError element so the user can try again.
                browserControl.Document.GetElementById("loginError").InnerHtml =
                    "<td style=\"padding: 10px\"><div>Login failed, please try again.</div></td></tr>";
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the dialog like Cancel; returning true marks the key as handled.
            if (keyData == Keys.Escape)
            {
                this.Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
    /***************************** LoginForm class **********************************************/
}
