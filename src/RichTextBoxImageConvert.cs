/*
 * Turns an image into an RTF string that embeds it as a Windows metafile picture for a
 * RichTextBox. Both public methods take the same path: record the image into an enhanced metafile
 * tied to a RichTextBox device context, convert that EMF to WMF bytes through GDI+, hex-encode the
 * bytes and wrap them in an RTF \pict group sized in twips. The path-based method loads and
 * disposes its own image, while the other leaves the passed image to its caller.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Data.SqlClient;

namespace LanriZo
{
    /// <summary>
    /// Image 转 RichText 图片格式类
    /// </summary>
    public class RichTextBoxImageConvert
    {
        #region 必要条件
        private const int MM_ANISOTROPIC = 8;
        /// <summary>
        /// Flags for GdipEmfToWmfBits; only the default value is passed by the methods here.
        /// </summary>
        private enum EmfToWmfBitsFlags
        {
            EmfToWmfBitsFlagsDefault = 0x00000000,
            EmfToWmfBitsFlagsEmbedEmf = 0x00000001,
            EmfToWmfBitsFlagsIncludePlaceable = 0x00000002,
            EmfToWmfBitsFlagsNoXORClip = 0x00000004
        }
        /// <summary>
        /// Called twice per conversion: first with a null buffer to learn the byte count, then with
        /// a buffer of that size to fill it.
        /// </summary>
        [DllImport("gdiplus.dll")]
        private static extern uint GdipEmfToWmfBits(IntPtr _hEmf, uint _bufferSize,
        byte[] _buffer, int _mappingMode, EmfToWmfBitsFlags _flags);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteEnhMetaFile(IntPtr hemf);
        #endregion
        /// <summary>
        /// 图片到格式化字符串
        /// </summary>
        /// <param name="fromfile">图片文件路径</param>
        /// <returns>格式化字符串</returns>
        public static string ImageToRichTextBox(string fromfile)
        {
            Graphics grp = null;
            Metafile mf = null;
            // Loaded before the try block, so if loading fails there is nothing to clean up;
            // otherwise the image is disposed in the finally block.
            Image _image = Image.FromFile(fromfile);
            StringBuilder strbuilder = null;
            MemoryStream ms = null;
            try
            {
                strbuilder = new StringBuilder();
                ms = new MemoryStream();
                #region 创建metafile
                using (RichTextBox box = new RichTextBox())
                using (grp = box.CreateGraphics())
                {
                    // The metafile needs a reference device context; the HDC is borrowed from the
                    // box's Graphics and released right after, since that Graphics cannot be used
                    // while its HDC is held.
                    IntPtr ipHdc = grp.GetHdc();
                    mf = new Metafile(ms, ipHdc);
                    grp.ReleaseHdc(ipHdc);
                }
                // Drawing at the image's pixel size records it into the metafile; this Graphics
                // must be disposed before GetHenhmetafile so the recording is complete.
                using (grp = Graphics.FromImage(mf))
                {
                    grp.DrawImage(_image,
                    new Rectangle(0, 0, _image.Width, _image.Height));
                }
                // The returned EMF handle belongs to this code from here on and is freed with
                // DeleteEnhMetaFile once the WMF bytes are copied out.
                IntPtr _hEmf = mf.GetHenhmetafile();
                uint _bufferSize = GdipEmfToWmfBits(_hEmf, 0, null,
                MM_ANISOTROPIC, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
                byte[] _buffer = new byte[_bufferSize];
                GdipEmfToWmfBits(_hEmf, _bufferSize, _buffer,
                MM_ANISOTROPIC, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
                DeleteEnhMetaFile(_hEmf);
                // Each byte becomes two uppercase hex digits, so the text is twice the buffer
                // length, e.g. a byte 0x0A gives "0A".
                for (int i = 0; i < _buffer.Length; ++i)
                {
                    strbuilder.Append(String.Format("{0:X2}", _buffer[i]));
                }
                #endregion
                StringBuilder _rtf = new StringBuilder();
                _rtf.Append(@"{\rtf1\ansi\ansicpg1252\deff0\deflang1033");
                _rtf.Append(@"{\pict\wmetafile8\picwgoal");
                // The goal size is in twips at 15 per pixel (1440 twips per inch at 96 DPI), so a
                // 200-pixel-wide image gives \picwgoal3000.
                _rtf.Append((_image.Width * 15).ToString());
                _rtf.Append(@"\pichgoal");
                // The trailing space ends the \pichgoal control word so the hex data that follows
                // is read as picture bytes.
                _rtf.Append((_image.Height * 15).ToString() + " ");
                _rtf.Append(strbuilder.ToString());
                _rtf.Append(@"}");
                return _rtf.ToString();
            }
            finally
            {
                if (grp != null)
                    grp.Dispose();
                if (mf != null)
                    mf.Dispose();
                if (ms != null)
                    ms.Close();
                // Only this method disposes the image, because it loaded it itself from the file
                // path.
                _image.Dispose();
            }
        }


        /// <summary>
        /// 图片到格式化字符串
        /// </summary>
        /// <param name="_image">图片，位图格式中为65536色</param>
        /// <returns>格式化字符串</returns>
        public static string ImageToRichTextBox2(System.Drawing.Image _image)
        {
            // Same conversion as ImageToRichTextBox, but the image stays owned by the caller and
            // is not disposed here.
            Graphics grp = null;
            Metafile mf = null;
            StringBuilder strbuilder = null;
            MemoryStream ms = null;
            try
            {
                strbuilder = new StringBuilder();
                ms = new MemoryStream();
                #region 创建metafile
                using (RichTextBox box = new RichTextBox())
                using (grp = box.CreateGraphics())
                {
                    IntPtr ipHdc = grp.GetHdc();
                    mf = new Metafile(ms, ipHdc);
                    grp.ReleaseHdc(ipHdc);
                }
                using (grp = Graphics.FromImage(mf))
                {
                    grp.DrawImage(_image,
                    new Rectangle(0, 0, _image.Width, _image.Height));
                }
                IntPtr _hEmf = mf.GetHenhmetafile();
                uint _bufferSize = GdipEmfToWmfBits(_hEmf, 0, null,
                MM_ANISOTROPIC, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
                byte[] _buffer = new byte[_bufferSize];
                GdipEmfToWmfBits(_hEmf, _bufferSize, _buffer,
                MM_ANISOTROPIC, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
                DeleteEnhMetaFile(_hEmf);
                for (int i = 0; i < _buffer.Length; ++i)
                {
                    strbuilder.Append(String.Format("{0:X2}", _buffer[i]));
                }
                #endregion
                StringBuilder _rtf = new StringBuilder();
                _rtf.Append(@"{\rtf1\ansi\ansicpg1252\deff0\deflang1033");
                _rtf.Append(@"{\pict\wmetafile8\picwgoal");
                _rtf.Append((_image.Width * 15).ToString());
                _rtf.Append(@"\pichgoal");
                _rtf.Append((_image.Height * 15).ToString() + " ");
                _rtf.Append(strbuilder.ToString());
                _rtf.Append(@"}");
                return _rtf.ToString();
            }
            finally
            {
                if (grp != null)
                    grp.Dispose();
                if (mf != null)
                    mf.Dispose();
                if (ms != null)
                    ms.Close();
            }
        }
    }
}
