using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using LanriZo;
using LanriZo.ControlRegion;
using LanriZo.Domain;
using LanriZo.Drawing;
using Xunit;

namespace LanriZo.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void LetterAndChineseChecks()
        {
            Assert.True(CysabexTools.IsLetter("abc.12"));
            Assert.False(CysabexTools.IsLetter(".abc"));
            Assert.False(CysabexTools.IsLetter("a-b"));
            Assert.True(CysabexTools.IsLetter("a-b", new[] { "-" }));
            Assert.True(CysabexTools.IsChineseOrLetterOrNumeric("中文 ab1"));
            Assert.False(CysabexTools.IsChineseOrLetterOrNumeric("ab?"));
            Assert.False(CysabexTools.IsChineseOrLetterOrNumeric("café"));
            Assert.True(CysabexTools.IsChineseOrLetterOrNumeric("ab_", new[] { "_" }));
            Assert.False(CysabexTools.IsLetter(""));
        }

        [Fact]
        public void ChineseCodeGivesPinyinInitials()
        {
            Assert.Equal("ZGR", CysabexTools.GetChineseCode("中国人"));
            Assert.Equal("a1B", CysabexTools.GetChineseCode("a1B"));
        }

        [Fact]
        public void CompressRoundTrip()
        {
            byte[] data = new byte[5000];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(i % 7);
            byte[] packed = CysabexTools.DataCompress(data);
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, CysabexTools.DataDecompress(packed));
        }

        [Fact]
        public void DirectoryCopyCopiesTree()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "src", "sub"));
            File.WriteAllText(Path.Combine(root, "src", "a.txt"), "A");
            File.WriteAllText(Path.Combine(root, "src", "sub", "b.txt"), "B");
            CysabexTools.DirectoryCopy(Path.Combine(root, "src"), Path.Combine(root, "dst"));
            Assert.Equal("A", File.ReadAllText(Path.Combine(root, "dst", "a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(root, "dst", "sub", "b.txt")));
            CysabexTools.DirectoryCopy(Path.Combine(root, "missing"), Path.Combine(root, "none"));
            Assert.False(Directory.Exists(Path.Combine(root, "none")));
            Directory.Delete(root, true);
        }

        [Fact]
        public void SystemQueries()
        {
            Assert.NotEmpty(CysabexTools.DriveList());
            Assert.IsType<bool>(CysabexTools.IsAdministrator());
            Assert.True(CysabexTools.FireWallSetException("/tmp/app", "app"));
            Assert.Equal(System.Net.Dns.GetHostName(), HostInfo.HostName());
            Assert.Contains(HostInfo.HostIp(), HostInfo.GetHostIP());
            Assert.Empty(CysabexDomainTools.EnumUsers("WORKGROUP"));
        }

        [Fact]
        public void ImageResizeThumbnailAndBytes()
        {
            Bitmap bmp = new Bitmap(200, 100);
            using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
            Assert.Equal(new Size(50, 40), ImageConvert.ReSetImageSize(bmp, 50, 40).Size);
            Assert.Null(ImageConvert.ReSetImageSize(null, 50, 40));
            Assert.Equal(new Size(60, 30), ImageConvert.ResetImage(bmp, 60, 60).Size);

            Image back = ImageConvert.ByteToImage(ImageConvert.ImageToByte(bmp));
            Assert.Equal(bmp.Size, back.Size);

            byte[] jpeg = ImageConvert.GetImageCompressByte(bmp, 50);
            Assert.Equal(0xFF, jpeg[0]);
            Assert.Equal(0xD8, jpeg[1]);
            Image fromJpeg = ImageConvert.GetImageDeCompress(jpeg);
            Assert.Equal(new Size(200, 100), fromJpeg.Size);
            Assert.Null(ImageConvert.GetImageDeCompress(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void ControlRegionFollowsOpaquePixels()
        {
            Bitmap bmp = new Bitmap(20, 10);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 5, 2, 10, 6);
            }
            using (Form f = new Form())
            {
                CysabexControlRegion.SetControlRegion(f, bmp);
                using (Graphics g = f.CreateGraphics())
                {
                    Assert.Equal(new RectangleF(5, 2, 10, 6), f.Region.GetBounds(g));
                    Assert.True(f.Region.IsVisible(6, 3));
                    Assert.False(f.Region.IsVisible(1, 1));
                }
            }
        }
    }
}
