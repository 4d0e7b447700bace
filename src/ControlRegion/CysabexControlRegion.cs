/*
 * Sets a control's region to the shape drawn in a bitmap, treating the bitmap's top-left pixel
 * color as background. GetBitmapGraphicsPath scans each row and adds a one-pixel-high rectangle
 * for each run of non-background pixels. SetControlRegion turns that path into the control's
 * Region.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanriZo.ControlRegion
{
    public class CysabexControlRegion
    {
        /// <summary>
        /// 按底图形状给窗体设置区域
        /// </summary>
        /// <param name="control">窗体</param>
        /// <param name="bitmap">窗体底图</param>
        public static void SetControlRegion(Control control, Bitmap bitmap)
        {
            if (control == null || bitmap == null) { return; }
            GraphicsPath gp = GetBitmapGraphicsPath(bitmap);
            control.Region = new Region(gp);
            gp.Dispose();
        }
        /// <summary>
        /// 获得Bitmap图形的Graphics Path(慢)
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static GraphicsPath GetBitmapGraphicsPath(Bitmap bitmap)
        {
            GraphicsPath gp = new GraphicsPath();
            // Every pixel exactly equal to this color is left out of the path, so the corner pixel
            // must show the background.
            Color bg = bitmap.GetPixel(0, 0);
            int x0 = 0;

            for (int y = 0; y < bitmap.Height; y++)
            {
                x0 = 0;
                for (int x = 0; x < bitmap.Width; x++)
                {
                    if (bitmap.GetPixel(x, y) != bg)
                    {
                        x0 = x;
                        int x1 = x0;//初始区域
                        for (; x1 < bitmap.Width; x1++)
                        {
                            if (bitmap.GetPixel(x1, y) == bg)
                            {
                                break;
                            }
                        }
                        gp.AddRectangle(new Rectangle(x0, y, x1-x0, 1));
                        // Resuming at x1 skips the run just added, and the loop's x++ also skips
                        // the background pixel at x1. Example: with background at 0–2 and 6 and
                        // other colors at 3–5, the run gives x0=3, x1=6 and a rectangle of width
                        // 3, and scanning goes on at 7. If a run reaches the right edge, x1 equals
                        // Width and the row ends.
                        x = x1;

                    }
                }
            }
            return gp;
        }
    }
}
