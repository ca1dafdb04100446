/*
 * Serializable settings holding service, proxy and login URLs, request and rendering strings.
 */
using UnityEngine;

[System.Serializable]
public class ConfigData
{
	public string WebserviceURL;
	public string ProxyURL;
    public string BaseRequest;
    public string RenderingMode;
    public string LoginURL;
}
