/*
 * Converts images to and from other forms: raw bytes to an Image, an Image to bytes by way of a
 * file on disk, and an Image to an RTF string that holds the picture as a Windows metafile. For
 * RTF, the image is drawn into an enhanced metafile made against a RichTextBox's device context.
 * GDI+ then converts that metafile to Windows metafile bits, which are written as hex text inside
 * an RTF picture group.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Text;

namespace LanriZo
{
    public class ImageReset
    {
        public System.Drawing.Image ImageBBB(byte[] imatemp)
        {
            // The stream is not disposed here; Image.FromStream needs its stream to stay open for
            // as long as the image is used.
            MemoryStream ms = new MemoryStream(imatemp);
            return System.Drawing.Image.FromStream(ms);
        }
        public byte[] ImageToByte(System.Drawing.Image images)
        {
              // Each call writes the same file under the startup folder, overwriting what the last
              // call left, and then reads it back as the returned bytes.
              images.Save(Application.StartupPath + "\\usTemp1.jpg");
              FileStream stream = new FileStream(Application.StartupPath + "\\usTemp1.jpg", FileMode.Open);
              byte[] b = new byte[stream.Length];
              stream.Read(b, 0, (int)stream.Length);
              stream.Close();
              return b;
        }
        public byte[] ImageToByte(PictureBox P1)
        {
            // Same round trip through the shared temporary file as the other overload, using the
            // image currently shown in the PictureBox.
            P1.Image.Save(Application.StartupPath + "\\usTemp1.jpg");
            FileStream stream = new FileStream(Application.StartupPath + "\\usTemp1.jpg", FileMode.Open);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            stream.Close();
            return b;
        }
        /// <summary>
        /// Converts an enhanced metafile handle to Windows metafile bits; when called with a null
        /// buffer and size 0 it returns the buffer size needed.
        /// </summary>
        [DllImport("gdiplus.dll")]
        private static extern uint GdipEmfToWmfBits(
          IntPtr _hEmf,
          uint _bufferSize,
          byte[] _buffer,
          int _mappingMode,
          EmfToWmfBitsFlags _flags);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteEnhMetaFile(IntPtr hemf);

        /// <summary>
        /// Flag values passed to GdipEmfToWmfBits; both conversion methods here use only the
        /// default value.
        /// </summary>
        private enum EmfToWmfBitsFlags
        {
            EmfToWmfBitsFlagsDefault = 0x00000000,
            EmfToWmfBitsFlagsEmbedEmf = 0x00000001,
            EmfToWmfBitsFlagsIncludePlaceable = 0x00000002,
            EmfToWmfBitsFlagsNoXORClip = 0x00000004
        }

        /// <summary>
        /// Loads the image from the file path, and this method disposes it in the finally block
        /// when it is done.
        /// </summary>
        public string ImageToRichTextBox(string fromfile)
        {

            Image image = null;
            Metafile metafileImage = null;
            StringBuilder hexBuffer = null;
            MemoryStream memoryStream = null;
            Graphics graphics = null;

            image = System.Drawing.Image.FromFile(fromfile);

            try
            {
                hexBuffer = new StringBuilder();
                memoryStream = new MemoryStream();

                using (RichTextBox box = new RichTextBox())
                using (graphics = box.CreateGraphics())
                {
                    IntPtr hdc = graphics.GetHdc();
                    // The metafile records into the in-memory stream and uses the RichTextBox's
                    // device context as its reference; the handle is released before the Graphics
                    // is disposed.
                    metafileImage = new Metafile(memoryStream, hdc);
                    graphics.ReleaseHdc(hdc);
                }

                using (graphics = Graphics.FromImage(metafileImage))
                {
                    // Drawing at the image's own pixel size sets the extent of what the metafile
                    // records.
                    graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                }

                // Use GDI+ Ex to convert an Enhanced metafile to a Windows metafile
                IntPtr henhmetafile = metafileImage.GetHenhmetafile();
                // Two-pass call: this one only sizes the buffer, and the next one fills it.
                uint bufferSize = GdipEmfToWmfBits(henhmetafile, 0, null, 8, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
                byte[] buffer = new byte[bufferSize];
                GdipEmfToWmfBits(henhmetafile, bufferSize, buffer, 8, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
                // After GetHenhmetafile the Metafile object no longer owns the handle, so the
                // handle is freed here explicitly.
                DeleteEnhMetaFile(henhmetafile);
                for (int i = 0; i < buffer.Length; i++)
                {
                    // Each byte becomes two uppercase hex digits, so byte 10 is written as "0A"
                    // and the text is twice as long as the buffer.
                    hexBuffer.Append(string.Format("{0:X2}", buffer[i]));
                }

                StringBuilder sbRtf = new StringBuilder();

                // Append the necessary RTF header and the WMF data
                string rtfHeader = @"{\rtf1\ansi\ansicpg1252\deff0\deflang1033";
                // The picture's goal width and height in RTF are the pixel size times 15; a 200 by
                // 100 image gives \picwgoal3000\pichgoal1500.
                string rtfShapeProperties =
                    @"{\pict\wmetafile8\picwgoal" +
                    (image.Width * 15) + @"\pichgoal" +
                    (image.Height * 15) + " ";
                string rtfEnd = "}";

                sbRtf.Append(rtfHeader);
                sbRtf.Append(rtfShapeProperties);
                sbRtf.Append(hexBuffer.ToString());
                sbRtf.Append(rtfEnd);

                return sbRtf.ToString();
            }
            finally
            {
                if (graphics != null)
                    graphics.Dispose();

                if (metafileImage != null)
                    metafileImage.Dispose();

                if (memoryStream != null)
                    memoryStream.Close();

                // The image was created by this method, so it is released here even when
                // conversion throws.
                image.Dispose();
            }
        }
        /// <summary>
        /// Same conversion as ImageToRichTextBox, but from an Image the caller supplies; that image
        /// is not disposed here, so it stays owned by the caller.
        /// </summary>
        public string ImageToRichTextBox2(System.Drawing.Image _image)
        {
            StringBuilder hexBuffer = new StringBuilder();
            MemoryStream memoryStream = null;
            Graphics graphics = null;
            Metafile metafileImage = null;

            try
            {
                memoryStream = new MemoryStream();

                using (RichTextBox box = new RichTextBox())
                using (graphics = box.CreateGraphics())
                {
                    IntPtr hdc = graphics.GetHdc();
                    metafileImage = new Metafile(memoryStream, hdc);
                    graphics.ReleaseHdc(hdc);
                }

                using (graphics = Graphics.FromImage(metafileImage))
                {
                    // The caller's image is drawn at its own pixel size, which sets the metafile's
                    // extent and the goal size below.
                    graphics.DrawImage(_image, new Rectangle(0, 0, _image.Width, _image.Height));
                }

                // Use GDI+ Ex to convert an Enhanced metafile to a Windows metafile
                IntPtr henhmetafile = metafileImage.GetHenhmetafile();
                uint bufferSize = GdipEmfToWmfBits(henhmetafile, 0, null, 8, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
                byte[] buffer = new byte[bufferSize];
                GdipEmfToWmfBits(henhmetafile, bufferSize, buffer, 8, EmfToWmfBitsFlags.EmfToWmfBitsFlagsDefault);
                // Once GetHenhmetafile has been called, the handle belongs to this code and must
                // be freed.
                DeleteEnhMetaFile(henhmetafile);

                for (int i = 0; i < buffer.Length; i++)
                {
                    hexBuffer.Append(string.Format("{0:X2}", buffer[i]));
                }

                StringBuilder sbRtf = new StringBuilder();

                // Append the necessary RTF header and the WMF data
                string rtfHeader = @"{\rtf1\ansi\ansicpg1252\deff0\deflang1033";
                string rtfShapeProperties =
                    @"{\pict\wmetafile8\picwgoal" +
                    (_image.Width * 15) + @"\pichgoal" +
                    (_image.Height * 15) + " ";
                // The RTF text is made from the header, then the picture control words, then the
                // hex data, then this closing brace, in that order.
                string rtfEnd = "}";

                sbRtf.Append(rtfHeader);
                sbRtf.Append(rtfShapeProperties);
                sbRtf.Append(hexBuffer.ToString());
                sbRtf.Append(rtfEnd);

                return sbRtf.ToString();
            }
            finally
            {
                if (graphics != null)
                    graphics.Dispose();

                if (metafileImage != null)
                    metafileImage.Dispose();

                if (memoryStream != null)
                    memoryStream.Close();
            }
        }
    }
}
