using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public class DownloadCDNProtectedFile : MonoBehaviour
{
	/// <summary>Gets the file from the CDN.</summary>
	/// <param name="fileName">The full path and the extension to the file in the S3</param>
	public void GetObject(string fileName, Action<bool, string> callback, bool forceWriteToCache = true)
	{
		// A blank name fails at once without touching the cache or the network.
		if (fileName.Trim() == "")
		{
			callback(false, null);
			return;
		}

		string filePath = Application.persistentDataPath + "/Media/" + fileName;

		if (!Directory.Exists(Path.GetDirectoryName(filePath)))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
		}

		if (File.Exists(filePath))
		{
			DateTime lastTimeWritten = File.GetLastWriteTime(filePath);
			// A cached file is reused for two hours after it was last written; older copies are
			// deleted and downloaded again.
			if (lastTimeWritten.AddHours(2).CompareTo(DateTime.Now) >= 0)
			{
				callback(true, filePath);
				return;
			}
			else
			{
				File.Delete(filePath);
			}	
		}

		// Either step failing reports the file as unavailable.
		Action<UnityWebRequest> onError = error =>
		{
			Debug.LogError(error.error);
			callback(false, null);
		};

		// Two steps: the API returns a URL in Data, and the bytes are fetched from it and written
		// to the cache path.
		DataManager.Instance.RunCoroutine(APIUtils.GET_API_Call<GenericResponse>(DataManager.Instance, "EndUser/GetS3File&path=" + fileName, (value) =>
		{
			DataManager.Instance.RunCoroutine(APIUtils.GET_API_Call<byte[]>(value.Data, data =>
			{
				File.WriteAllBytes(filePath, data);
				callback(true, filePath);
			}, onError, true, false));
		}, onError, false));
	}
}
