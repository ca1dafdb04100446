// Stands in for Unity's Texture and Texture2D: keep the image bytes they were given; nothing is drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps the bytes it loads and reads only the width and height from the PNG or JPEG
    /// header, whereas Unity's LoadImage decodes the image into the texture's pixels; no pixel data
    /// exists here.
    /// </summary>
    public class Texture : Object
    {
        public virtual int width
        {
            get { return 0; }
        }

        public virtual int height
        {
            get { return 0; }
        }
    }

    /// <summary>
    /// LoadImage keeps the bytes and takes its size from the PNG or JPEG header.
    /// </summary>
    public class Texture2D : Texture
    {
        private int mWidth;
        private int mHeight;
        private byte[] imageData;

        public Texture2D(int width, int height)
        {
            mWidth = width;
            mHeight = height;
        }

        public override int width
        {
            get { return mWidth; }
        }

        public override int height
        {
            get { return mHeight; }
        }

        /// <summary>
        /// False, leaving the texture as it was, when the bytes are not a PNG or JPEG image.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (!ImageHeader.TryReadSize(data, out int w, out int h))
            {
                return false;
            }
            imageData = (byte[])data.Clone();
            mWidth = w;
            mHeight = h;
            return true;
        }
    }

    /// <summary>
    /// Reads the width and height from the header of a PNG (IHDR) or JPEG (first SOFn marker).
    /// </summary>
    internal static class ImageHeader
    {
        public static bool TryReadSize(byte[] data, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (IsPng(data))
            {
                // Signature (8), IHDR length (4) and type (4), then width and height, big-endian.
                if (data.Length < 24)
                {
                    return false;
                }
                width = ReadInt32BigEndian(data, 16);
                height = ReadInt32BigEndian(data, 20);
                return width > 0 && height > 0;
            }
            if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                return TryReadJpegSize(data, out width, out height);
            }
            return false;
        }

        private static bool IsPng(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data.Length < signature.Length)
            {
                return false;
            }
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool TryReadJpegSize(byte[] data, out int width, out int height)
        {
            width = 0;
            height = 0;
            int pos = 2;
            while (pos + 4 <= data.Length)
            {
                if (data[pos] != 0xFF)
                {
                    return false;
                }
                byte marker = data[pos + 1];
                if (marker == 0xFF)
                {
                    pos++;
                    continue;
                }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    pos += 2;
                    continue;
                }
                if (marker == 0xD9 || marker == 0xDA)
                {
                    return false;
                }
                int length = (data[pos + 2] << 8) | data[pos + 3];
                bool isFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (isFrame)
                {
                    if (pos + 9 > data.Length)
                    {
                        return false;
                    }
                    height = (data[pos + 5] << 8) | data[pos + 6];
                    width = (data[pos + 7] << 8) | data[pos + 8];
                    return width > 0 && height > 0;
                }
                pos += 2 + length;
            }
            return false;
        }

        private static int ReadInt32BigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }
}
