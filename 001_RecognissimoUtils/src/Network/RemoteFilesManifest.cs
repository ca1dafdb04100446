/*
 * Holds a serializable list of remote file entries, compares manifests element by element and
 * looks up an entry by URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Recognissimo.Utils.Network
{
    [Serializable]
    public struct RemoteFilesManifest
    {
        public List<RemoteFile> content;

        public readonly bool Equals(RemoteFilesManifest other)
        {
            // The same list, or two null lists, counts as equal; a null list never equals a
            // non-null one.
            if (ReferenceEquals(content, other.content))
                return true;
            return content != null && other.content != null && content.SequenceEqual(other.content);
        }

        public readonly bool TryFindByUrl(string url, out RemoteFile remoteFile)
        {
            if (content == null)
            {
                remoteFile = new RemoteFile();
                return false;
            }
            remoteFile = content.FirstOrDefault(item => item.url == url);
            // Found means differing from a new RemoteFile, the value also returned for null
            // content.
            return !remoteFile.Equals(new RemoteFile());
        }
    }
}
