/*
 * Loads the app icon from an embedded pack resource in two forms: a frozen WPF image for windows
 * and a System.Drawing icon for the tray. Both loaders swallow any exception; the window loader
 * then returns null, while the tray loader falls back to a clone of the stock application icon.
 */
using System.IO;

namespace ClipboardFocus;

internal static class AppIcons
{
    private const string PackIconUri = "pack://application:,,,/Assets/callebex.ico";

    public static ImageSource? LoadWindowImage()
    {
        try
        {
            var resource = Application.GetResourceStream(new Uri(PackIconUri, UriKind.Absolute));
            if (resource?.Stream is null)
            {
                return null;
            }

            using (resource.Stream)
            {
                // OnLoad caching decodes the whole image now, so the frame stays valid after the
                // using block disposes the stream.
                var frame = BitmapFrame.Create(
                    resource.Stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                // A frozen frame is read-only and can be shared across threads.
                frame.Freeze();
                return frame;
            }
        }
        catch
        {
            return null;
        }
    }

    public static Icon LoadTrayIcon()
    {
        try
        {
            using var stream = Application.GetResourceStream(new Uri(PackIconUri, UriKind.Absolute))?.Stream;
            if (stream is not null)
            {
                using var icon = new Icon(stream, SystemInformation.SmallIconSize);
                // The clone outlives the icon that the using declaration disposes on return.
                return (Icon)icon.Clone();
            }
        }
        catch (Exception)
        {
        }

        return (Icon)SystemIcons.Application.Clone();
    }
}
