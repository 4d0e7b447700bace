using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanriZo.ControlRegion
{
    /// <summary>
    /// 无格式设定
    /// </summary>
    public class CysabexControlRegion
    {
        public static void SetControlRegion(Control control,Bitmap bitmap)
        {
            if (control == null || bitmap == null) { return; }
            GraphicsPath path = GetBitmapGraphicsPath(bitmap);
            control.Region = new Region(path);
            path.Dispose();
        }

        /// <summary>
        /// 制造一个区域
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static GraphicsPath GetBitmapGraphicsPath(Bitmap bitmap)
        {
            GraphicsPath path = new GraphicsPath();
            
            Color TransparentColor = bitmap.GetPixel(0, 0);

            int first_color = 0;

            //从第0行开始扫描
            for (int i = 0; i < bitmap.Height; i++)
            {
                first_color = 0;
                for (int j = 0; j < bitmap.Width; j++)
                {
                    //假如不等于透明色
                    if (bitmap.GetPixel(j, i) != TransparentColor)
                    {
                        first_color = j;
                        #region 得到下一个颜色值相同位置
                        int index = j;
                        for (index = first_color; index < bitmap.Width; index++)
                        {
                            if (bitmap.GetPixel(index, i) == TransparentColor)
                            {
                                break;
                            }
                        }
                        #endregion
                        path.AddRectangle(new Rectangle(first_color, i, index - first_color, 1));
                        j = index;

                    }
                }
            }
            return path;
        }
    }
}
