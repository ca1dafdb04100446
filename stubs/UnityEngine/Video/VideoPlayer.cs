// Stands in for Unity's VideoPlayer: keeps the URL and the prepared and playing state; nothing is decoded.
using System;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1,
    }

    public enum VideoAudioOutputMode
    {
        None = 0,
        AudioSource = 1,
        Direct = 2,
        APIOnly = 3,
    }

    public enum VideoAspectRatio
    {
        NoScaling = 0,
        FitVertically = 1,
        FitHorizontally = 2,
        FitInside = 3,
        FitOutside = 4,
        Stretch = 5,
    }

    /// <summary>
    /// Prepare succeeds for an http(s) URL or a file that exists; frames are never decoded, so the
    /// length and frame count stay 0, there is no texture and the end is never reached.
    /// </summary>
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        private string mUrl;
        private VideoSource mSource = VideoSource.VideoClip;
        private AudioSource targetAudioSource;

        public event EventHandler loopPointReached;

        public VideoSource source
        {
            get { return mSource; }
            set
            {
                if (mSource != value)
                {
                    Unprepare();
                }
                mSource = value;
            }
        }

        public string url
        {
            get { return mUrl; }
            set
            {
                if (mUrl != value)
                {
                    Unprepare();
                }
                mUrl = value;
            }
        }

        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;

        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitVertically;

        public bool playOnAwake { get; set; } = true;

        public bool isLooping { get; set; }

        public bool isPrepared { get; private set; }

        public bool isPlaying { get; private set; }

        public Texture texture
        {
            get { return null; }
        }

        public double time { get; set; }

        public double length
        {
            get { return 0; }
        }

        public ulong frameCount
        {
            get { return 0; }
        }

        public long frame { get; set; } = -1;

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            targetAudioSource = source;
        }

        public void Prepare()
        {
            isPrepared = CanOpen();
        }

        public void Play()
        {
            Prepare();
            isPlaying = isPrepared;
        }

        public void Pause()
        {
            isPlaying = false;
        }

        private void Unprepare()
        {
            isPrepared = false;
            isPlaying = false;
            time = 0;
            frame = -1;
        }

        private bool CanOpen()
        {
            if (mSource != VideoSource.Url || string.IsNullOrEmpty(mUrl))
            {
                return false;
            }
            if (Uri.TryCreate(mUrl, UriKind.Absolute, out Uri uri) && !uri.IsFile)
            {
                return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
            }
            return File.Exists(uri != null && uri.IsFile ? uri.LocalPath : mUrl);
        }
    }
}
