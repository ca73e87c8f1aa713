using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SupCore
{
    /// <summary>
    /// What the plugin holds: one opened .sup file, with times in ms.
    /// </summary>
    public class SupCoreMain : IDisposable
    {
        private readonly ISubtitleLoader m_Loader;

        public SupCoreMain(string fileName, bool forcedOnly, bool swapCbCr)
        {
            FileStream stream = File.OpenRead(fileName);
            try
            {
                this.m_Loader = new HdDvdSubtitleLoader(stream, forcedOnly, swapCbCr);
            }
            catch
            {
                stream.Close();
                throw;
            }
        }

        /// <summary>
        /// The index of the subtitle on screen at the time, or -1 when there is none.
        /// </summary>
        public int GetSubtitleIndex(long time)
        {
            List<SupData> supDatas = this.m_Loader.SupDatas;
            for (int i = 0; i < supDatas.Count; i++)
            {
                if (supDatas[i].startTime <= time && time < supDatas[i].endTime
                    && (!this.m_Loader.ForcedOnly || this.m_Loader.IsSubtitleForced(i)))
                {
                    return i;
                }
            }
            return -1;
        }

        public Bitmap GetBitmap(int subIndex)
        {
            return this.m_Loader.GetBitmap(subIndex);
        }

        public Rectangle GetRectangle(int subIndex)
        {
            return this.m_Loader.SupDatas[subIndex].bitmapRect;
        }

        public void Dispose()
        {
            this.m_Loader.Dispose();
        }
    }
}
