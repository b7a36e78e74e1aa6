using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace MelvaTo;

/// <summary>
/// One app offered in the block list's picker.
/// </summary>
public sealed class RunningAppInfo(string processName, string displayName, ImageSource? icon, byte[]? iconPngBytes)
{
    /// <summary>The executable's name without ".exe", which is what the blocking service matches.</summary>
    public string ProcessName { get; } = processName;
    public string DisplayName { get; } = displayName;
    public ImageSource? Icon { get; } = icon;
    /// <summary>Kept beside the bitmap so ProcessIconCache can store the icon on disk.</summary>
    public byte[]? IconPngBytes { get; } = iconPngBytes;
    /// <summary>The picker's check box, bound two-way; read when the user confirms.</summary>
    public bool IsSelected { get; set; }
}

public static class RunningAppsProvider
{
    /// <summary>
    /// The shell's own small thumbnail of the file, which for an .exe is its icon, re-encoded as
    /// PNG so it can be stored and shown again after a restart. Both are null when the file can't
    /// be read or has no thumbnail. Call on the UI thread: the bitmap belongs to it.
    /// </summary>
    public static async Task<(ImageSource? Icon, byte[]? PngBytes)> TryExtractIconAsync(string exePath)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(exePath);
            using var thumbnail = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, 32);
            if (thumbnail is null || thumbnail.Size == 0) return (null, null);

            var decoder = await BitmapDecoder.CreateAsync(thumbnail);
            using var pixels = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            using var png = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png);
            encoder.SetSoftwareBitmap(pixels);
            await encoder.FlushAsync();

            var bytes = new byte[png.Size];
            using (var reader = new DataReader(png.GetInputStreamAt(0)))
            {
                await reader.LoadAsync((uint)png.Size);
                reader.ReadBytes(bytes);
            }
            return (await PngToImageAsync(bytes), bytes);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    internal static async Task<BitmapImage> PngToImageAsync(byte[] pngBytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(pngBytes);
        await image.SetSourceAsync(stream.AsRandomAccessStream());
        return image;
    }
}
