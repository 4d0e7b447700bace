using System;
using System.Text;
using System.Drawing;
using System.IO;

namespace LanriZo.Drawing
{
    /// <summary>
    /// 图片转换工具
    /// </summary>
    public class ImageConvert
    {
        /// <summary>
        /// 重设图片的大小
        /// </summary>
        /// <param name="image"></param>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <returns></returns>
        public static Bitmap ReSetImageSizw(Image image, int w, int h)
        {
            Bitmap b = new Bitmap(w, h);
            Graphics g = Graphics.FromImage(b);
            g.DrawImage(image, 0, 0, w, h);
            g.Dispose();
            return b;
        }

        /// <summary>
        /// 重设图片的大小
        /// </summary>
        /// <param name="image"></param>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <returns></returns>
        public static Image ReSetImageSize(Image image, int w, int h)
        {
            if (image == null) { return null; }
            Bitmap b = new Bitmap(w, h);
            Graphics g = Graphics.FromImage(b);
            g.DrawImage(image, 0, 0, w, h);
            g.Dispose();
            return b;
        }

        /// <summary>
        /// 将图片设置成指定大小
        /// </summary>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Image ResetImage(Image image, int width, int height)
        {
            try
            {
                double jiBeiX = (double)image.Width / width;
                double jiBeiY = (double)image.Height / height;

                if (jiBeiX < jiBeiY)
                {
                    jiBeiX = jiBeiY;
                }

                int NewWidth = (int)(image.Width / jiBeiX);
                int NewHefght = (int)(image.Height / jiBeiX);


                return image.GetThumbnailImage(NewWidth, NewHefght, null, IntPtr.Zero);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// 将字节转换成图片
        /// </summary>
        /// <param name="imatemp"></param>
        /// <returns></returns>
        public static Image ByteToImage(byte[] imatemp)
        {
            return (Image)ObjectConvert.BytesToObject(imatemp);
        }

        /// <summary>
        /// 将图片转换成字节
        /// </summary>
        /// <param name="images"></param>
        /// <returns></returns>
        public static byte[] ImageToByte(Image images)
        {
            return ObjectConvert.ObjectToBytes(images);
        }
        private static System.Drawing.Imaging.ImageCodecInfo[] imageEncoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
        private static System.Drawing.Imaging.ImageCodecInfo jpegCodec = null;

        /// <summary>
        /// 得到压缩图片
        /// </summary>
        /// <param name="img"></param>
        /// <param name="no"></param>
        /// <returns></returns>
        public static byte[] GetImageCompressByte(Image img, int no)
        {

            try
            {
                #region 取得能编码的ImageCodecInfo


                if (jpegCodec == null)
                {
                    foreach (System.Drawing.Imaging.ImageCodecInfo image in imageEncoders)
                    {
                        if (image.MimeType == "image/jpeg")
                        {
                            jpegCodec = image;
                            break;
                        }
                    }
                }
                #endregion
                #region  EncoderParameters采用Encoder.Quality

                System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters(1);

                ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, ((long)no));

                #endregion

                MemoryStream ms = new MemoryStream();

                img.Save(ms, jpegCodec, ep);

                byte[] result = ms.ToArray();

                img.Dispose();

                ms.Dispose();

                return result;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// 字节转换成图片
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static Image GetImageDeCompress(byte[] bytes)
        {
            try
            {
                MemoryStream ms = new MemoryStream(bytes);

                Image image = Image.FromStream(ms);

                Image image2 = image.GetThumbnailImage(image.Width, image.Height, null, IntPtr.Zero);
                image.Dispose();
                ms.Dispose();
                return image2;
            }
            catch
            {
            }
            return null;
        }
    }
}
