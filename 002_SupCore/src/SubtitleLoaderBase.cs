/*
 * Base class for loaders that read bitmap subtitles from a stream. It keeps the stream, the
 * forced-only and Cb/Cr-swap options, and a list of SupData entries that derived classes fill. It
 * gives them big- and little-endian integer readers, a 2-bit reader for packed pixel data,
 * YUV-to-RGB palette conversion, and a pass that merges back-to-back identical subtitles. That
 * merge pass compares bitmaps through hashes built from bytes that the subclass's ReadIntoMemory
 * returns, so it only works once SupDatas is filled. Dispose closes the shared stream.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SupCore
{
    internal abstract class SubtitleLoaderBase : ISubtitleLoader, IDisposable
    {

        private readonly bool m_ForcedOnly;
        private readonly Stream m_SupFileStream;
        private readonly bool m_SwapCbCr;
        private readonly List<SupData> m_SupDatas = new List<SupData>();
        /// <summary>
        /// Starts at 4, above the last slot, so the first Read2Bits(Stream) call loads a fresh
        /// byte.
        /// </summary>
        private byte m_BitPos = 0x04;
        private int m_PrevVal;

        public SubtitleLoaderBase(System.IO.Stream stream, bool forcedOnly, bool swapCbCr)
        {
            this.m_SupFileStream = stream;
            this.m_ForcedOnly = forcedOnly;
            this.m_SwapCbCr = swapCbCr;
        }
        /// <summary>
        /// Reversing the two bytes turns big-endian file data into the order BitConverter decodes
        /// on a little-endian machine.
        /// </summary>
        protected static ushort BigEndianUInt16(Stream fs)
        {
            byte[] buffer = new byte[2];
            fs.Read(buffer, 0, 2);
            Array.Reverse(buffer);
            return BitConverter.ToUInt16(buffer, 0);
        }

        protected static uint BigEndianUInt32(Stream fs)
        {
            byte[] buffer = new byte[4];
            fs.Read(buffer, 0, 4);
            Array.Reverse(buffer);
            return BitConverter.ToUInt32(buffer, 0);
        }

        protected static int BigEndianInt32(Stream fs)
        {
            byte[] buffer = new byte[4];
            fs.Read(buffer, 0, 4);
            Array.Reverse(buffer);
            return BitConverter.ToInt32(buffer, 0);
        }

        protected static ushort LittleEndianUInt16(Stream fs)
        {
            byte[] buffer = new byte[2];
            fs.Read(buffer, 0, 2);
            return BitConverter.ToUInt16(buffer, 0);
        }

        protected static uint LittleEndianUInt32(Stream fs)
        {
            byte[] buffer = new byte[4];
            fs.Read(buffer, 0, 4);
            return BitConverter.ToUInt32(buffer, 0);
        }

        /// <summary>
        /// Passing true resets the position to 4, so the next 2-bit read starts on a new byte and
        /// drops any bits left in the current one. Passing false changes nothing.
        /// </summary>
        protected void Read2Bits(bool flush)
        {
            if (flush)
            {
                this.m_BitPos = 0x04;
            }
        }

        /// <summary>
        /// Returns the next 2-bit field, most significant pair first. For byte 0xB4 (10 11 01 00),
        /// four calls give 2, 3, 1, 0 with shifts 6, 4, 2, 0. A fifth call reads the next byte.
        /// </summary>
        protected int Read2Bits(Stream fs)
        {
            if (this.m_BitPos >= 0x03)
            {
                this.m_BitPos = 0x00;
                this.m_PrevVal = fs.ReadByte();
            }
            else
            {
                this.m_BitPos++;
            }
            int shift = 2 * (3 - this.m_BitPos);
            return (this.m_PrevVal & (3 << (shift & 0x1F))) >> shift;
        }

        public bool SwapCbCr
        {
            get
            {
                return this.m_SwapCbCr;
            }
        }

        public bool ForcedOnly
        {
            get
            {
                return this.m_ForcedOnly;
            }
        }

        public Stream SupFileStream
        {
            get
            {
                return this.m_SupFileStream;
            }
        }

        public void Dispose()
        {
            // This is necessary, otherwise we won't be able to regenerate SUP/IDX
            // if we can't update it due to file being in use.
            if (this.m_SupFileStream != null)
            {
                this.m_SupFileStream.Close();
            }
        }

        public List<SupData> SupDatas
        {
            get
            {
                return this.m_SupDatas;
            }
        }

        /// <summary>
        /// The List indexer throws ArgumentOutOfRangeException for an index outside SupDatas.
        /// </summary>
        public bool IsSubtitleForced(int subIndex)
        {
            return this.m_SupDatas[subIndex].Forced;
        }

        public abstract Bitmap GetBitmap(int subIndex);

        /// <summary>
        /// A hash of 0 means not yet computed. The bitmap is then read through the subclass and its
        /// hash is stored on the SupData, so later comparisons reuse it.
        /// </summary>
        protected bool CompareBitmaps(SupData a, SupData b)
        {
            if (a.BitmapHash == 0)
            {
                a.SetBitmapHash(this.ReadIntoMemory(this.m_SupFileStream, a));
            }

            if (b.BitmapHash == 0)
            {
                b.SetBitmapHash(this.ReadIntoMemory(this.m_SupFileStream, b));
            }

            return a.BitmapHash == b.BitmapHash;
        }

        protected abstract byte[] ReadIntoMemory(Stream stream, SupData supData);

        /// <summary>
        /// Folds each subtitle into the last kept one when both look the same and it starts within
        /// 60 time units of that one's end. prevSup stays on the kept entry, so three identical
        /// subtitles in a row collapse into the first, which takes the end time of the third.
        /// </summary>
        protected void CleanupDuplicateSubtitles()
        {
            SupData prevSup = null;
            LinkedList<SupData> towBeRemovedSups = new LinkedList<SupData>();

            foreach (SupData item in this.m_SupDatas)
            {
                bool subtitlesMerged = false;
                // Cheap checks on lengths, rectangle and timing come first, so CompareBitmaps,
                // which may read from the stream, runs only for likely matches.
                if (prevSup != null
                    && BitmapLengthsSame(prevSup, item)
                    && prevSup.bitmapRect == item.bitmapRect
                    && Math.Abs(item.startTime - prevSup.endTime) <= 60
                    && this.CompareBitmaps(item, prevSup))
                {
                    prevSup.endTime = item.endTime;
                    towBeRemovedSups.AddLast(item);
                    subtitlesMerged = true;
                }
                if (!subtitlesMerged)
                {
                    prevSup = item;
                }
            }

            // Removal waits until after the loop because changing a List during foreach throws
            // InvalidOperationException.
            foreach (SupData key in towBeRemovedSups)
            {
                this.m_SupDatas.Remove(key);
            }

            // Renumbers the survivors 0 to Count-1 so the numbers stay consecutive after removals.
            for (int i = 0; i < this.m_SupDatas.Count; i++)
            {
                this.m_SupDatas[i].number = i;
            }
        }

        private static void Swap<T>(ref T a, ref T b)
        {
            T temp = a;
            a = b;
            b = temp;
        }

        private static bool BitmapLengthsSame(SupData sup1, SupData sup2)
        {
            if (sup1.bitmapLengths.Length != sup2.bitmapLengths.Length)
            {
                return false;
            }

            bool areSame = true;
            for (int i = 0; i < sup1.bitmapLengths.Length; i++)
            {
                if (sup1.bitmapLengths[i] != sup2.bitmapLengths[i])
                {
                    areSame = false;
                    break;
                }
            }
            return areSame;
        }

        /// <summary>
        /// Stores the converted colour in row index of hdColorSet as R, G, B. When the swap option
        /// is set, U and V trade places first.
        /// </summary>
        protected void SetHdColorSet(SupData item, int index, int y, int u, int v)
        {
            if (this.m_SwapCbCr)
            {
                Swap(ref u, ref v);
            }

            byte r, g, b;
            ConvertYuvToRgb(y, u, v, out r, out g, out b);

            item.hdColorSet[index, 0] = r;
            item.hdColorSet[index, 1] = g;
            item.hdColorSet[index, 2] = b;
        }

        /// <summary>
        /// Uses 16.16 fixed-point arithmetic. For example, y=235 and u=v=128 gives (235-16)*76309 =
        /// 16711671, which ScaledPixelClip turns into 255 for all three channels. y=16 gives 0.
        /// </summary>
        protected static void ConvertYuvToRgb(int y, int u, int v, out byte r, out byte g, out byte b)
        {
            y = (y - 0x10) * 76309;
            u -= 128;
            v -= 128;

            r = ScaledPixelClip(y + v * ColorSpace.crv);
            g = ScaledPixelClip(y - u * ColorSpace.cgu - v * ColorSpace.cgv);
            b = ScaledPixelClip(y + u * ColorSpace.cbu);
        }

        protected class ColorSpace
        {

            public const int cbu = 138438;
            public const int cgu = 13975;
            public const int cgv = 34925;
            public const int crv = 117489;
            public const double Kb = 0.0722000002861023;
            public const double Kg = 0.7152000069618225;
            public const double Kr = 0.2125999927520752;
        }

        /// <summary>
        /// A lookup table that clamps values. Inputs -320 to -1 map to 0, 0 to 255 map to
        /// themselves, and 256 to 575 map to 255. Anything outside -320 to 575 indexes past the
        /// 896-byte array and throws.
        /// </summary>
        protected static class PixelClip
        {

            private const int BUFFER_SIZE = 320;
            private static readonly byte[] clip;

            static PixelClip()
            {
                clip = new byte[BUFFER_SIZE + 576];
                for (int i = 0; i < BUFFER_SIZE; i++)
                {
                    clip[i] = 0x00;
                }
                for (int i = 0; i < 256; i++)
                {
                    clip[i + BUFFER_SIZE] = (byte)i;
                }
                for (int i = 0; i < BUFFER_SIZE; i++)
                {
                    clip[i + BUFFER_SIZE + 256] = 0xFF;
                }
            }
            public static byte Clip(int i)
            {
                return clip[i + BUFFER_SIZE];
            }
        }

        /// <summary>
        /// Adding 32768 before shifting right 16 rounds the fixed-point value to the nearest
        /// integer instead of truncating it.
        /// </summary>
        protected static byte ScaledPixelClip(int i)
        {
            return PixelClip.Clip((i + 32768) >> 16);
        }
    }
}
