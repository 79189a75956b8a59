/*
 * Shows one image file in its own window, sized from the bitmap, and owns the bitmap until the
 * window closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace VelbeTor.Desktop.Views;

/// <summary>
/// 应用内看图：图片在构造时读入（坏文件在这里就抛出，由调用方处理），按窗口大小等比显示，
/// 关闭时释放位图。Esc 关闭。
/// </summary>
internal sealed class ImageViewerWindow : Window
{
    public ImageViewerWindow(string filePath, string title)
    {
        var bitmap = new Bitmap(filePath);
        Title = title;
        // Adds 40 and then clamps: a 100×80 image opens at 360×280, and a 3000×2000 image opens at
        // 1200×860.
        Width = Math.Clamp(bitmap.Size.Width + 40, 360, 1200);
        Height = Math.Clamp(bitmap.Size.Height + 40, 280, 860);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.Black;
        Content = new Image { Source = bitmap, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Margin = new Avalonia.Thickness(8) };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
        Closed += (_, _) =>
        {
            // Content is cleared first so the Image no longer points at the bitmap when it is
            // disposed.
            Content = null;
            bitmap.Dispose();
        };
    }
}
