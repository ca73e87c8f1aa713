using System;
using System.Drawing;
using System.IO;
using SupCore;
using Xunit;

public class SupCoreTests
{
    internal static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "data", "hddvd-sample.sup");

    [Fact]
    public void LoadMergesEqualImagesAndKeepsTimesAndRectangles()
    {
        using SupCoreMain core = new SupCoreMain(Sample, false, false);
        int a = core.GetSubtitleIndex(2000);
        Assert.Equal(-1, core.GetSubtitleIndex(999));
        Assert.Equal(a, core.GetSubtitleIndex(1000));
        Assert.Equal(a, core.GetSubtitleIndex(3500));
        Assert.Equal(a, core.GetSubtitleIndex(4002));
        Assert.Equal(-1, core.GetSubtitleIndex(4004));
        Assert.Equal(new Rectangle(100, 50, 40, 20), core.GetRectangle(a));
        int c = core.GetSubtitleIndex(6000);
        Assert.Equal(c, core.GetSubtitleIndex(7000));
        Assert.Equal(-1, core.GetSubtitleIndex(7001));
        Assert.NotEqual(a, c);
        Assert.Equal(new Rectangle(200, 300, 20, 10), core.GetRectangle(c));
    }

    [Fact]
    public void DrawGivesBt709ColoursWithAlpha()
    {
        using SupCoreMain core = new SupCoreMain(Sample, false, false);
        using Bitmap a = core.GetBitmap(core.GetSubtitleIndex(2000));
        Color red = Color.FromArgb(255, 255, 1, 0), white = Color.FromArgb(255, 255, 255, 255);
        Assert.Equal(white, a.GetPixel(0, 0));
        Assert.Equal(white, a.GetPixel(39, 0));
        Assert.Equal(red, a.GetPixel(0, 1));
        Assert.Equal(red, a.GetPixel(9, 10));
        Assert.Equal(white, a.GetPixel(10, 10));
        Assert.Equal(white, a.GetPixel(12, 10));
        Assert.Equal(red, a.GetPixel(13, 10));
        Assert.Equal(red, a.GetPixel(19, 15));
        Assert.Equal(white, a.GetPixel(20, 15));
        Assert.Equal(red, a.GetPixel(21, 15));
        Assert.Equal(red, a.GetPixel(39, 19));
        using Bitmap c = core.GetBitmap(core.GetSubtitleIndex(6500));
        Assert.Equal(Color.FromArgb(128, 0, 255, 1), c.GetPixel(0, 0));
        Assert.Equal(Color.FromArgb(128, 0, 255, 1), c.GetPixel(19, 9));
    }

    [Fact]
    public void SwapCbCrExchangesTheChromaPlanes()
    {
        using SupCoreMain core = new SupCoreMain(Sample, false, true);
        using Bitmap a = core.GetBitmap(core.GetSubtitleIndex(2000));
        Assert.Equal(Color.FromArgb(255, 8, 45, 255), a.GetPixel(5, 5));
    }

    [Fact]
    public void ForcedOnlyFindsOnlyForcedSubtitles()
    {
        using SupCoreMain core = new SupCoreMain(Sample, true, false);
        Assert.Equal(-1, core.GetSubtitleIndex(2000));
        Assert.Equal(new Rectangle(200, 300, 20, 10), core.GetRectangle(core.GetSubtitleIndex(6500)));
    }

    [Fact]
    public void FileWithoutSpIsRefused()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[] { (byte)'X', (byte)'P', 0, 0, 0, 0 });
        Exception ex = Assert.Throws<InvalidDataException>(() => new SupCoreMain(path, false, false));
        Assert.Contains("\"SP\"", ex.Message);
        File.Delete(path);
    }
}
