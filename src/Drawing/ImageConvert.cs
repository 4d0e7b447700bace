/*
 * Static image helpers for resizing, serializing, compressing and decompressing. ReSetImageSize
 * and ReSetImageSizw stretch an image to an exact size, and ResetImage scales it while keeping the
 * aspect ratio. GetImageCompressByte encodes to JPEG at a given quality, and GetImageDeCompress
 * turns such bytes back into an Image. ByteToImage and ImageToByte pass the image to
 * ObjectConvert.
 */
using System;
using System.Text;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace LanriZo.Drawing
{
    public class ImageConvert
    {
        #region 重新设置图片大小，按X参数与Y参数设置
        public static Bitmap ReSetImageSizw(Image image, int w, int h)
        {
            Bitmap cc = new Bitmap(w, h);
            Graphics g = Graphics.FromImage(cc);
            g.DrawImage(image, 0, 0, w, h);
            g.Dispose();
            return cc;
        }
        /// <summary>
        /// Same stretch as ReSetImageSizw, but a null image returns null instead of failing in
        /// DrawImage.
        /// </summary>
        public static Image ReSetImageSize(Image image, int w, int h)
        {
            if (image == null) return null;
            Bitmap cc = new Bitmap(w, h);
            Graphics g = Graphics.FromImage(cc);
            g.DrawImage(image, 0, 0, w, h);
            g.Dispose();
            return cc;
        }
        #endregion

        #region 按长宽比例重新设置图片大小
        public static Image ResetImage(Image image, int width, int height)
        {
            try
            {
                // The larger of the two shrink ratios sets one factor for both sides, so the
                // result fits inside width × height. Example: 800×600 into 400×400 gives px=2 and
                // py=1.5, so px=2 and the result is 400×300. Any exception returns null.
                double px = (double)image.Width / width;
                double py = (double)image.Height / height;
                if (px < py) px = py;

                int aft_width = (int)(image.Width / px);
                int aft_height = (int)(image.Height / px);
                return image.GetThumbnailImage(aft_width, aft_height, null, IntPtr.Zero);
            }
            catch { }
            return null;
        }
        #endregion

        #region 图片与二进制转换(系列化图片,速度最快，但图片小性能有损失)
        public static Image ByteToImage(byte[] imatemp)
        {
            return (Image)ObjectConvert.BytesToObject(imatemp);
        }
        public static byte[] ImageToByte(Image images)
        {
            return ObjectConvert.ObjectToBytes(images);
        }
        #endregion

        #region 压缩图片(最好指定的尺寸小于原尺寸)，压缩成jpeg格式
        #region 获得ImageCodeInfo对象
        /// <summary>
        /// The encoder list is read once when the type is first used. The JPEG codec is then looked
        /// up lazily on the first compression and cached in jpegCodec.
        /// </summary>
        static ImageCodecInfo[] imageEncoders = ImageCodecInfo.GetImageEncoders();
        static ImageCodecInfo jpegCodec = null;
        #endregion
        /// <summary>
        /// 压缩图片
        /// </summary>
        /// <param name="img">图片</param>
        /// <param name="no">压缩级别</param>
        /// <returns></returns>
        public static byte[] GetImageCompressByte(Image img, int no)
        {
            try
            {
                if (jpegCodec == null)
                {
                    foreach (ImageCodecInfo codec in imageEncoders)
                    {
                        if (codec.MimeType == "image/jpeg")
                        {
                            jpegCodec = codec;
                            break;
                        }
                    }
                }
                EncoderParameters ep = new EncoderParameters(1);
                // The caller's level is passed unchanged as the JPEG Quality parameter.
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, no);
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                //保存图片
                img.Save(ms, jpegCodec, ep);



                byte[] temp = ms.ToArray();

                // The input image is disposed here, so callers must not use it after a successful
                // call.
                img.Dispose();


                ms.Dispose();
                return temp;
            }
            catch { }
            return null;
        }


        #region 图片与二进制转换(指定量压缩)
        /// <summary>
        /// 将字节数组转换为图片
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static Image GetImageDeCompress(byte[] bytes)
        {
            try
            {
                MemoryStream mStream = new MemoryStream(bytes);
                Image tempImg = Image.FromStream(mStream);
                // Copying into a new image at the same size lets the stream be disposed, since an
                // Image loaded with FromStream depends on its stream staying open. Any failure
                // returns null.
                Image rimg = tempImg.GetThumbnailImage(tempImg.Width, tempImg.Height, null, IntPtr.Zero);
                tempImg.Dispose();
                mStream.Dispose();
                return rimg;
            }
            catch { }
            return null;
        }
        #endregion

        #endregion

    }
}
