using System.Web;
using loginManagerCore;

namespace loginManagerUtils
{
    public class LoginMgrUtils
    {
        /// <summary>
        /// The login-manager settings key in the current user's registry.
        /// </summary>
        private const string loginManagerRegKey = "Software\\SolidWorks\\LoginManager";

        private static readonly string[] webLangCodes = { "en", "ja", "fr", "zh", "zh", "cs", "de", "es", "pl", "it", "ru", "ko", "pt", "tr", "nl" };

        public static string getPassportUrlMyProfile()
        {
            return SWHttpService.GetPassportUrl() + "/3DPassport/my-profile";
        }

        /// <summary>
        /// The passport sign-in page whose service is the my-profile page.
        /// </summary>
        public static string getPassportUrl()
        {
            return SWHttpService.GetPassportUrl() + "/cas/login?service=" + HttpUtility.UrlEncode(getPassportUrlMyProfile());
        }

        public static string getPassportUrlLogout()
        {
            return SWHttpService.GetPassportUrl() + "/cas/logout";
        }

        /// <summary>
        /// A string value of the login-manager key, null when absent.
        /// </summary>
        public static string getLoginManagerRegStr(string name)
        {
            return SWHttpService.getValueFromHKCU(loginManagerRegKey, name) as string;
        }

        public static void copyLoginResponse(LoggedInUser user, ref LoginResponse response)
        {
            response.userName = user.userName;
            response.accessToken = user.accessToken;
        }

        public static string getWebLangCode(langCode code)
        {
            return webLangCodes[(int)code];
        }
    }
}
