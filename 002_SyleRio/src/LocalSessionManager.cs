/*
 * Saves one session as JSON encrypted by EncryptionUtils in a single file under
 * persistentDataPath, overwriting any earlier save. UploadToServer later sends the stored
 * encrypted text unchanged and deletes the file only when the upload reports success.
 */
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// This file contains logic for saving the user's session data locally in case we can't reach the backend.
/// </summary>
public class LocalSessionManager
{
    /// <summary>
    /// Rebuilt on each access from persistentDataPath.
    /// </summary>
    private static string _localSaveFilePath => $"{Application.persistentDataPath}/LocalSessionData.txt";
    private static string _encryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

    public static void SaveLocally(LocalSessionData localSessionData)
    {
        var json = JsonUtility.ToJson(localSessionData);
        var encryptedJson = EncryptionUtils.Encrypt(json, _encryptionKey);
        File.WriteAllText(_localSaveFilePath, encryptedJson);
    }

    public static IEnumerator UploadToServer(System.Action callback)
    {
        if (File.Exists(_localSaveFilePath))
        {
            var sessionString = File.ReadAllText(_localSaveFilePath);
            // A missing or blank file skips the upload and invokes the callback right away.
            if (!string.IsNullOrWhiteSpace(sessionString))
            {
                yield return Singleton<DataEditManager>.Instance.SetUserVelvoLioSessionEncrypted(sessionString, (isSuccess) =>
                {
                    if (isSuccess)
                    {
                        // On failure the file is kept for a later retry.
                        File.Delete(_localSaveFilePath);
                    }

                    callback?.Invoke();
                });
            }
            else
            {
                callback?.Invoke();
            }
        }
        else
        {
            callback?.Invoke();
        }
    }
}
