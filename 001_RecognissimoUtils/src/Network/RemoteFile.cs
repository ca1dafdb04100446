// Stands in for Recognissimo's RemoteFile, one entry of a RemoteFilesManifest.
using System;

namespace Recognissimo.Utils.Network
{
    /// <summary>
    /// A downloadable file named by its URL. Two entries are equal when their URLs are equal, so
    /// the default entry (a null URL) is what RemoteFilesManifest.TryFindByUrl reads as "not found".
    /// </summary>
    [Serializable]
    public struct RemoteFile : IEquatable<RemoteFile>
    {
        public string url;

        public readonly bool Equals(RemoteFile other)
        {
            return url == other.url;
        }

        public override readonly bool Equals(object obj)
        {
            return obj is RemoteFile other && Equals(other);
        }

        public override readonly int GetHashCode()
        {
            return url != null ? url.GetHashCode() : 0;
        }
    }
}
