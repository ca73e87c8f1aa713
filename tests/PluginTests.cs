using System;
using System.Drawing;
using System.IO;
using Xunit;

public unsafe class PluginTests
{
    [Fact]
    public void ModuleStartsOnceAndItsEndRunsOnce()
    {
        Assert.Equal(1, Module1.Initialized);
        Assert.True(Module1.IsLockInitialized());
        Assert.True(Module1.__onexitbegin_m != null);
        Assert.True(Module1.__onexitbegin_app_domain != null);
        Assert.Equal(1, Module1.AppDomainCount);

        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(1, Module1.Uninitialized);
        Assert.True(Module1.__onexitbegin_m == null);
        Assert.True(Module1.__onexitbegin_app_domain == null);
        Assert.False(Module1.IsLockInitialized());
        Assert.Equal(0, Module1.AppDomainCount);

        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(0, Module1.AppDomainCount);
        Assert.False(Module1.IsLockInitialized());
    }

    [Fact]
    public void BlendImageMixesByAlphaAndClipsToTheTarget()
    {
        // Source pixels, BGRA: opaque red, half-alpha green, transparent blue.
        uint[] src = { 0xFFFF0000, 0x8000FF00, 0x000000FF };
        uint[] dst = new uint[4];
        Array.Fill(dst, 0xFF000000);
        fixed (uint* s = src, d = dst)
        {
            Image444 image = new Image444 { data = s, width = 3, height = 1, pitch = 12 };
            Image444 target = new Image444 { data = d, width = 4, height = 1, pitch = 16 };
            tagRECT rect = new tagRECT { left = 2, top = 0, right = 5, bottom = 1 };
            Module1.BlendImage(&image, &target, &rect, null);
            Assert.Equal(new uint[] { 0xFF000000, 0xFF000000, 0xFFFF0000, 0xFF008000 }, dst);
            rect = new tagRECT { left = -1, top = 0, right = 2, bottom = 1 };
            Module1.BlendImage(&image, &target, &rect, null);
            Assert.Equal(new uint[] { 0xFF008000, 0xFF000000, 0xFFFF0000, 0xFF008000 }, dst);
        }
    }

    [Fact]
    public void HostOverlaysTheSubtitleOnScreenAndReportsErrors()
    {
        string plugin = Path.Combine(AppContext.BaseDirectory, "SupOverlay.dll");
        string png = Path.Combine(Path.GetTempPath(), "supoverlay-test.png");
        Assert.Equal(0, AvsHost.Main(new[] { plugin, SupCoreTests.Sample, "25", png }));
        using (Bitmap frame = new Bitmap(png))
        {
            Assert.Equal(Color.FromArgb(255, 255, 255), frame.GetPixel(100, 50));
            Assert.Equal(Color.FromArgb(255, 1, 0), frame.GetPixel(139, 69));
            Assert.Equal(Color.FromArgb(0, 0, 0), frame.GetPixel(140, 69));
        }
        Assert.Equal(0, AvsHost.Main(new[] { plugin, SupCoreTests.Sample, "110", png }));
        using (Bitmap frame = new Bitmap(png))
        {
            Assert.Equal(Color.FromArgb(0, 0, 0), frame.GetPixel(100, 50));
        }
        StringWriter error = new StringWriter();
        TextWriter stderr = Console.Error;
        Console.SetError(error);
        int exitCode = AvsHost.Main(new[] { plugin, "missing.sup", "25", png });
        Console.SetError(stderr);
        Assert.Equal(1, exitCode);
        // The plugin's resolver leaves an assembly that its folder lacks to the runtime.
        Assert.Null(Type.GetType("Missing, Missing.resources"));
        Assert.StartsWith("error: System.IO.FileNotFoundException: ", error.ToString());
    }
}
