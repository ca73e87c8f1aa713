using System;
using System.Drawing;

namespace SupCore
{
    internal class SupData
    {
        public int number;
        public long startTime;
        public long endTime;
        public Rectangle bitmapRect;
        /// <summary>
        /// Stream positions of the even and of the odd field's pixel data.
        /// </summary>
        public long[] bitmapOffsets = new long[2];
        public int[] bitmapLengths = new int[2];
        public byte[,] hdColorSet = new byte[256, 3];
        public byte[] hdAlpha = new byte[256];

        public bool Forced { get; set; }

        public int BitmapHash { get; private set; }

        public void SetBitmapHash(byte[] bitmap)
        {
            HashCode hash = new HashCode();
            hash.AddBytes(bitmap);
            this.BitmapHash = hash.ToHashCode();
        }
    }
}
