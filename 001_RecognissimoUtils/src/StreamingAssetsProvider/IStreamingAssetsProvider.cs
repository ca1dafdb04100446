using System;
using System.Collections;

namespace Recognissimo.Utils.StreamingAssetsProvider
{
    /// <summary>
    /// Receives the exception raised while copying or locating a StreamingAssets file; Populate and
    /// Provide report errors through it instead of throwing to the caller.
    /// </summary>
    public delegate void StreamingAssetsProvisionFailedCallback(Exception exception);

    /// <summary>
    /// StreamingAssets provider can be used in different environments where
    /// file access is complicated (eg, on Android in APK) and there's no way
    /// to access the StreamingAssets folder like a regular file (using System.IO).
    /// This provider provides the same API for accessing StreamingAssets files
    /// and copies them to internal memory if needed.
    /// 
    /// Note that the internal memory file path differs from the `Application.persistentDataPath`!
    /// The second one will be reset after the app update while the internal memory files will
    /// not be removed with the `Provider.Populate` method.
    /// </summary>
    public interface IStreamingAssetsProvider
    {
        /// <summary>
        /// Initialize the provider. Call it before any other usages.
        /// </summary>
        IEnumerator Initialize();

        /// <summary>
        /// Copies the file by `streamingAssetsRelativePath` into internal memory.
        /// `StreamingAssetsRelativePath` should be relative to the StreamingAssets folder.
        /// </summary>
        IEnumerator Populate(string streamingAssetsRelativePath, StreamingAssetsProvisionFailedCallback failedCallback);

        /// <summary>
        /// Returns the internal memory absolute path to the file.
        /// `StreamingAssetsRelativePath` should be relative to the StreamingAssets folder.
        /// You should call `Provider.Populate` every time the file may have been changed.
        /// </summary>
        string Provide(string streamingAssetsRelativePath, StreamingAssetsProvisionFailedCallback failedCallback);
    }
}
