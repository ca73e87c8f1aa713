using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace SupCore
{
    internal class HdDvdSubtitleLoader : SubtitleLoaderBase
    {
        public HdDvdSubtitleLoader(Stream stream, bool forcedOnly, bool swapCbCr)
            : base(stream, forcedOnly, swapCbCr)
        {
            while (stream.Position < stream.Length)
            {
                this.SupDatas.Add(this.ReadPacket(stream));
            }
            this.CleanupDuplicateSubtitles();
        }

        private SupData ReadPacket(Stream fs)
        {
            long packet = fs.Position;
            if (fs.ReadByte() != 'S' || fs.ReadByte() != 'P')
            {
                throw new InvalidDataException($"Not an HD-DVD .sup: no \"SP\" at byte {packet}.");
            }
            SupData item = new SupData();
            item.startTime = LittleEndianUInt32(fs) / 90;
            long spu = packet + 10;
            fs.Position = spu + 2;
            uint spuSize = BigEndianUInt32(fs);
            uint controlOffset = BigEndianUInt32(fs);

            // Each control sequence points to the next one; the last points to itself.
            uint sequence = controlOffset;
            while (true)
            {
                fs.Position = spu + sequence;
                ushort delay = BigEndianUInt16(fs);
                uint nextSequence = BigEndianUInt32(fs);
                for (int cmd = fs.ReadByte(); cmd != 0xFF; cmd = fs.ReadByte())
                {
                    switch (cmd)
                    {
                        case 0x00:
                            item.Forced = true;
                            break;
                        case 0x01:
                            break;
                        case 0x02:
                            item.endTime = item.startTime + (((long)delay << 10) + 1023) / 90;
                            break;
                        case 0x83:
                            for (int i = 0; i < 256; i++)
                            {
                                int y = fs.ReadByte(), cr = fs.ReadByte(), cb = fs.ReadByte();
                                this.SetHdColorSet(item, i, y, cb, cr);
                            }
                            break;
                        case 0x84:
                            fs.Read(item.hdAlpha, 0, 256);
                            break;
                        case 0x85:
                            byte[] area = new byte[6];
                            fs.Read(area, 0, 6);
                            int x1 = area[0] << 4 | area[1] >> 4, x2 = (area[1] & 0x0F) << 8 | area[2];
                            int y1 = area[3] << 4 | area[4] >> 4, y2 = (area[4] & 0x0F) << 8 | area[5];
                            item.bitmapRect = new Rectangle(x1, y1, x2 - x1 + 1, y2 - y1 + 1);
                            break;
                        case 0x86:
                            item.bitmapOffsets[0] = spu + BigEndianUInt32(fs);
                            item.bitmapOffsets[1] = spu + BigEndianUInt32(fs);
                            break;
                        default:
                            throw new InvalidDataException($"Unknown control command {cmd} at byte {fs.Position - 1}.");
                    }
                }
                if (nextSequence == sequence)
                {
                    break;
                }
                sequence = nextSequence;
            }

            item.bitmapLengths[0] = (int)(item.bitmapOffsets[1] - item.bitmapOffsets[0]);
            item.bitmapLengths[1] = (int)(spu + controlOffset - item.bitmapOffsets[1]);
            fs.Position = spu + spuSize;
            return item;
        }

        public override Bitmap GetBitmap(int subIndex)
        {
            SupData item = this.SupDatas[subIndex];
            int width = item.bitmapRect.Width, height = item.bitmapRect.Height;
            int[] pixels = new int[width * height];
            Stream fs = this.SupFileStream;
            // The even field holds lines 0, 2, 4, ..., the odd field lines 1, 3, 5, ...
            for (int field = 0; field < 2; field++)
            {
                fs.Position = item.bitmapOffsets[field];
                for (int y = field; y < height; y += 2)
                {
                    this.Read2Bits(true);
                    for (int x = 0; x < width;)
                    {
                        int code = this.Read2Bits(fs);
                        int color = this.Read2Bits(fs);
                        if ((code & 1) != 0)
                        {
                            color = color << 6 | this.Read2Bits(fs) << 4 | this.Read2Bits(fs) << 2 | this.Read2Bits(fs);
                        }
                        int run = 1;
                        if ((code & 2) != 0)
                        {
                            int form = this.Read2Bits(fs);
                            if ((form & 2) == 0)
                            {
                                run = ((form & 1) << 2 | this.Read2Bits(fs)) + 2;
                            }
                            else
                            {
                                int n = (form & 1) << 6 | this.Read2Bits(fs) << 4 | this.Read2Bits(fs) << 2 | this.Read2Bits(fs);
                                run = n == 0 ? width - x : n + 9;
                            }
                        }
                        int argb = item.hdAlpha[color] << 24 | item.hdColorSet[color, 0] << 16
                            | item.hdColorSet[color, 1] << 8 | item.hdColorSet[color, 2];
                        for (int end = Math.Min(x + run, width); x < end; x++)
                        {
                            pixels[y * width + x] = argb;
                        }
                    }
                }
            }

            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        protected override byte[] ReadIntoMemory(Stream stream, SupData supData)
        {
            byte[] bitmap = new byte[supData.bitmapLengths[0] + supData.bitmapLengths[1]];
            stream.Position = supData.bitmapOffsets[0];
            stream.Read(bitmap, 0, supData.bitmapLengths[0]);
            stream.Position = supData.bitmapOffsets[1];
            stream.Read(bitmap, supData.bitmapLengths[0], supData.bitmapLengths[1]);
            return bitmap;
        }
    }
}
