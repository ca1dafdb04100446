/*
 * Shows the app version once remote config has been fetched, with a beta suffix for beta testers.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using SimplePatchToolCore;

public class AppVersion : MonoBehaviour
{
    public TextMeshProUGUI VersionText;

    void Start()
    {
        StartCoroutine(UpdateVersion());
    }

    IEnumerator UpdateVersion()
    {
        // Polls once per frame until the config is available, because the beta flag is read from
        // it.
        yield return new WaitUntil(() => Singleton<RemoteConfig>.Instance.ConfigFetched);
        
        var version = PatchUtils.GetCurrentAppVersion(null, null);
        if (version == null) {
            // Used when no version can be read, which gives "v0.0.0".
            version = "0.0.0";
        }
        // For example "1.2.3\r\n" becomes "v1.2.3", or "v1.2.3-BETA" when the beta flag is set.
        VersionText.text = "v" + version.Trim().TrimEnd('\r','\n') + (Singleton<RemoteConfig>.Instance.AppAttributes.betatester ? "-BETA" : "");
    }
}
