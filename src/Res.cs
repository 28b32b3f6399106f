/*
 * Loads a PNG embedded in the assembly under the "XmlAgrZones." prefix into a frozen bitmap,
 * decoded at the given width when size is positive.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace XmlAgrZones;

/// <summary>Изображение PNG из встроенных ресурсов сборки.</summary>
public static class Res
{
    public static BitmapSource Png(string name, int size = 0)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("XmlAgrZones." + name);
        // Copied into memory so the bitmap no longer depends on the resource stream, which is
        // disposed on return.
        var ms = new MemoryStream(); s.CopyTo(ms); ms.Position = 0;
        var bi = new BitmapImage();
        bi.BeginInit();
        // OnLoad decodes the image during EndInit, so the stream is no longer needed afterwards;
        // Freeze then makes the image usable from other threads.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        if (size > 0) bi.DecodePixelWidth = size;
        bi.StreamSource = ms;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }
}
