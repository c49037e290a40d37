namespace ProcessMap.EPiServerX.Common.UserAdapter
{
    /// <summary>
    /// What a plug-in tells the server about its CMS (ConfigImpl; named by the processMap section's
    /// config attribute, see ServerDataFactory.GetConfig).
    /// </summary>
    public interface IConfig
    {
        string RootDir();

        int StartPageId();

        string HostUrl();

        string EditUrl();

        string AbsoluteEditUrl();

        void InitSmtpServer();

        string Translate(string key, string fallback);

        string Translate(string key, string fallback, string language);

        string EPiVersion();

        string EPiStylePath();

        void NotifyListeners(int type, int id);
    }
}
