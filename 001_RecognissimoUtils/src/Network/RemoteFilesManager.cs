/*
 * Declares the callback type that receives a failed download's description.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace Recognissimo.Utils.Network
{
    public delegate void DownloadFailedCallback(string description);
}
