// Stands in for Unity's VideoPlayer: keeps the URL and the prepared and playing state; nothing is decoded.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Networking;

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
    /// Prepare succeeds for an http(s) URL (once it is read) or a file that exists. Frames are never
    /// decoded and there is no texture, but an MP4's header gives the length and the frame count;
    /// while playing, time runs with the game time, and at the end loopPointReached is raised and
    /// the clip loops or stops. Other media keep a length and frame count of 0.
    /// </summary>
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        private static readonly List<VideoPlayer> Playing = new List<VideoPlayer>();

        private string mUrl;
        private VideoSource mSource = VideoSource.VideoClip;
        private AudioSource targetAudioSource;
        private bool mPrepared;
        private UnityWebRequest mReading;
        private double mLength;
        private ulong mFrameCount;
        private long mFrame = -1;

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

        public bool isPrepared
        {
            get
            {
                if (mReading != null && mReading.isDone)
                {
                    mPrepared = mReading.result == UnityWebRequest.Result.Success;
                    ReadHeader(mReading.downloadHandler.data);
                    mReading = null;
                }
                return mPrepared;
            }
        }

        public bool isPlaying { get; private set; }

        public Texture texture
        {
            // Always null here, unlike Unity, where a prepared player gives the texture its frames
            // are drawn into.
            get { return null; }
        }

        public double time { get; set; }

        public double length
        {
            get { return mLength; }
        }

        public ulong frameCount
        {
            get { return mFrameCount; }
        }

        public float frameRate
        {
            get { return mLength > 0 ? (float)(mFrameCount / mLength) : 0f; }
        }

        /// <summary>
        /// The frame shown at the current time; setting it seeks there.
        /// </summary>
        public long frame
        {
            get { return frameRate > 0 && isPrepared ? Math.Min((long)(time * frameRate), (long)mFrameCount - 1) : mFrame; }
            set
            {
                mFrame = value;
                if (frameRate > 0)
                {
                    time = Math.Min(Math.Max(value, 0) / (double)frameRate, mLength);
                }
            }
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            // The track index is ignored here, so one source serves every track; Unity keeps a
            // separate source for each audio track.
            targetAudioSource = source;
        }

        public void Prepare()
        {
            if (mPrepared || mReading != null || !CanOpen())
            {
                return;
            }
            if (Uri.TryCreate(mUrl, UriKind.Absolute, out Uri uri) && !uri.IsFile)
            {
                mReading = UnityWebRequest.Get(mUrl);
                mReading.SendWebRequest();
                return;
            }
            mPrepared = true;
            ReadHeader(File.ReadAllBytes(uri != null && uri.IsFile ? uri.LocalPath : mUrl));
        }

        public void Play()
        {
            Prepare();
            isPlaying = mPrepared || mReading != null;
            if (isPlaying && !Playing.Contains(this))
            {
                Playing.Add(this);
            }
        }

        public void Pause()
        {
            isPlaying = false;
            Playing.Remove(this);
        }

        private void Unprepare()
        {
            mPrepared = false;
            mReading = null;
            mLength = 0;
            mFrameCount = 0;
            isPlaying = false;
            Playing.Remove(this);
            time = 0;
            mFrame = -1;
        }

        /// <summary>
        /// Called by the frame loop after Update: playing players move on by the frame's game time.
        /// </summary>
        internal static void AdvancePlaying()
        {
            foreach (VideoPlayer player in Playing.ToArray())
            {
                if (player == null || !player.isActiveAndEnabled)
                {
                    continue;
                }
                if (!player.isPrepared || player.mLength <= 0)
                {
                    continue;
                }
                player.time += Time.deltaTime;
                if (player.time >= player.mLength)
                {
                    player.time = player.isLooping ? player.time - player.mLength : player.mLength;
                    if (!player.isLooping)
                    {
                        player.Pause();
                    }
                    player.loopPointReached?.Invoke(player);
                }
            }
        }

        internal static void ResetAll()
        {
            Playing.Clear();
        }

        /// <summary>
        /// The length (mvhd) and the frame count (the sample count of the video track's stts) of an
        /// MP4; anything else leaves both 0.
        /// </summary>
        private void ReadHeader(byte[] data)
        {
            mLength = 0;
            mFrameCount = 0;
            if (data == null)
            {
                return;
            }
            byte[] mvhd = FindBox(data, 0, data.Length, "moov", "mvhd");
            if (mvhd != null && mvhd.Length >= 32)
            {
                bool wide = mvhd[0] == 1;
                uint timescale = ReadUInt(mvhd, wide ? 20 : 12);
                ulong duration = wide ? ((ulong)ReadUInt(mvhd, 24) << 32) | ReadUInt(mvhd, 28) : ReadUInt(mvhd, 16);
                mLength = timescale > 0 ? duration / (double)timescale : 0;
            }
            int offset = 0;
            if (!FindBoxRange(data, ref offset, data.Length, "moov", out int moovStart, out int moovEnd))
            {
                return;
            }
            int trak = moovStart;
            while (FindBoxRange(data, ref trak, moovEnd, "trak", out int trakStart, out int trakEnd))
            {
                byte[] hdlr = FindBox(data, trakStart, trakEnd, "mdia", "hdlr");
                byte[] stts = FindBox(data, trakStart, trakEnd, "mdia", "minf", "stbl", "stts");
                if (hdlr != null && hdlr.Length >= 12 && System.Text.Encoding.ASCII.GetString(hdlr, 8, 4) == "vide" && stts != null && stts.Length >= 8)
                {
                    uint entries = ReadUInt(stts, 4);
                    for (int i = 0; i < entries && 8 + i * 8 + 8 <= stts.Length; i++)
                    {
                        mFrameCount += ReadUInt(stts, 8 + i * 8);
                    }
                    return;
                }
            }
        }

        private static byte[] FindBox(byte[] data, int start, int end, params string[] path)
        {
            for (int level = 0; level < path.Length; level++)
            {
                int offset = start;
                if (!FindBoxRange(data, ref offset, end, path[level], out start, out end))
                {
                    return null;
                }
            }
            byte[] body = new byte[end - start];
            Array.Copy(data, start, body, 0, body.Length);
            return body;
        }

        // The next box of that type from offset on, before end: its body's range; offset moves past it.
        private static bool FindBoxRange(byte[] data, ref int offset, int end, string type, out int bodyStart, out int bodyEnd)
        {
            while (offset + 8 <= end)
            {
                long size = ReadUInt(data, offset);
                int header = 8;
                if (size == 1 && offset + 16 <= end)
                {
                    size = (long)(((ulong)ReadUInt(data, offset + 8) << 32) | ReadUInt(data, offset + 12));
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - offset;
                }
                if (size < header || offset + size > end)
                {
                    break;
                }
                int boxStart = offset;
                offset += (int)size;
                if (System.Text.Encoding.ASCII.GetString(data, boxStart + 4, 4) == type)
                {
                    bodyStart = boxStart + header;
                    bodyEnd = boxStart + (int)size;
                    return true;
                }
            }
            bodyStart = bodyEnd = 0;
            return false;
        }

        private static uint ReadUInt(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        private bool CanOpen()
        {
            // A clip source never opens here, so Prepare leaves it unprepared and Play leaves
            // isPlaying false; Unity prepares and plays an assigned clip.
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
