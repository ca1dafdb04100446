using System;
using UnityEngine;

/// <summary>
/// Settings delivered at start-up. AppAttributes describe this install (the insider channel
/// from ShortcutSwitchBeta); AppConfig carries the settings for it, and an API naming a
/// DataManager.ConfigType switches the environment. No remote settings service is reachable
/// here, so the AppConfig values are the ones this component was given.
/// </summary>
public class RemoteConfig : Singleton<RemoteConfig>
{
    [Serializable]
    public class AppConfigData
    {
        /// <summary>
        /// A DataManager.ConfigType name, any case; empty keeps the current config.
        /// </summary>
        public string API = "";
    }

    [Serializable]
    public class AppAttributesData
    {
        public bool betatester;
    }

    /// <summary>
    /// Raised each time the settings have been fetched.
    /// </summary>
    public static event Action OnFetched;

    public AppConfigData AppConfig = new AppConfigData();
    public AppAttributesData AppAttributes = new AppAttributesData();

    public bool ConfigFetched { get; private set; }

    public void Init()
    {
        AppAttributes.betatester = ShortcutSwitchBeta.IsBetatester();
        ConfigFetched = true;
        OnFetched?.Invoke();
    }
}
