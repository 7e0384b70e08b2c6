/*
 * Declares a contract of login, logout and notify handlers, each taking its event data by
 * reference.
 */
namespace LorveVan
{
    public interface IEventHandlers
    {
        void Login(ref EventLoginData Data);
        void Logout(ref EventLogoutData Data);
        void Notify(ref EventNotifyData Data);
    };
}
