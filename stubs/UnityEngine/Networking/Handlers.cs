// Stands in for Unity's DownloadHandler, DownloadHandlerBuffer, DownloadHandlerTexture, DownloadHandlerAudioClip, UploadHandler and UploadHandlerRaw.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Receives the response body. The request hands the bytes over on the frame loop's thread once
    /// the HTTP call has finished.
    /// </summary>
    public abstract class DownloadHandler : IDisposable
    {
        private byte[] received;

        public byte[] data
        {
            get { return GetData(); }
        }

        public string text
        {
            get { return GetText(); }
        }

        protected virtual byte[] GetData()
        {
            return received;
        }

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            if (bytes == null)
            {
                return null;
            }
            return Encoding.UTF8.GetString(bytes);
        }

        // Returns false when the bytes can't be turned into what the handler makes.
        internal virtual bool ReceiveData(byte[] bytes)
        {
            received = bytes;
            return true;
        }

        public virtual void Dispose()
        {
            received = null;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D mTexture;

        /// <summary>
        /// The image read from the body (PNG or JPEG); null when the body is no such image.
        /// </summary>
        public Texture2D texture
        {
            get { return mTexture; }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            return GetCheckedHandler<DownloadHandlerTexture>(www).texture;
        }

        internal override bool ReceiveData(byte[] bytes)
        {
            base.ReceiveData(bytes);
            if (bytes == null || bytes.Length == 0)
            {
                return true;
            }
            Texture2D tex = new Texture2D(2, 2);
            if (!tex.LoadImage(bytes))
            {
                return false;
            }
            mTexture = tex;
            return true;
        }

        internal static T GetCheckedHandler<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null)
            {
                throw new NullReferenceException("Cannot get content from a null UnityWebRequest object");
            }
            if (!www.isDone)
            {
                throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            }
            if (www.result == UnityWebRequest.Result.ProtocolError)
            {
                throw new InvalidOperationException(www.error);
            }
            T handler = www.downloadHandler as T;
            if (handler == null)
            {
                throw new InvalidOperationException("Cannot get content from a UnityWebRequest without a " + typeof(T).Name);
            }
            return handler;
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string clipUrl;
        private AudioClip mAudioClip;

        /// <summary>
        /// This stub ignores the audio type. Unity uses it to choose how the body is decoded into
        /// the clip.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            clipUrl = url;
        }

        /// <summary>
        /// A clip named after the file in the URL that keeps the downloaded bytes; nothing is decoded.
        /// </summary>
        public AudioClip audioClip
        {
            get { return mAudioClip; }
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            return DownloadHandlerTexture.GetCheckedHandler<DownloadHandlerAudioClip>(www).audioClip;
        }

        protected override string GetText()
        {
            throw new NotSupportedException("String access is not supported for audio clips");
        }

        internal override bool ReceiveData(byte[] bytes)
        {
            base.ReceiveData(bytes);
            string clipName = "";
            try
            {
                clipName = Path.GetFileNameWithoutExtension(new Uri(clipUrl, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(clipUrl).AbsolutePath : clipUrl);
            }
            catch (UriFormatException)
            {
            }
            mAudioClip = AudioClip.FromData(clipName, bytes);
            return true;
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public string contentType { get; set; }

        public virtual void Dispose()
        {
            data = null;
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data != null && data.Length == 0 ? null : data;
        }
    }
}
