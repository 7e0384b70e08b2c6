/*
 * Works out the sign-in state for a CAS-style passport server and reads data from the platform
 * services behind it. It takes the passport URL, the service-list URL, the tenant and the CASTGC
 * cookie from the newest of three launcher sources. It checks a cookie by fetching the user's
 * profile and copies accepted cookies into the registry. Platform calls go through
 * GetUserPlatFormData, which asks the passport's CAS login for the target service with the cookie
 * attached. Proxy credentials come from Windows Credential Manager or a prompt, are tested against
 * the passport and are saved back. All state sits in static fields, so calls that build service
 * URLs return empty until a launcher reader has set mMyAppsURL.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using Microsoft.Win32;
using SwymServer;
using System.Net.Http;

namespace loginManagerUtils
{
    public class SWHttpService
    {
        /// <summary>
        /// Cached app-list XML; it is kept only when non-empty, so a failed fetch is tried again on
        /// the next call to GetCompassApps.
        /// </summary>
        static string compassApps = "";
        /// <summary>
        /// Passport base that GetPassportUrl returns while mPassportUrl is still null.
        /// </summary>
        public const string loginManagerPassportUrlDefault = "https://eu1-ds-iam.3dexperience.3ds.com";
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Flag for InternetGetCookieEx so cookies marked HttpOnly come back too; the CASTGC
        /// readers below search that result.
        /// </summary>
        private const int INTERNET_COOKIE_HTTPONLY = 8192;
        /// <summary>
        /// Base URL of the service-list server, set only by the launcher readers; every service URL
        /// here is built on it.
        /// </summary>
        public static string mMyAppsURL = null;
        public static string mPassportUrl = null;
        public static string mPlatformURL = null;
        /// <summary>
        /// CASTGC value, set by a launcher reader, by SyncSWCasCookie or by
        /// SetLoggedInUserCASCookie; senders strip a leading "CASTGC=", so both forms work.
        /// </summary>
        public static string mCASCookie;
        public static string mTenant;
        /// <summary>
        /// Captured sign-in page text, written by setHTMLmyProfile.
        /// </summary>
        static string mHTMLmyprofilePage;
        /// <summary>
        /// Cached services JSON from GetMyAppsUrls; an empty reply is not cached, so the fetch
        /// repeats.
        /// </summary>
        public static string mMyAppURLsNew;
        /// <summary>
        /// The "platforms" array as JavaScriptSerializer returns it, an object array of
        /// dictionaries, refreshed by each InitPlatform call.
        /// </summary>
        public static dynamic mPlatforms = null;
        /// <summary>
        /// Proxy host name; it is also the Credential Manager target under which the proxy pair is
        /// read, written and deleted.
        /// </summary>
        public static string mProxyUrl;
        /// <summary>
        /// Current proxy pair; Reset sets them to empty strings, which makes the next
        /// GetProxyUsername or GetProxyPassword look them up again.
        /// </summary>
        public static string mProxyUserName = null;
        public static string mProxyPassword = null;

        /// <summary>
        /// Returns the WinINet cookies for a URL as one "name=value; name=value" string; when the
        /// buffer is too small the size argument receives the needed size.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetGetCookieEx", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetGetCookieEx(string lpszUrl, string lpszCookieName,
            StringBuilder lpszCookieData, ref int lpdwSize, int dwFlags, IntPtr lpReserved);

        [DllImport("wininet.dll", EntryPoint = "InternetSetCookieEx", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetSetCookieEx(string lpszUrlName, string lpszCookieName,
            string lpszCookieData, int dwFlags, IntPtr dwReserved);

        /// <summary>
        /// Values of the Win32 credential types; only GENERIC is used here.
        /// </summary>
        public enum CRED_TYPE : int
        {
            GENERIC = 1,
            DOMAIN_PASSWORD = 2,
            DOMAIN_CERTIFICATE = 3,
            DOMAIN_VISIBLE_PASSWORD = 4,
            MAXIMUM = 5      // Maximum supported cred type
        }

        /// <summary>
        /// Mirrors the Win32 CREDENTIALW layout, so field order and types must stay as they are for
        /// CredWrite and for PtrToStructure in InitializeProxyCredential.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CREDENTIAL
        {
            public int flags;
            public int type;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string targetName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME lastWritten;
            /// <summary>
            /// Byte count of the secret that credentialBlob points to; it does not include a
            /// terminating zero.
            /// </summary>
            public int credentialBlobSize;
            public IntPtr credentialBlob;
            public int persist;
            public int attributeCount;
            public IntPtr credAttribute;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string targetAlias;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string userName;
        };

        /// <summary>
        /// PERSIST_LOCAL_MACHINE keeps the stored proxy pair across logon sessions for this user on
        /// this computer.
        /// </summary>
        private enum CRED_PERSIST : uint
        {
            PERSIST_SESSION = 1,
            PERSIST_LOCAL_MACHINE = 2,
            PERSIST_ENTERPRISE = 3
        }

        /// <summary>
        /// CredRead allocates the block it returns in credentialPtr; it has to be released with
        /// CredFree.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, CRED_TYPE type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] UInt32 flags);

        [DllImport("Advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, CRED_TYPE type, int reservedFlag);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// the structure that contains the inputs and outputs from the dialog box
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CREDUI_INFO
        {
            /// <summary>
            /// cbSize must hold Marshal.SizeOf of the struct before a prompt call, as both prompt
            /// methods set it.
            /// </summary>
            public Int32 cbSize;
            public IntPtr hwndParent;
            public String pszMessageText;
            public String pszCaptionText;
            public IntPtr hbmBanner;
        }

        /// <summary>
        /// Different flags that control the CredUI behavior.
        /// </summary>
        [Flags]
        enum CREDUI_FLAGS
        {
            INCORRECT_PASSWORD = 0x1,
            DO_NOT_PERSIST = 0x2,
            REQUEST_ADMINISTRATOR = 0x4,
            EXCLUDE_CERTIFICATES = 0x8,
            REQUIRE_CERTIFICATE = 0x10,
            SHOW_SAVE_CHECK_BOX = 0x40,
            ALWAYS_SHOW_UI = 0x80,
            REQUIRE_SMARTCARD = 0x100,
            PASSWORD_ONLY_OK = 0x200,
            VALIDATE_USERNAME = 0x400,
            COMPLETE_USERNAME = 0x800,
            PERSIST = 0x1000,
            SERVER_CREDENTIAL = 0x4000,
            EXPECT_CONFIRMATION = 0x20000,
            GENERIC_CREDENTIALS = 0x40000,
            USERNAME_TARGET_CREDENTIALS = 0x80000,
            KEEP_USERNAME = 0x100000,
        }

        /// <summary>
        /// Win32 error numbers returned by CredUIPromptForCredentials; NO_ERROR means the dialog
        /// finished with OK.
        /// </summary>
        public enum CredUIReturnCodes
        {
            NO_ERROR = 0,
            ERROR_CANCELLED = 1223,
            ERROR_NO_SUCH_LOGON_SESSION = 1312,
            ERROR_NOT_FOUND = 1168,
            ERROR_INVALID_ACCOUNT_NAME = 1315,
            ERROR_INSUFFICIENT_BUFFER = 122,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_FLAGS = 1004,
        };

        /// <summary>
        /// Fills userName and password up to the given maximum character counts; pfSave reports the
        /// state of the save check box.
        /// </summary>
        [DllImport("credui")]
        private static extern CredUIReturnCodes CredUIPromptForCredentials(
            ref CREDUI_INFO credUiInfo,
            string targetName,
            IntPtr reserved1,
            int iError,
            StringBuilder userName,
            int maxUserName,
            StringBuilder password,
            int maxPassword,
            [MarshalAs(UnmanagedType.Bool)] ref bool pfSave,
            CREDUI_FLAGS flags);

        /// <summary>
        /// Stores a generic credential under target, which CredWrite replaces if one with the same
        /// target and type exists. The password goes in as UTF-16: "abc" gives six bytes in
        /// credentialBlobSize. The blob pointer comes from StringToCoTaskMemUni, which copies the
        /// same characters plus a terminator, so the size leaves the terminator out.
        /// InitializeProxyCredential reads it back by decoding exactly that many bytes as UTF-16.
        /// </summary>
        public static void writeCredToCredManager(string target, string userName, string password)
        {
            CREDENTIAL creden = new CREDENTIAL();
            creden.targetName = target;
            creden.type = (int)CRED_TYPE.GENERIC;
            creden.userName = userName;
            creden.attributeCount = 0;
            creden.persist = (int)CRED_PERSIST.PERSIST_LOCAL_MACHINE;
            byte[] bpw = System.Text.Encoding.Unicode.GetBytes(password);
            creden.credentialBlobSize = bpw.Length;
            // Native copy of the password; the finally block frees it whether CredWrite succeeds
            // or throws.
            creden.credentialBlob = Marshal.StringToCoTaskMemUni(password);
            try
            {
                // CredWrite takes the struct by reference; a false return turns into a
                // Win32Exception that carries the last error code.
                if (!CredWrite(ref creden, 0))
                {
                    // you can get the error code here if something goes wrong
                    // due to some mistake in the size of the credential structs
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(creden.credentialBlob);
            }
        }

        [DllImport("ole32.dll")]
        public static extern void CoTaskMemFree(IntPtr ptr);// This must be called for cleaning up the allocated memory by the API, other wise results in memory leakage.

        /// <summary>
        /// Returns 0 when the user confirms and then allocates outAuthBuffer in packed form; cancel
        /// returns 1223 (ERROR_CANCELLED) and leaves nothing to unpack.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        private static extern uint CredUIPromptForWindowsCredentials(ref CREDUI_INFO notUsedHere,
                                                                    int authError,
                                                                    ref uint authPackage,
                                                                    IntPtr InAuthBuffer,
                                                                    uint InAuthBufferSize,
                                                                    out IntPtr refOutAuthBuffer,
                                                                    out uint refOutAuthBufferSize,
                                                                    ref bool fSave,
                                                                    PromptForWindowsCredentialsFlags flags);

        /// <summary>
        /// Splits a packed buffer into user, domain and password; each ref count is a capacity on
        /// the way in and a length on the way out.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        private static extern bool CredUnPackAuthenticationBuffer(int dwFlags,
                                                            IntPtr pAuthBuffer,
                                                            uint cbAuthBuffer,
                                                            StringBuilder pszUserName,
                                                            ref int pcchMaxUserName,
                                                            StringBuilder pszDomainName,
                                                            ref int pcchMaxDomainame,
                                                            StringBuilder pszPassword,
                                                            ref int pcchMaxPassword);

        enum PromptForWindowsCredentialsFlags
        {
            /// <summary>
            /// The caller is responsible for supplying an authentication buffer and size of that buffer.
            /// </summary>
            CREDUIWIN_GENERIC = 0x01,

            /// <summary>
            /// Automatic mode the Credential Provider decides if to pre-populate any information and if the 
            /// user will be allowed to enter anything other than the username 
            /// </summary>
            CREDUIWIN_CHECKBOX = 0x02,

            /// <summary>
            /// Only Credential providers that support the input authentication package will be enumerated.
            /// </summary>
            CREDUIWIN_AUTHPACKAGE_ONLY = 0x10,

            /// <summary>
            /// Only the incoming cred will be enumerated.
            /// </summary>
            CREDUIWIN_IN_CRED_ONLY = 0x20,

            /// <summary>
            /// All administrators should be enumerated.
            /// </summary>
            CREDUIWIN_ENUMERATE_ADMINS = 0x100,

            /// <summary>
            /// Only incoming credential providers should be enumerated.
            /// </summary>
            CREDUIWIN_ENUMERATE_CURRENT_USER = 0x200,

            /// <summary>
            /// The NONE of the enumerated credential provider should drawn. The Only the secure tiles would be drawn.
            /// </summary>
            CREDUIWIN_SECURE_PROMPT = 0x1000,

            /// <summary>
            /// The dialog should be opened in the server session. Through this user can provide password from the server session.
            /// </summary>
            CREDUIWIN_PACK_32_WOW = 0x10000000
        }

        /// <summary>
        /// Shows the Windows credential dialog for the proxy host, unpacks the pair and makes it
        /// the current proxy pair. The pair is then tested with isValidCredentials: a working pair
        /// is saved to Credential Manager under mProxyUrl, a failing one is cleared by Reset. It
        /// returns true once a pair was unpacked, even if the test failed, so true means the user
        /// answered, not that the pair works. Cancel or an unpack failure returns false and leaves
        /// user and password null.
        /// </summary>
        public static bool PromptForWindowsCredentials(out string user, out string password)
        {
            user = null;
            password = null;
            CREDUI_INFO credUiInfo = new CREDUI_INFO();
            credUiInfo.pszCaptionText = "SOLIDWORKS.exe";
            // mProxyUrl is read here, so InitializeProxyCredential sets it before it calls this
            // method.
            credUiInfo.pszMessageText = "The server " + mProxyUrl + " is asking for your user name and password.";
            credUiInfo.cbSize = Marshal.SizeOf(credUiInfo);

            // Auth package 0 with no input buffer opens the dialog empty, with no user name filled
            // in.
            uint authPackage = 0;
            uint outAuthBufferSize = 0;
            IntPtr outAuthBuffer = IntPtr.Zero;
            bool save = false;
            uint result = CredUIPromptForWindowsCredentials(ref credUiInfo,
                0,
                ref authPackage,
                IntPtr.Zero,
                0,
                out outAuthBuffer,
                out outAuthBufferSize,
                ref save,
                PromptForWindowsCredentialsFlags.CREDUIWIN_GENERIC | PromptForWindowsCredentialsFlags.CREDUIWIN_CHECKBOX);

            // Each buffer holds 100 characters; a longer user name or password makes the unpack
            // call fail, and the method then returns false.
            StringBuilder usernameBuf = new StringBuilder(100);
            StringBuilder passwordBuf = new StringBuilder(100);
            StringBuilder domainBuf = new StringBuilder(100);

            int maxUserName = 100;

            int maxDomain = 100;

            int maxPassword = 100;
            // Only a zero result, the OK case, goes on to unpack; the buffer is freed on both the
            // success and the failure branch below.
            if (result == 0)
            {
                if (CredUnPackAuthenticationBuffer(0, outAuthBuffer, outAuthBufferSize, usernameBuf,
                                                     ref maxUserName, domainBuf, ref maxDomain, passwordBuf, ref maxPassword))
                {
                    // The buffer from the dialog is freed with CoTaskMemFree once it has been
                    // unpacked, or once unpacking has failed.
                    CoTaskMemFree(outAuthBuffer);

                    // only store one proxy username and password, using for SOLIDWORKS Generic requirement
                    mProxyUserName = user = usernameBuf.ToString();
                    mProxyPassword = password = passwordBuf.ToString();
                    // Tests the pair by fetching the passport page through the proxy; Reset
                    // deletes the stored entry and blanks both fields.
                    if (!isValidCredentials(mProxyUserName, mProxyPassword))
                    {
                        Reset();
                    }
                    else
                    {
                        writeCredToCredManager(mProxyUrl, mProxyUserName, mProxyPassword);
                    }
                    return true;
                }
                CoTaskMemFree(outAuthBuffer);
            }

            return false;
        }

        /// <summary>
        /// Older CredUI dialog with mProxyUrl as its target. The fields are filled and tested from
        /// the buffers whatever code the dialog returns, so a cancelled dialog leaves empty strings
        /// behind. Only the return value reports whether the dialog ended with NO_ERROR. As in
        /// PromptForWindowsCredentials, a working pair is written to Credential Manager and a
        /// failing one is cleared by Reset.
        /// </summary>
        public static bool PromptForCredentials(out string user, out string password)
        {
            // The buffers hold 100 characters each, matching the max values passed to the dialog.
            StringBuilder userpassword = new StringBuilder(100);
            StringBuilder username = new StringBuilder(100);
            CREDUI_INFO credUiInfo = new CREDUI_INFO();
            credUiInfo.cbSize = Marshal.SizeOf(credUiInfo);

            bool Savecredential = false;
            // GENERIC_CREDENTIALS treats the input as a plain user name and password;
            // ALWAYS_SHOW_UI shows the dialog even when a saved pair exists.
            CREDUI_FLAGS dwFlags = (CREDUI_FLAGS.GENERIC_CREDENTIALS | CREDUI_FLAGS.ALWAYS_SHOW_UI);

            CredUIReturnCodes returncode = CredUIPromptForCredentials(
                    ref credUiInfo,
                    mProxyUrl,
                    IntPtr.Zero,
                    0,
                    username,
                    100,
                    userpassword,
                    100,
                    ref Savecredential,
                    dwFlags);

            // only store one proxy username and password, using for SOLIDWORKS Generic requirement
            mProxyUserName = user = username.ToString();
            mProxyPassword = password = userpassword.ToString();
            if (!isValidCredentials(mProxyUserName, mProxyPassword))
            {
                Reset();
            }
            else
            {
                writeCredToCredManager(mProxyUrl, mProxyUserName, mProxyPassword);
            }

            return returncode == CredUIReturnCodes.NO_ERROR;
        }

        /// <summary>
        /// Deletes the stored generic credential for the proxy host and blanks the pair. The empty
        /// strings make the next getter call read the store again; the entry is gone by then, so
        /// that read fails and the user is prompted. With no proxy host set, nothing changes.
        /// </summary>
        public static void Reset()
        {
            if (mProxyUrl != null)
            {
                CredDelete(mProxyUrl, CRED_TYPE.GENERIC, 0);
                mProxyUserName = String.Empty;
                mProxyPassword = String.Empty;
            }
        }

        /// <summary>
        /// Loads the stored proxy pair for this host, or prompts when none is stored. A null or
        /// empty host leaves every field, mProxyUrl included, as it was.
        /// </summary>
        public static void InitializeProxyCredential(string iProxyUrl)
        {
            if (!String.IsNullOrEmpty(iProxyUrl))
            {
                mProxyUrl = iProxyUrl;

                IntPtr credPtr;
                bool retval = CredRead(iProxyUrl, CRED_TYPE.GENERIC, 0, out credPtr);
                if (retval)
                {
                    // Copies the native credential into a managed struct, then copies
                    // credentialBlobSize bytes of the secret and decodes them as UTF-16, the form
                    // writeCredToCredManager stores.
                    CREDENTIAL credStruct = (CREDENTIAL)Marshal.PtrToStructure(credPtr, typeof(CREDENTIAL));
                    byte[] passwordBytes = new Byte[credStruct.credentialBlobSize];
                    Marshal.Copy(credStruct.credentialBlob, passwordBytes, 0, credStruct.credentialBlobSize);
                    mProxyPassword = System.Text.Encoding.Unicode.GetString(passwordBytes);
                    mProxyUserName = credStruct.userName;
                }
                else
                {
                    // The prompt method sets mProxyUserName and mProxyPassword itself; the out
                    // values it returns are not needed here.
                    string user, password;
                    PromptForWindowsCredentials(out user, out password);
                }

                // Releases the block CredRead allocated; the zero check skips the free when no
                // block was returned.
                if (!credPtr.Equals(IntPtr.Zero))
                {
                    CredFree(credPtr);
                    credPtr = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Asks the request's proxy, the system default, which URI it would use for the passport
        /// URL. GetProxy returns the destination itself when no proxy applies, and the passport
        /// text is then found inside it, so the result is empty. Otherwise only the proxy's host
        /// name is kept: a proxy URI with host p and port 8080 gives "p", and that host is the
        /// Credential Manager target.
        /// </summary>
        public static string GetProxyUrl(string iPassportUrl)
        {
            string proxy_url = "";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(iPassportUrl);
            Uri proxyURI = request.Proxy.GetProxy(request.RequestUri);

            if (proxyURI.ToString().IndexOf(iPassportUrl) < 0)
            {
                proxy_url = proxyURI.Host;
            }
            return proxy_url;
        }

        /// <summary>
        /// Looks up the proxy user name lazily while the field is null or empty. It first works out
        /// which URL the proxy would handle and then loads or prompts for the pair only when a
        /// proxy applies. With no proxy it returns the field unchanged, which is null at first or
        /// empty after Reset.
        /// </summary>
        public static string GetProxyUsername()
        {
            if (String.IsNullOrEmpty(mProxyUserName))
            {
                string passporturl = GetPassportUrl();

                // Without the platform marker file, and with the licensing value saying not to use
                // the passport ID, the fixed login page stands in for the passport URL.
                if (isPlatFormSupported() == false && !use3DpassportID())
                {
                    passporturl = "https://login.solidworks.com/nidp/app/login";
                }

                string proxyurl = GetProxyUrl(passporturl);
                if (proxyurl.Length>0)
                {
                    InitializeProxyCredential(proxyurl);
                }
            }

            return mProxyUserName;
        }

        /// <summary>
        /// Same lookup as GetProxyUsername, keyed on the password; a stored user name with an empty
        /// password still triggers the lookup, which may prompt.
        /// </summary>
        public static string GetProxyPassword()
        {
            if (String.IsNullOrEmpty(mProxyPassword))
            {
                string passporturl = GetPassportUrl();

                if (isPlatFormSupported() == false && !use3DpassportID())
                {
                    passporturl = "https://login.solidworks.com/nidp/app/login";
                }

                string proxyurl = GetProxyUrl(passporturl);
                if (proxyurl.Length > 0)
                {
                    InitializeProxyCredential(proxyurl);
                }
            }

            return mProxyPassword;
        }

        /// <summary>
        /// Fetches the same URL that the getters resolve the proxy for, with the given pair set as
        /// the proxy credentials. It returns true only when the final reply status is 200 OK.
        /// Redirects are followed by default, so the status is that of the last page.
        /// </summary>
        public static bool isValidCredentials(string username, string pwd)
        {
            string passporturl = GetPassportUrl();

            if (isPlatFormSupported() == false && !use3DpassportID())
            {
                passporturl = "https://login.solidworks.com/nidp/app/login";
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(passporturl);

            if (request.Proxy != null)
            {
                request.Proxy.Credentials = new NetworkCredential(username, pwd);
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                return false; //WebException is still thrown when you get 407 Not authorized
            }
        }

        /// <summary>
        /// Like isValidCredentials, but with the current proxy pair, which the getters may first
        /// load or prompt for. Any WebException, including a host that simply cannot be reached,
        /// runs Reset, so the stored proxy entry is deleted and the next lookup prompts again.
        /// </summary>
        public static bool isWebSiteIsAvailable(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            if (request.Proxy != null)
            {
                request.Proxy.Credentials = new NetworkCredential(GetProxyUsername(), GetProxyPassword());
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                Reset();
                return false; //WebException is still thrown when you get 407 Not authorized
            }
        }

        /// <summary>
        /// Reads one value under HKEY_LOCAL_MACHINE, opened read-only. The result is null when the
        /// key is missing, the key has no values, the value is missing, or any exception is thrown,
        /// such as denied access.
        /// </summary>
        public static object getValueFromHKLM(string subKey,string keyName)
        {
            object keyValue = null;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        if (key.ValueCount > 0)
                        {
                            keyValue = key.GetValue(keyName);
                        }
                    }
                }
            }
            catch
            {

            }
            return keyValue;
        }

        /// <summary>
        /// Same as getValueFromHKLM for HKEY_CURRENT_USER; all per-user settings in this class are
        /// read through it.
        /// </summary>
        public static object getValueFromHKCU(string subKey, string keyName)
        {
            object keyValue = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        if (key.ValueCount > 0)
                        {
                            keyValue = key.GetValue(keyName);
                        }
                    }
                }
            }
            catch
            {

            }
            return keyValue;
        }

        /// <summary>
        /// Creates the per-user key if it is missing and writes the cookie to its "CAS" string
        /// value; any failure is ignored.
        /// </summary>
        public static void saveCAScookieToRegistry(string subKey,string validCAScookie)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(subKey))
                {
                    regKey.SetValue("CAS", validCAScookie);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the cookie that CheckCasCookie last accepted and wrote under the shared servers
        /// key, or "" when none is stored.
        /// </summary>
        public static string getCAScookieFromRegistry()
        {
            string casCookie = "";
            object rtnValue = getValueFromHKCU("Software\\Tellenix Systemes\\SolidWorks Shared\\Servers\\3DEXPERIENCE", "CAS");
            if (rtnValue != null)
            {
                casCookie = (string)rtnValue;
            }
            return casCookie;
        }

        /// <summary>
        /// InitPlatform looks for the dashboard service in the first platform's service list and
        /// copies its URL. It is tried twice because GetMyAppsUrls caches only a non-empty reply,
        /// so the second try fetches again. If both fail, the dashboard app in the app-list XML is
        /// used. A URL found by an earlier call is kept, since neither step clears the field; the
        /// result is null if nothing was ever found.
        /// </summary>
        public static string GetPlatFormURL()
        {
            InitPlatform();

            if (string.IsNullOrEmpty(mPlatformURL))
            {
                InitPlatform();
            }


            if (String.IsNullOrEmpty(mPlatformURL))
            {
                GetAppsInfo(GetCompassApps());
            }
            return mPlatformURL;
        }

        

        public static string GetPassportUrl()
        {
            // The check is for null only, so an empty passport URL read from a launcher source is
            // returned as it is.
            if (mPassportUrl != null)
            {
                return mPassportUrl;
            }
            else
            {
                return loginManagerPassportUrlDefault;
            }
        }

        /// <summary>
        /// Checks the in-memory cookie with a profile request on every call; a missing or rejected
        /// cookie is replaced by the registry copy, which is returned without a check. A passing
        /// check also rewrites both registry copies.
        /// </summary>
        public static string GetCASCookie()
        {
            if (!CheckCasCookie(GetPassportUrl(), mCASCookie))
            {
                mCASCookie = getCAScookieFromRegistry();
            }

            return mCASCookie;
        }

        public static string GetmyAppsURL()
        {
            return mMyAppsURL;
        }

        /// <summary>
        /// mTenant counts only when a folder named after it exists under the user profile.
        /// Otherwise the selected drive id is read and the tenant id is looked up under a subkey
        /// named by it. For example, drive "d1" with tenant "t1": if the "t1" folder exists, "t1"
        /// is returned; if not, "d1" is returned. With no drive id the result is "", while mTenant
        /// may still have been replaced.
        /// </summary>
        public static string GetTenantId()
        {
            if (getValidateTenentId(mTenant))
            {
                return mTenant;
            }

            string tenantID = "";
            string subKey = "Software\\Tellenix Systemes\\DSDrive";

            object rtnValue = getValueFromHKCU(subKey, "SelectedDriveId");
            if (rtnValue != null)
            {
                tenantID = (string)rtnValue;

                rtnValue = getValueFromHKCU(subKey + "\\" + tenantID, "TenantId");
                if(rtnValue != null)
                {
                    mTenant = (string)rtnValue;
                }

                if (getValidateTenentId(mTenant))
                {
                    return mTenant;
                }
            }

            return tenantID;
        }

        /// <summary>
        /// Fetches the user's platforms through CAS and copies up to sixteen "id" values into a
        /// fixed array of sixteen slots, in order. A platform without an id leaves its slot null.
        /// An empty or non-JSON reply ends in the catch with every slot null. The array length is
        /// always sixteen.
        /// </summary>
        public static string [] GetTenantIds()
        {
            string [] tenantIds = new string[16];
            string strJson;
            StreamReader reader = new StreamReader(GetUserPlatFormData(GetmyAppsURL() + "/api/pull/self", ""));

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            strJson = reader.ReadToEnd();
            dynamic SysData = null;
            dynamic platforms = null;

            try
            {
                SysData = serializer.DeserializeObject(strJson);
                platforms = SysData["platforms"];

                if (platforms != null)
                {
                    // JavaScriptSerializer returns arrays as object arrays and objects as
                    // string-keyed dictionaries, which is why dynamic Length and ContainsKey work
                    // here.
                    for (int i = 0; i < platforms.Length && i < tenantIds.Length; i++)
                    {
                        if (platforms[i].ContainsKey("id"))
                        {
                            dynamic platform = platforms[i];

                            String platformId = platform["id"];
                            tenantIds[i] = platformId;
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
            
            return tenantIds;
        }

        /// <summary>
        /// Makes a series of GETs through one HttpClient whose cookie container starts with CASTGC
        /// for the passport host. The calls go to the passport root, the user's identity endpoint,
        /// the space root with the tenant and then the ticket endpoint. Earlier replies are read
        /// but not used; cookies they set stay in the container and go with later requests. Any
        /// failure returns "".
        /// </summary>
        public static string GetLoginTicket(string passporturl, string spaceurl, string tenantid, string cascookie )
        {
            string strTicket = "";
            try
            {
                // Accepts the cookie with or without its "CASTGC=" prefix.
                cascookie = cascookie.Replace("CASTGC=", "");
                var baseUri = new Uri(passporturl);

                // The container takes at most 20 cookies in total; the proxy pair is resolved now,
                // which may prompt if none is stored yet.
                var handler = new HttpClientHandler()
                {
                    CookieContainer = new CookieContainer(20),
                    DefaultProxyCredentials = new NetworkCredential(GetProxyUsername(), GetProxyPassword())
                };
                handler.CookieContainer.Add(baseUri, new Cookie("CASTGC", cascookie));

                HttpClient request = new HttpClient(handler);
                // .Result blocks until each reply arrives; request errors come wrapped in an
                // AggregateException, which the outer catch swallows.
                var httpCheckResponse = request.GetAsync(baseUri).Result;

                using (request)
                using (httpCheckResponse)
                {
                    string userMeUrl = passporturl + "/api/authenticated/user/me";
                    using (HttpResponseMessage response = request.GetAsync(userMeUrl).Result)
                    {
                        using (HttpContent content = response.Content)
                        {
                            string result = content.ReadAsStringAsync().Result;

                            string targeturl = spaceurl + "/?tenant=" + tenantid;
                            using (HttpResponseMessage accessresponse = request.GetAsync(targeturl).Result)
                            {
                                using (HttpContent accesscontent = accessresponse.Content)
                                {
                                    string accessresult = accesscontent.ReadAsStringAsync().Result;

                                    string ticketRequestUrl = spaceurl + "/ticket/get?tenant=" + tenantid + "&runasctx=preferred&accept=text/plain";
                                    using (HttpResponseMessage ticketResponse = request.GetAsync(ticketRequestUrl).Result)
                                    {
                                        using (HttpContent ticketResponsecontent = ticketResponse.Content)
                                        {
                                            string strTicketWebResult = ticketResponsecontent.ReadAsStringAsync().Result;
                                            // The first line holds the ticket as name=value and
                                            // the second the status. "t=X" followed by
                                            // "status=success" gives "X"; any other status gives
                                            // "".
                                            String[] strlistTicket = strTicketWebResult.Split('\n');

                                            if (strlistTicket.Length >= 2)
                                            {
                                                string ticket = strlistTicket[0];
                                                if(string.Compare(strlistTicket[1], "status=success", true) == 0)
                                                {
                                                    // With no '=' the index is -1, so Substring(0) keeps
                                                    // the whole first line before trimming.
                                                    int index = ticket.IndexOf("=");
                                                    ticket = ticket.Substring(index + 1);
                                                    ticket = ticket.Trim();
                                                    strTicket = ticket;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return strTicket;
        }

        //get platform url, only the platform url from my app iXMLStr
        public static bool GetAppsInfo(string iXMLStr)
        {
            // Scans every app element. When a child ID equals the dashboard app id (ignoring
            // case), that app's launchINFOS content becomes mPlatformURL. The break leaves only
            // the inner loop, so a later matching app overwrites an earlier one. Returns true if
            // any app matched.
            bool bSuccess = false;
            XmlDocument doc = new XmlDocument();
            // Without a resolver, external DTDs and entities referenced by the reply are not
            // fetched.
            doc.XmlResolver = null;
            // An empty list, as GetCompassApps gives when the fetch fails, holds no app.
            if (String.IsNullOrEmpty(iXMLStr))
            {
                return bSuccess;
            }
            // Malformed text throws an XmlException here, outside any catch, so it reaches the
            // caller.
            doc.LoadXml(iXMLStr);
            XmlNodeList appList = doc.GetElementsByTagName("app");
            for (int a = 0; a < appList.Count; a++)
            {
                XmlNodeList childlist = appList[a].ChildNodes;
                for (int i = 0; i < childlist.Count; i++)
                {
                    XmlNode childNode = childlist[i];
                    if (childNode.Name.Equals("ID", StringComparison.OrdinalIgnoreCase) &&
                        childNode.InnerXml.Equals("X3Ddash_AP", StringComparison.OrdinalIgnoreCase))
                    {
                        for (int j = 0; j < childlist.Count; j++)
                        {
                            if (childlist[j].Name.Equals("launchINFOS", StringComparison.OrdinalIgnoreCase))
                            {
                                // InnerXml keeps markup escapes such as "&amp;" as written, unlike
                                // InnerText.
                                mPlatformURL = childlist[j].InnerXml;
                                bSuccess = true;
                                break;
                            }
                        }
                    }
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Returns the cached list, or fetches it up to twice; after two empty results it stays ""
        /// and the next call tries again.
        /// </summary>
        public static string GetCompassApps()
        {
            if(!String.IsNullOrEmpty(compassApps))
            {
                return compassApps;
            }

            compassApps = GetCompassAppsInternal();

            if (String.IsNullOrEmpty(compassApps))
            {
                compassApps = GetCompassAppsInternal();
            }

            return compassApps;
        }

        /// <summary>
        /// Fetches the app list XML through CAS. A reply containing an HTML doctype is dropped, as
        /// is any exception, and both give "". With no service-list URL no request is made.
        /// </summary>
        public static string GetCompassAppsInternal()
        {
            string result = "";
            string myAppsURL = GetmyAppsURL();

            if (String.IsNullOrEmpty(myAppsURL))
            {
                return result;
            }

            string myAppsApi = myAppsURL + "/apps/compassrich";
            try
            {
                result = new StreamReader(GetUserPlatFormData(myAppsApi, "")).ReadToEnd();
                if (result.Contains("<!DOCTYPE html>")) //⚠️<!DOCTYPE html ! when tenant is not set properly
                {
                    result = "";
                }
            }
            catch
            {
            }

            return result;
        }


        /// <summary>
        /// Parses the services JSON, stores its platforms array in mPlatforms and looks only in the
        /// first platform for the dashboard service, copying its url into mPlatformURL. Any
        /// failure, such as an empty reply or an empty array, is swallowed and leaves mPlatformURL
        /// as it was. A null parse result also leaves the previous mPlatforms in place.
        /// </summary>
        public static void InitPlatform()
        {
            try
            {
                string myAppURLs = GetMyAppsUrls();

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                dynamic SysData = serializer.DeserializeObject(myAppURLs);

                if (SysData != null)
                {
                    mPlatforms = SysData["platforms"];
                }

                if (mPlatforms != null)
                {
                    if (mPlatforms[0].ContainsKey("services"))
                    {
                        dynamic myPlatform = mPlatforms[0];
                        dynamic services = myPlatform["services"];

                        if (services != null)
                        {
                            for (int i = 0; i < services.Length; i++)
                            {
                                if (services[i].ContainsKey("id"))
                                {
                                    dynamic service = services[i];
                                    if (service != null)
                                    {
                                        // Convert.ToString lets ids that are not strings, such as
                                        // numbers, be compared as text.
                                        string serviceId = Convert.ToString(service["id"]);
                                        if (serviceId.Equals("3ddashboard", StringComparison.OrdinalIgnoreCase))
                                        {
                                            mPlatformURL = service["url"];
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
           
        }

        public static string GetSpaceURL()
        {
            // Same lookup as the dashboard, for the space service, through GetPlatformServiceURL.
            return GetPlatformServiceURL("3dspace");
        }

        public static string GetRegistryURL()
        {
            return GetPlatformServiceURL("registry");
        }

        /// <summary>
        /// The url of the service with this id in the first platform entry, found as InitPlatform
        /// finds "3ddashboard". Empty when it is missing.
        /// </summary>
        private static string GetPlatformServiceURL(string iServiceId)
        {
            string url = "";
            // Refreshes mPlatforms first; if it is still null, indexing throws and the catch
            // returns "".
            InitPlatform();
            try
            {
                dynamic services = mPlatforms[0]["services"];
                for (int i = 0; i < services.Length; i++)
                {
                    if (services[i].ContainsKey("id") && Convert.ToString(services[i]["id"]).Equals(iServiceId, StringComparison.OrdinalIgnoreCase))
                    {
                        url = services[i]["url"];
                        break;
                    }
                }
            }
            catch
            {
            }
            return url;
        }

        /// <summary>
        /// The name of the current tenant in the platform list. Empty when it is missing.
        /// </summary>
        public static string getTenantName()
        {
            string tenantName = "";
            string tenantId = GetTenantId();
            InitPlatform();
            try
            {
                foreach (dynamic platform in mPlatforms)
                {
                    // Compares each platform id as text with GetTenantId's result, which may be a
                    // drive id fallback; the first match wins, and a null mPlatforms ends in the
                    // catch with "".
                    if (Convert.ToString(platform["id"]) == tenantId)
                    {
                        tenantName = platform["name"];
                        break;
                    }
                }
            }
            catch
            {
            }
            return tenantName;
        }

        /// <summary>
        /// Keeps the captured sign-in page data. Null clears it.
        /// </summary>
        public static void SetLoginInformation(string iLoginInformation)
        {
            setHTMLmyProfile(iLoginInformation);
        }

        /// <summary>
        /// Makes the signed-in user's cookie the current CAS cookie once the server accepts it, as
        /// SyncSWCasCookie does.
        /// </summary>
        public static void SetLoggedInUserCASCookie(string iCookie)
        {
            // CheckCasCookie makes a profile request and, when it passes, also writes the cookie
            // to both registry keys.
            if (CheckCasCookie(GetPassportUrl(), iCookie))
            {
                mCASCookie = iCookie;
            }
        }

        /// <summary>
        /// Builds the services JSON once and caches it when it is non-empty. The private endpoint
        /// is used when a tenant array comes back and a CAS cookie is available. Because
        /// GetTenantIds always returns sixteen slots, the cookie makes the choice. Before the cache
        /// is filled, each call makes the tenant request and the cookie check again.
        /// </summary>
        public static string GetMyAppsUrls()
        {
            if (String.IsNullOrEmpty(mMyAppURLsNew))
            {
                string [] tenantIds = GetTenantIds();
                string cascookie = GetCASCookie();
                if(tenantIds != null && tenantIds.Length>0 && !String.IsNullOrEmpty(cascookie))
                {
                    mMyAppURLsNew = GetMyAppsUrlsPublicOrPrivate(true);
                }
                else
                {
                    mMyAppURLsNew = GetMyAppsUrlsPublicOrPrivate();
                }
            }

            return mMyAppURLsNew;
        }

        /// <summary>
        /// Fetches the service list through CAS from the private or the public endpoint; with no
        /// service-list URL, or on any exception, the result is "".
        /// </summary>
        public static string GetMyAppsUrlsPublicOrPrivate(bool bPrivateURL=false)
        {
            string result = "";
            string myAppsURL = GetmyAppsURL();

            if (String.IsNullOrEmpty(myAppsURL))
            {
                return result;
            }

            string myAppsApi = null;
            
            if(bPrivateURL)
            {
                myAppsApi = myAppsURL + "/api/v1/services/";
            }
            else
            {
                myAppsApi = myAppsURL + "/api/v1/public/services/";
            }

            try
            {
                result = new StreamReader(GetUserPlatFormData(myAppsApi, "")).ReadToEnd();
            }
            catch
            {
            }  

            return result;
        }

        /// <summary>
        /// Sends the passport's CAS login a request naming the target as its service, with the
        /// cookie attached. With a valid cookie the CAS protocol answers with a redirect to the
        /// service, which the request follows, so the body is the service's reply. The URL encoding
        /// turns ":" into "%3a" and "/" into "%2f". strHeader is not read.
        /// </summary>
        public static Stream GetUserPlatFormData(string urlWebServices, string strHeader = "")
        {
            Stream returnData = null;
            string passportUrl = GetPassportUrl();

            // GetCASCookie makes its own profile request to check the cookie before this request
            // is sent.
            string casCookie = GetCASCookie();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(passportUrl + "/cas/login?service=" + HttpUtility.UrlEncode(urlWebServices));

            if (request.Proxy != null)
            {
                request.Proxy.Credentials = new NetworkCredential(GetProxyUsername(), GetProxyPassword());
            }

            request.Method = "GET";
            request.CookieContainer = new CookieContainer();
            // The cookie is added only for the passport host, so it goes with the login request
            // and not to the service host after the redirect.
            Cookie castgcCookie = new Cookie("CASTGC", casCookie.Replace("CASTGC=", ""));
            Uri cookieUri = new Uri(passportUrl);
            request.CookieContainer.Add(cookieUri, castgcCookie);
            try
            {
                // The reply is read whole and closed here, so its connection goes back to the pool.
                using (WebResponse response = request.GetResponse())
                {
                    returnData = new MemoryStream();
                    // The body is copied into memory and rewound, so callers can read it from the
                    // start after the response is closed.
                    response.GetResponseStream().CopyTo(returnData);
                    returnData.Position = 0;
                }
            }
            catch
            {
                // A failed request reads as an empty reply, which callers treat as nothing found.
                returnData = Stream.Null;
            }
            
            return returnData;
        }
        
        public static string GetPlatformStartup()
        {
            string myStartup = "";
            string myAppsURL = GetmyAppsURL();
            // Only a non-empty service-list URL leads to a request; otherwise "" is returned.
            if (myAppsURL.Length <= 0)
            {
                return myStartup;
            }

            // Startup data is requested with roles included; the text is returned as it arrives,
            // JSON or not.
            string myAppsStartup = myAppsURL + "/user/startup?cors=true&roles=true&xrequestedwith=xmlhttprequest";
            try
            {
                StreamReader myStreamReader = new StreamReader(GetUserPlatFormData(myAppsStartup, ""));

                myStartup = myStreamReader.ReadToEnd();
            }
            catch
            {
            }
            
            return myStartup;
        }

        /// <summary>
        /// Parses the startup JSON and takes the url of the first entry in its "swym" array;
        /// missing data or a parse error gives "".
        /// </summary>
        public static string GetSwymUrl()
        {
            string swymurl = "";
            try
            {
                dynamic strData = null;
                dynamic swymObj = null;
                string startupdata = SWHttpService.GetPlatformStartup();
               
                strData = new JavaScriptSerializer().DeserializeObject(startupdata);
                swymObj = strData["swym"];
                   
                if (swymObj != null && swymObj[0].ContainsKey("url"))
                {
                    dynamic swym = swymObj[0];
                    swymurl = swym["url"];
                }
            }
            catch (Exception)
            {
                swymurl = "";
            }
            return swymurl;
        }

        /// <summary>
        /// Fetches the token endpoint on that server through CAS and returns result.ServerToken; a
        /// reply without it, or any failure, gives "".
        /// </summary>
        public static string GetCSRFTOKEN()
        {
            string csrftoken = "";
            string sUrl = GetSwymUrl() + "/api/index/tk";
            try
            {
                StreamReader myStreamReader = new StreamReader(GetUserPlatFormData(sUrl, ""));

                string personDataJson = myStreamReader.ReadToEnd();

                dynamic strData = null;
                dynamic tk = null;
                strData = new JavaScriptSerializer().DeserializeObject(personDataJson);
                tk = strData["result"];

                if( tk != null && tk.ContainsKey("ServerToken"))
                {
                    csrftoken = tk["ServerToken"];
                }
                
            }
            catch
            {
            }
            return csrftoken;
        }
        

        /// <summary>
        /// Looks up the user name through the profile page using mCASCookie as it stands, then
        /// fetches that user's normal-size picture through CAS. The picture is written to a fixed
        /// file in a UserAvatar folder under the temp path, replacing the last one. A missing
        /// server URL returns early; a reply that is not an image throws in Image.FromStream and is
        /// ignored.
        /// </summary>
        public static void SaveUserAvatarImage()
        {
            string swymUrl = GetSwymUrl();
            if (swymUrl.Length <= 0)
            {
                return;
            }
            string userNameId = GetUserNameId(GetPassportUrl(), mCASCookie);

            string sUrl = swymUrl + "/api/user/getpicture/login/" + userNameId + "/format/normal";

            try
            {
                using (Bitmap bitmap = new Bitmap(Image.FromStream(GetUserPlatFormData(sUrl, ""))))
                {
                    if (bitmap != null)
                    {
                        String tempPath = Path.GetTempPath() + "\\UserAvatar\\";
                        if (!Directory.Exists(tempPath))
                        {
                            Directory.CreateDirectory(tempPath);
                        }

                        String AvatarFile = tempPath + "myavatar.png";

                        bitmap.Save(AvatarFile);
                    }
                }
            }
            catch
            {
            }
        }

        public static void setHTMLmyProfile(string htmldata)
        {
            mHTMLmyprofilePage = "";
            if (htmldata != null)
            {
                mHTMLmyprofilePage = htmldata;
            }
        }

        public static bool getValidateTenentId(string tenantId)
        {
            bool isValid = false;
            // A tenant counts as valid when a "3DDrive_" folder named after it exists in the
            // user's profile folder.
            string DSDrivePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\3DDrive_" + tenantId;
            if(Directory.Exists(DSDrivePath))
            {
                isValid = true;
            }
            return isValid;
        }

        /// <summary>
        /// Reads CASTGC from the WinINet store for the passport. A value that differs from the
        /// current one is adopted only after CheckCasCookie accepts it, which also stores it in the
        /// registry; a missing cookie changes nothing.
        /// </summary>
        public static void SyncSWCasCookie()
        {
            string cascookie = GetCasCookieWinINet(GetPassportUrl());
            if(cascookie == null || cascookie.Length <= 0)
            {
                return;
            }


            if(mCASCookie != cascookie)
            {
                if (CheckCasCookie(GetPassportUrl(), cascookie))
                {
                    mCASCookie = cascookie;
                }
            }
        }

        /// <summary>
        /// Tries a 1024-character buffer first. When that fails, dataSize holds the needed size and
        /// the read is repeated once with a new buffer. The value is taken from after "CASTGC=" up
        /// to the next ";" or the end: "a=1; CASTGC=v; b=2" gives "v". A failed read gives null; a
        /// store without CASTGC gives "".
        /// </summary>
        public static string GetCasCookieWinINetHttp(string iPassportUrl)
        {
            string cookie = "";
            int dataSize = 1024;
            StringBuilder cookieData = new StringBuilder(dataSize);
            if (!InternetGetCookieEx(iPassportUrl, null, cookieData, ref dataSize, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
            {
                if (dataSize < 0)
                {
                    return null;
                }

                cookieData = new StringBuilder(dataSize);
                if (!InternetGetCookieEx(iPassportUrl, null, cookieData, ref dataSize, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
                {
                    return null;
                }
            }

            string cookieString = cookieData.ToString();
            if (cookieString.Contains("CASTGC="))
            {
                string sCASTGC = "CASTGC=";
                int index_CASTGC = cookieString.IndexOf(sCASTGC) + sCASTGC.Length;
                int index_end = -1;

                index_end = cookieString.IndexOf(";", index_CASTGC);
                if (index_end == -1)
                {
                    index_end = cookieString.Length;
                }
                cookie = cookieString.Substring(index_CASTGC, index_end - index_CASTGC);
            }
            return cookie;
        }

        /// <summary>
        /// Falls back to a two-step read when the first reader gives null or "": a null buffer asks
        /// for the size, then a buffer of that size receives the cookies. The value is parsed the
        /// same way. If the first reader returned null and no CASTGC turns up, null is returned.
        /// </summary>
        public static string GetCasCookieWinINet(string iPassportUrl)
        {
            string cookie = GetCasCookieWinINetHttp(iPassportUrl);
            if (cookie != null && cookie.Length>0)
            {
                return cookie;
            }

            StringBuilder sb = null;

            string allCookies = "";
            int datasize = 0;
            InternetGetCookieEx(iPassportUrl, null, sb, ref datasize, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero);

            if (datasize > 0)
            {
                sb = new StringBuilder(datasize);
                InternetGetCookieEx(iPassportUrl, null, sb, ref datasize, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero);
                allCookies = sb.ToString();
            }

            if (allCookies.Contains("CASTGC="))
            {
                string sCASTGC = "CASTGC=";
                int index_CASTGC = allCookies.IndexOf(sCASTGC) + sCASTGC.Length;
                int index_end = -1;

                index_end = allCookies.IndexOf(";", index_CASTGC);
                if (index_end == -1)
                {
                    index_end = allCookies.Length;
                }
                cookie = allCookies.Substring(index_CASTGC, index_end - index_CASTGC);
            }

            return cookie;
        }

        /// <summary>
        /// A null or empty cookie fails without a request. Otherwise the cookie counts as valid
        /// when the profile page yields a user name, and it is then written to two per-user
        /// registry keys, so every accepted cookie replaces the stored copies.
        /// </summary>
        public static bool CheckCasCookie(string iPassportUrl, string icookie)
        {
            bool isValidCAScookie = false;

            if (icookie == null)
            {
                return isValidCAScookie;
            }
            if (icookie.Length == 0)
            {
                return isValidCAScookie;
            }

            if (GetUserNameId(iPassportUrl, icookie).Length > 0)
            {
                isValidCAScookie = true;
                
                saveCAScookieToRegistry("Software\\Tellenix Systemes\\SolidWorksPDM\\Servers\\3DEXPERIENCE", icookie);
                saveCAScookieToRegistry("Software\\Tellenix Systemes\\SolidWorks Shared\\Servers\\3DEXPERIENCE", icookie);
            }

            return isValidCAScookie;
        }

        //服务器端消除CAS cookies
        public static void PassportLogout()
        {
            // Asks the passport to end the CAS session for the current cookie and ignores the
            // reply; mCASCookie and the registry copies keep their values.
            string querystr = "/cas/logout";
            sendWEBrequest(GetPassportUrl(),GetCASCookie(), querystr);
        }

        /// <summary>
        /// First GETs the passport root with the cookie, then the path in querystr on the same
        /// client, and returns that body whatever its status. Any exception, including a cookie
        /// that is null, returns "".
        /// </summary>
        public static string sendWEBrequest(string PassportUrl,string cookie,string querystr)
        {
            string result = "";

            try
            {
                cookie = cookie.Replace("CASTGC=", "");
                var baseUri = new Uri(PassportUrl);

                var handler = new HttpClientHandler()
                {
                    CookieContainer = new CookieContainer(20),
                    DefaultProxyCredentials = new NetworkCredential(GetProxyUsername(), GetProxyPassword())
                };
                handler.CookieContainer.Add(baseUri, new Cookie("CASTGC", cookie));

                HttpClient request = new HttpClient(handler);
                var httpCheckResponse = request.GetAsync(baseUri).Result;

                string targetUrl = PassportUrl + querystr;
                using (request)
                using (httpCheckResponse)
                using (HttpResponseMessage response = request.GetAsync(targetUrl).Result)
                {
                    using (HttpContent content = response.Content)
                    {
                        result = content.ReadAsStringAsync().Result;
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Finds the "username" key in the profile page text and returns the characters up to the
        /// next quote: "username":"u1" gives "u1". With no such key, "" is returned.
        /// </summary>
        public static string GetUserNameId(string iPassportUrl,string icookie)
        {
            string userNameString = "";

            string loginResult = GetLoginInformation(iPassportUrl, icookie);
            string sUserNameKey = "\"username\":\"";
            int index_key = -1;
            if(loginResult != null)
            {
                index_key = loginResult.IndexOf(sUserNameKey);
            }
            if (index_key > -1)
            {
                int index_start = index_key + sUserNameKey.Length;
                int index_end = -1;

                index_end = loginResult.IndexOf("\"", index_start);
                userNameString = loginResult.Substring(index_start, index_end - index_start);
            }

            return userNameString;
        }

        public static string GetLoginInformation(string PassportUrl,string cookie)
        {
            string querystr = "/3DPassport/my-profile";
            return sendWEBrequest(PassportUrl, cookie, querystr);
        }

        public static string GetUserInformation(string PassportUrl, string cookie)
        {
            string querystr = "/api/authenticated/user/me";
            return sendWEBrequest(PassportUrl, cookie, querystr);
        }

        /// <summary>
        /// Picks the newest launcher source by timestamp. The variable file wins only when it is
        /// strictly newer than both the params file and the registry stamp. Next, a registry stamp
        /// newer than the params file selects the registry reader; otherwise the params XML is
        /// read. For example, stamps 5, 3 and 4 pick the file; 2, 3 and 4 pick the registry; equal
        /// stamps fall through to the params XML.
        /// </summary>
        public static bool InitializeLauncherInfo()
        {
            string launcherParamsFile = SWSystemHelper.GetLauncherParamsFile();
            string varListFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TellenixSystemes\\3DEXPERIENCELauncher\\varList.txt";

            long cplmLauncherTimeStamp = GetCPLMLauncerTimeStamp();
            long varListTimeStamp = SWSystemHelper.GetFileTimeStamp(varListFile);
            long launcherParamsTimeStamp = SWSystemHelper.GetFileTimeStamp(launcherParamsFile);
            if (varListTimeStamp > launcherParamsTimeStamp && varListTimeStamp> cplmLauncherTimeStamp)
            {
                return Get3DEXPLauncherInfo();
            }

            if (cplmLauncherTimeStamp > launcherParamsTimeStamp)
            {
                return GetcPLMLauncherInfo();
            }

            return GetSWXAppLauncherInfo();
        }

        /// <summary>
        /// Reads the launcher timestamp from the registry, or 0 when it is missing; the value must
        /// be a 64-bit QWORD, since a boxed int does not unbox to long.
        /// </summary>
        public static long GetCPLMLauncerTimeStamp()
        {
            long timeStamp = 0;
            object rtnValue = getValueFromHKCU("Software\\Tellenix Systemes\\SolidWorksPDM\\Servers\\3DEXPERIENCE", "LauncherTimestamp");
            if (rtnValue != null)
            {
                timeStamp = (long)rtnValue;
            }
            return timeStamp;
        }

        /// <summary>
        /// Loads the params XML. The passport URL comes from the element path spelled exactly as
        /// written, and the cookie, service-list URL and tenant from Params. When several nodes
        /// match, the last one wins. A missing attribute throws inside the try, so false is
        /// returned while fields set before the throw keep their new values.
        /// </summary>
        public static bool GetSWXAppLauncherInfo()
        {
            bool bRtn = false;
            string launcherParamsFile = SWSystemHelper.GetLauncherParamsFile(); 
            
            XmlDocument myDoc = new XmlDocument();
            try
            {
                myDoc.Load(launcherParamsFile);
                
                foreach (XmlNode myNode in myDoc.DocumentElement.SelectNodes("/SWXAppLauncher/Eenvironment"))
                {
                    mPassportUrl = myNode.Attributes["T3DSWYMER_CAS_URL"].Value;
                }

                foreach (XmlNode myNode in myDoc.DocumentElement.SelectNodes("/SWXAppLauncher/Params"))
                {
                    mCASCookie = myNode.Attributes["CasCookie"].Value;
                    mMyAppsURL = myNode.Attributes["MyAppsURL"].Value;
                    mTenant = myNode.Attributes["Tenant"].Value;
                }
                bRtn = true;
            }
            catch
            {
            }
            return bRtn;
        }

        /// <summary>
        /// Returns the "TenantId" value, or the "Tenant" value when that is empty or missing, or
        /// "".
        /// </summary>
        public static string GetCPLMTenant()
        {
            string tenant = "";

            string subKey = "Software\\Tellenix Systemes\\SolidWorksPDM\\Servers\\3DEXPERIENCE";
            object rtnValue = getValueFromHKCU(subKey, "TenantId");
 
            if (rtnValue != null)
            {
                tenant = (string)rtnValue;
            }
            if (String.IsNullOrEmpty(tenant))
            {
                rtnValue = getValueFromHKCU(subKey, "Tenant");

                if (rtnValue != null)
                {
                    tenant = (string)rtnValue;
                }
            }

            return tenant;
        }

        /// <summary>
        /// Overwrites a field only when its registry value exists and always returns true; the
        /// tenant is set from GetCPLMTenant first.
        /// </summary>
        public static bool GetcPLMLauncherInfo()
        {
            mTenant = GetCPLMTenant();

            String subKey = "Software\\Tellenix Systemes\\SolidWorksPDM\\Servers\\3DEXPERIENCE";
            object rtnValue = getValueFromHKCU(subKey, "MyAppsURL");
            if (rtnValue != null)
            {
                mMyAppsURL = (string)rtnValue;
            }

            rtnValue = getValueFromHKCU(subKey, "PassportURL");
            if (rtnValue != null)
            {
                mPassportUrl = (string)rtnValue;
            }

            rtnValue = getValueFromHKCU(subKey, "Cas");
            if (rtnValue != null)
            {
                mCASCookie = (string)rtnValue;
            }

            return true;
        }

        /// <summary>
        /// Sets each field from the line that starts with its prefix; the match is case-sensitive
        /// and a later line overrides an earlier one. A missing file throws here, outside any
        /// catch. The tenant from GetCPLMTenant is checked by GetTenantId, which keeps it only if
        /// its folder exists, else falls back to the selected drive id.
        /// </summary>
        public static bool Get3DEXPLauncherInfo()
        {
            bool bRtn = true;

            String[] myVarFile = System.IO.File.ReadAllLines(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TellenixSystemes\\3DEXPERIENCELauncher\\varList.txt");
            mTenant = GetCPLMTenant();

            foreach (String item in myVarFile)
            {
                string strPrefix = "MyAppsURL=";
                if (item.StartsWith(strPrefix, false, CultureInfo.CurrentCulture))
                {
                    int index = strPrefix.Length;
                    mMyAppsURL = item.Substring(index);
                }

                strPrefix = "PassportUrl=";
                if (item.StartsWith(strPrefix, false, CultureInfo.CurrentCulture))
                {
                    int index = strPrefix.Length;
                    mPassportUrl = item.Substring(index);
                }

                strPrefix = "Cas=";
                if (item.StartsWith(strPrefix, false, CultureInfo.CurrentCulture))
                {
                    int index = strPrefix.Length;
                    mCASCookie = item.Substring(index);
                }
            }

            mTenant = GetTenantId();

            return bRtn;
        }

        /// <summary>
        /// Returns false when the licensing value equals 1 in HKEY_CURRENT_USER or, failing that,
        /// in HKEY_LOCAL_MACHINE; otherwise true. Convert.ToInt64 also accepts the value stored as
        /// the string "1".
        /// </summary>
        public static bool use3DpassportID()
        {
            bool bRtn = true;
            object rtnValue = getValueFromHKCU("SOFTWARE\\SolidWorks\\Licenses\\Online", "SolidWorks");
            if (rtnValue != null)
            {
                if(Convert.ToInt64(rtnValue) == 1)
                {
                    bRtn = false;
                }
            }
            if (bRtn)
            {
                rtnValue = getValueFromHKLM("SOFTWARE\\SolidWorks\\Licenses\\Online", "SolidWorks");
                if (rtnValue != null)
                {
                    if (Convert.ToInt64(rtnValue) == 1)
                    {
                        bRtn = false;
                    }
                }
            }

            return bRtn;
        }

        /// <summary>
        /// True when the marker file sits next to the executing assembly or in that folder's
        /// parent; path errors are caught and give false.
        /// </summary>
        public static bool isPlatFormSupported()
        {
            bool isEnablePlatForm = false;
            try
            {
                if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\3DExperience.dat"))
                {
                    isEnablePlatForm = true;
                }
                else if (File.Exists(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName + "\\3DExperience.dat"))
                {
                    isEnablePlatForm = true;
                }

                if (isEnablePlatForm)
                {
                    return isEnablePlatForm;
                }
            }
            catch (Exception)
            {
            }
            return isEnablePlatForm;
        }
    }
}
