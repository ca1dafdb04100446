/*
 * Wraps UnityWebRequest in coroutine helpers: each public *_API_Call method only picks an HTTP
 * verb and an access token, then hands everything to RunRequest. RunRequest builds the URL, sets
 * headers, waits for the response, and then calls either the typed success callback or the error
 * callback. RunningAPICallsDict is shared static state holding each tracked in-flight call keyed
 * by an increasing id, and RunningAPICalls reports its size. Callers must run the returned
 * IEnumerator as a coroutine, because the iterator body does nothing until it is iterated.
 * LoginCount is captured before sending so that responses arriving after a logout or re-login are
 * dropped, and 401/403 responses or 429 error bodies trigger LogoutUser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Sentry;
using Debug = UnityEngine.Debug;

/// <summary>
/// Target for JsonUtility when parsing an error response body; of its fields, only ExceptionMessage
/// is read here, to look for a 429 text.
/// </summary>
[Serializable]
public class HttpErrorHandler
{
    public string Message;
    public string ExceptionMessage;
    public string ExceptionType;
    public string StackTrace;
}

public class APIUtils
{
    /// <summary>
    /// Maps call id to endpoint for each tracked request; RunRequest adds the entry before sending
    /// and removes it once the response is handled or discarded. Calls made with dontHandleResponse
    /// are not added.
    /// </summary>
    public static Dictionary<int, string> RunningAPICallsDict = new Dictionary<int, string>();
    /// <summary>
    /// Post-incremented per request, so the first call gets id 0 and each later call gets the next
    /// integer.
    /// </summary>
    private static int _callId;

    public static int RunningAPICalls
    {
        get
        {
            return RunningAPICallsDict.Count;
        }
    }

    #region API Call Methods

    /// <summary>
    /// Authenticated GET; with a null dataManager no token is sent and endPoint is used as the full
    /// URL.
    /// </summary>
    public static IEnumerator GET_API_Call<T>(DataManager dataManager, string endPoint, Action<T> callback, Action<UnityWebRequest> callbackError = null, bool overrideErrorMsg = false)
    {
        return RunRequest<T>(CallTypes.GET, dataManager, dataManager != null ? dataManager.AccessToken : null, endPoint, callback, callbackError: callbackError, overrideErrorMsg: overrideErrorMsg);
    }

    /// <summary>
    /// GET without a DataManager: endPoint must be a complete URL, no Authorization header is sent,
    /// and contentTypeJson false drops the JSON Content-Type header.
    /// </summary>
    public static IEnumerator GET_API_Call<T>(string endPoint, Action<T> callback, Action<UnityWebRequest> callbackError = null, bool overrideErrorMsg = false, bool contentTypeJson = true)
    {
        return RunRequest<T>(CallTypes.GET, null, null, endPoint, callback, callbackError: callbackError, overrideErrorMsg: overrideErrorMsg, contentTypeJson: contentTypeJson);
    }

    /// <summary>
    /// A non-blank accessToken overrides dataManager.AccessToken; with a blank one, dataManager is
    /// dereferenced for its token.
    /// </summary>
    public static IEnumerator PUT_API_Call<T>(DataManager dataManager, string endPoint, string jsonData, Action<T> callback, Action<UnityWebRequest> callbackError = null, bool overrideErrorMsg = false, string accessToken = "")
    {
        return RunRequest<T>(CallTypes.PUT, dataManager, string.IsNullOrWhiteSpace(accessToken) ? dataManager.AccessToken : accessToken, endPoint, callback, jsonData, callbackError: callbackError, overrideErrorMsg: overrideErrorMsg);
    }

    /// <summary>
    /// form takes precedence over jsonData; dontHandleResponse sends the request without
    /// registering it in RunningAPICallsDict or invoking either callback.
    /// </summary>
    public static IEnumerator POST_API_Call<T>(DataManager dataManager, string endPoint, string jsonData, WWWForm form, Action<T> callback, Action<UnityWebRequest> callbackError = null, bool overrideErrorMsg = false, bool dontHandleResponse = false)
    {
        return RunRequest<T>(CallTypes.POST, dataManager, dataManager != null ? dataManager.AccessToken : null, endPoint, callback, jsonData, form, callbackError: callbackError, overrideErrorMsg: overrideErrorMsg, dontHandleResponse: dontHandleResponse);
    }

    /// <summary>
    /// The sections are posted as multipart; jsonData is sent only if form is null, in which case
    /// the call becomes a raw JSON POST.
    /// </summary>
    public static IEnumerator POST_MULTIPART_API_Call<T>(DataManager dataManager, string endPoint, string jsonData, List<IMultipartFormSection> form, Action<T> callback, Action<UnityWebRequest> callbackError = null)
    {
        return RunRequest<T>(CallTypes.POST, dataManager, dataManager.AccessToken, endPoint, callback, jsonData, null, form, callbackError: callbackError);
    }

    public static IEnumerator DELETE_API_Call<T>(DataManager dataManager, string endPoint, Action<T> callback = null, Action<UnityWebRequest> callbackError = null)
    {
        return RunRequest<T>(CallTypes.DELETE, dataManager, dataManager.AccessToken, endPoint, callback, callbackError: callbackError);
    }
    #endregion API Call Methods

    #region General API Methods & Helpers

    private enum CallTypes
    {
        GET, POST, PUT, DELETE
    }
    /// <summary>
    /// Coroutine body shared by every public call. T selects the GET request kind (texture, audio
    /// or plain) and how a successful body is converted before the callback.
    /// </summary>
    private static IEnumerator RunRequest<T>(CallTypes type, DataManager dataManager, string accessToken, string endPoint, Action<T> callback, string jsonData = "", WWWForm form = null, List<IMultipartFormSection> multipartForm = null, Action<UnityWebRequest> callbackError = null, bool overrideErrorMsg = false, bool contentTypeJson = true, bool dontHandleResponse = false)
    {
        // The id is taken first so that the later Remove calls target this request's own entry.
        int currentCallId = _callId++;
        if (!dontHandleResponse)
        {
            RunningAPICallsDict.Add(currentCallId, endPoint);
        }

        // Snapshot compared after the response to detect a logout or new login in between; without
        // a DataManager it is 0 and the comparison is skipped.
        int initialLoginCount = dataManager != null ? dataManager.LoginCount : 0;

        // Request bodies for authenticate endpoints are kept out of the log.
        if (!string.IsNullOrWhiteSpace(jsonData) && !endPoint.Contains("authenticate"))
        {
            Debug.Log("JSON [" + endPoint + "]: " + jsonData);
        }

        int queryParamWarning;
        // When BaseRequest has no '?' and endPoint is relative to it, the first '&' in endPoint
        // becomes '?', so the joined URL starts a query string. Example: "items&page=2" becomes
        // "items?page=2". Endpoints starting with '/' skip this because they bypass BaseRequest.
        if (dataManager != null && dataManager.ConfigData.BaseRequest.IndexOf('?') == -1 && !endPoint.StartsWith("/"))
        {
            queryParamWarning = endPoint.IndexOf('&');
            if (queryParamWarning > -1)
            {
                endPoint = endPoint.Remove(queryParamWarning, 1).Insert(queryParamWarning, "?");
            }
        }

        string requestURL;
        if (dataManager != null)
        {
            // A leading '/' appends endPoint straight to WebserviceURL; otherwise the URL is
            // WebserviceURL + BaseRequest + endPoint.
            requestURL = dataManager.ConfigData.WebserviceURL + (endPoint.StartsWith("/") ? "" : dataManager.ConfigData.BaseRequest) + endPoint;
        }
        else
        {
            requestURL = endPoint;
        }

        UnityWebRequest request;
        switch (type)
        {
            case CallTypes.GET:
            // default shares the GET branch, so request is assigned for any enum value.
            default:
                if (typeof(T) == typeof(Texture2D))
                {
                    request = UnityWebRequestTexture.GetTexture(requestURL);
                }
                else if (typeof(T) == typeof(AudioClip))
                {
                    // The audio type comes from the URL's extension; unmatched extensions give
                    // AudioType.UNKNOWN.
                    request = UnityWebRequestMultimedia.GetAudioClip(requestURL, GetAudioTypeFromExtension(requestURL));
                }
                else
                {
                    request = UnityWebRequest.Get(requestURL);
                }
                break;
            case CallTypes.POST:
                if(form != null)
                {
                    request = UnityWebRequest.Post(requestURL, form);
                }
                else if(multipartForm != null)
                {
                    request = UnityWebRequest.Post(requestURL, multipartForm);
                }
                else
                {
                    // With neither form type, Put provides a raw body upload of jsonData and the
                    // verb is then switched to POST.
                    request = UnityWebRequest.Put(requestURL, jsonData);
                    request.method = "POST";
                }
                break;
            case CallTypes.PUT:
                // A null jsonData becomes "{}"; the default empty string is sent as it is.
                request = UnityWebRequest.Put(requestURL, jsonData ?? "{}");
                break;
            case CallTypes.DELETE:
                request = UnityWebRequest.Delete(requestURL);
                // DELETE is given a buffer handler so the response body can still be read as text
                // and parsed into T.
                request.downloadHandler = new DownloadHandlerBuffer();
                break;

        }

        // Form and multipart posts keep the content type UnityWebRequest sets for the form.
        if (form == null && multipartForm == null && contentTypeJson)
        {
            request.SetRequestHeader("Content-Type", "application/json");
        }

        // A null token means the request goes out without an Authorization header.
        if (accessToken != null)
        {
            request.SetRequestHeader("Authorization", "Bearer " + accessToken);
        }

        // Texture downloads accept any content type; every other request asks for JSON.
        if (typeof(T) == typeof(Texture2D))
        {
            request.SetRequestHeader("Accept", "*/*");
        }
        else
        {
            request.SetRequestHeader("Accept", "application/json");
        }

        Stopwatch watch = Stopwatch.StartNew();
        // The active scene is captured so that callback exceptions are only logged if the scene
        // did not change while waiting.
        Scene currentScene = SceneManager.GetActiveScene();
        yield return request.SendWebRequest();

        watch.Stop();

        // Responses from before a logout or re-login invoke no callbacks but still leave
        // RunningAPICallsDict.
        if (dataManager != null && initialLoginCount != dataManager.LoginCount)
        {
            Debug.Log("[" + endPoint + "]: User logged out. Ignoring API callback");
            RunningAPICallsDict.Remove(currentCallId);
        }
        else if (!dontHandleResponse)
        {
            // Built before the error check so the same text can also become a Sentry breadcrumb on
            // failure.
            string breadcrumbMessage = "Request [" + endPoint + "]: " + type + " (" + watch.ElapsedMilliseconds + "ms): " + requestURL;
            Debug.Log(breadcrumbMessage);

            // Network failures and HTTP error status codes both take the error path.
            if (request.isNetworkError || request.isHttpError)
            {
                string errorMessage = "Response Error [" + endPoint + "]: (" + request.responseCode + ") " + request.error;
                // Failures on authenticate endpoints are logged as plain messages, without a
                // breadcrumb or response headers.
                if (endPoint.Contains("authenticate"))
                {
                    Debug.Log(errorMessage);
                }
                else
                {
                    SentrySdk.AddBreadcrumb(breadcrumbMessage);
                    Debug.Log("Headers [" + endPoint + "]: " + Extensions.ToJson(request.GetResponseHeaders()));
                    Debug.LogError(errorMessage);
                }
                bool isUserLoggedOut = false;
                // Logs out only when the session had a token; isUserLoggedOut stops the 429 branch
                // from logging out a second time.
                if (request.responseCode == 403 || request.responseCode == 401)
                {
                    if (dataManager != null && dataManager.AccessToken != null)
                    {
                        LogoutUser();
                        isUserLoggedOut = true;
                        // The notification is shown one second after LogoutUser starts loading
                        // LoginScene.
                        yield return new WaitForSeconds(1);
                        NotificationsManager.ShowNotification(NotificationType.ERROR, "You have been logged out.", 8);
                    }
                }

                // overrideErrorMsg suppresses all notifications below, including the 429 logout,
                // but not the 401/403 logout above.
                if (!overrideErrorMsg)
                {
                    HttpErrorHandler exceptionError = new HttpErrorHandler();
                    try
                    {
                        // A body that is not valid JSON throws and is caught, leaving the empty
                        // instance, so the generic error message is shown.
                        exceptionError = JsonUtility.FromJson<HttpErrorHandler>(request.downloadHandler.text);
                    }
                    catch { }

                    // A "429" inside ExceptionMessage logs the user out and shows a busy warning
                    // instead of the generic error.
                    if (exceptionError != null && exceptionError.ExceptionMessage != null && exceptionError.ExceptionMessage.Contains("429"))
                    {
                        if (!isUserLoggedOut)
                        {
                            LogoutUser();
                        }
                        yield return new WaitForSeconds(1);
                        NotificationsManager.ShowNotification(NotificationType.WARNING, "Servers are too busy. Please try again later.", 8);
                    }
                    else
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8);
                    }
                }

                try
                {
                    // The error callback runs after notifications; an exception from it is logged
                    // so that the dictionary cleanup below still runs.
                    callbackError?.Invoke(request);
                }
                catch (Exception e)
                {
                    Debug.LogError("[" + endPoint + "]: " + e);
                }
            }
            else
            {
                string rData = "";
                // AudioClip bodies are not read as text, so rData stays empty for them.
                if (typeof(T) != typeof(AudioClip))
                {
                    rData = request.downloadHandler.text;
                    if (!endPoint.Contains("authenticate"))
                    {
                        Debug.Log("Response [" + endPoint + "]: " + rData);
                    }
                }

                try
                {
                    // T picks the conversion: raw bytes, text, texture, audio clip, or otherwise
                    // JsonUtility parsing into T; the cast through object is needed because T is
                    // generic.
                    if (typeof(T) == typeof(byte[]))
                    {
                        callback?.Invoke((T)(object)request.downloadHandler.data);
                    }
                    else if (typeof(T) == typeof(string))
                    {
                        callback?.Invoke((T)(object)rData);
                    }
                    else if (typeof(T) == typeof(Texture2D))
                    {
                        callback?.Invoke((T)(object)((DownloadHandlerTexture)request.downloadHandler).texture);
                    }
                    else if (typeof(T) == typeof(AudioClip))
                    {
                        callback?.Invoke((T)(object)DownloadHandlerAudioClip.GetContent(request));
                    }
                    else
                    {
                        // Any parse or callback failure lands in the catch below instead of ending
                        // the coroutine before cleanup.
                        callback?.Invoke(JsonUtility.FromJson<T>(rData));
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are only logged if the user is still on the scene where the
                    // request started.
                    if (currentScene == SceneManager.GetActiveScene())
                    {
                        Debug.LogError("[" + endPoint + "]: " + e);
                    }
                }
            }
            // Reached after both success and error handling, once the callbacks have run.
            RunningAPICallsDict.Remove(currentCallId);
        }
        // The request is disposed on every path, including dontHandleResponse and ignored
        // responses.
        request.Dispose();
    }

    /// <summary>
    /// Matches the path's extension case-insensitively; for example "clip.MP3" yields ".mp3" and
    /// therefore MPEG.
    /// </summary>
    private static AudioType GetAudioTypeFromExtension(string path)
    {
        switch (Path.GetExtension(path).ToLower().Trim())
        {
            case ".aiff":
            case ".aif":
            case ".aifc":
                return AudioType.AIFF;
            case ".it":
                return AudioType.IT;
            case ".mp2":
            case ".mp3":
            case ".mpg":
            case ".mpeg":
            case ".m2v":
                return AudioType.MPEG;
            case ".ogg":
                return AudioType.OGGVORBIS;
            case ".wav":
            case ".wave":
                return AudioType.WAV;
            default:
                return AudioType.UNKNOWN;
        }
    }

    /// <summary>
    /// Resets the saved dashboard pages and admin auth data on the DataManager singleton, calls
    /// Logout(false), and then loads LoginScene. It acts on the singleton, not on the request's
    /// dataManager.
    /// </summary>
    private static void LogoutUser()
    {
        Singleton<DataManager>.Instance.PreviousOrgDashPage = OrgDashboardPage.Home;
        Singleton<DataManager>.Instance.PreviousEnduserDashPage = EnduserDashboardPage.Home;
        Singleton<DataManager>.Instance.AdminUserAuthData = null;
        Singleton<DataManager>.Instance.AdminUserInfo = null;
        Singleton<DataManager>.Instance.Logout(false);
        SceneManager.LoadScene("LoginScene");
    }
    #endregion General API Methods & Helpers

}
