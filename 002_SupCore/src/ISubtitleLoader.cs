using System;
using System.Collections.Generic;
using System.Drawing;

namespace SupCore
{
    internal interface ISubtitleLoader : IDisposable
    {
        List<SupData> SupDatas { get; }

        bool ForcedOnly { get; }

        bool IsSubtitleForced(int subIndex);

        Bitmap GetBitmap(int subIndex);
    }
}
