#if !__ANDROID__
using loginManagerUtils;
#endif

namespace loginManagerUtils
{
    public enum langCode
    {
        ENGLISH = 0,
        JAPANESE,
        FRENCH,
        CHINESE_TRADITIONAL,
        CHINESE_SIMPLIFIED,
        CZECH,
        GERMAN,
        SPANISH,
        POLISH,
        ITALIAN,
        RUSSIAN,
        KOREAN,
        PORTUGUESE,
        TURKISH,
        DUTCH
    };

    public enum loginManagerStatusCode
    {
        SUCCESS = 0,
        INVALID_USERID,
        INVALID_PASSWORD,
        UNABLE_TO_CONNECT_TO_SERVER,
        INVALID_URL,
        BAD_SERVER_RESPONSE,
        AUTHENTICATION_ERROR,
        NO_INTERNET_ACCESS,
        FAIL
    }
}
