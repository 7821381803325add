/*
 * Stand-in for the ScottPlot.WPF control, which is not served here (ScottPlot itself is). WpfPlot
 * holds a Plot and shows it as a bitmap of the control's size, drawn again on Refresh and
 * whenever the control is resized. It offers no mouse panning or zooming.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF
{
    /// <summary>
    /// 显示ScottPlot图表的WPF控件
    /// </summary>
    public class WpfPlot : Border
    {
        private readonly System.Windows.Controls.Image _image = new();

        public WpfPlot()
        {
            Child = _image;
            SizeChanged += (_, _) => Refresh();
        }

        /// <summary>
        /// 图表
        /// </summary>
        public Plot Plot { get; } = new();

        /// <summary>
        /// 按控件当前大小重新绘制图表
        /// </summary>
        public void Refresh()
        {
            var (width, height) = ((int)ActualWidth, (int)ActualHeight);
            if (width < 1 || height < 1)
            {
                return;
            }
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(Plot.GetImageBytes(width, height, ImageFormat.Png));
            bitmap.EndInit();
            _image.Source = bitmap;
        }
    }
}
