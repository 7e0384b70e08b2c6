namespace LorveVan
{
    /// <summary>
    /// Event data handed to IEventHandlers by ref.
    /// </summary>
    public struct EventLoginData
    {
    }

    public struct EventLogoutData
    {
    }

    public struct EventNotifyData
    {
    }
}
