/*
 * Converts shell icons into frozen WPF image sources through shell32 and user32 calls, and sends
 * the shell a change notification. GetShellIcon asks the shell for a path's own icon.
 * GetIconFromLocation parses a "path,index" location: it loads .ico files at index 0 directly
 * through WPF and sends everything else through ExtractIconEx. Both pass native handles to
 * FromHandle, which builds the bitmap and then destroys the handle.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaColor = System.Windows.Media.Color;

namespace IconChanger2026;

internal static class ShellService
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, out SHFILEINFO info, uint size, uint flags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, nint[]? large, nint[]? small, uint count);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    /// <summary>
    /// Sequential Unicode layout with fixed 260- and 80-character buffers, matching the native
    /// structure that SHGetFileInfo fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    private const uint Icon = 0x100;
    private const uint Large = 0x00000000;
    private const uint UseFileAttributes = 0x00000010;
    private const uint NormalFile = 0x00000080;

    public static ImageSource? GetShellIcon(string path, bool useFileAttributes = false)
    {
        var flags = Icon | (useFileAttributes ? UseFileAttributes : 0);
        // With useFileAttributes set, the path need not exist; the shell chooses the icon from the
        // name as if it were a normal file.
        var result = SHGetFileInfo(path, useFileAttributes ? NormalFile : 0, out var info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags);
        return result == IntPtr.Zero ? null : FromHandle(info.hIcon);
    }

    public static ImageSource? GetIconFromLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location)) return null;
        location = Environment.ExpandEnvironmentVariables(location.Trim());
        var index = 0;
        var marker = location.LastIndexOf(',');
        // Only a numeric suffix is split off, so a comma inside a path with no index stays in the
        // path. For example, x.dll,-3 gives path x.dll and index -3.
        if (marker > 0 && int.TryParse(location[(marker + 1)..].Trim(), out var parsedIndex))
        {
            index = parsedIndex;
            location = location[..marker];
        }
        location = location.Trim().Trim('"');
        if (index == 0 && System.IO.File.Exists(location) && System.IO.Path.GetExtension(location).Equals(".ico", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var decoder = BitmapDecoder.Create(new Uri(location), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Picks the smallest frame at least 64 pixels wide, otherwise the widest frame.
                // Frames of 16, 32, 128 and 256 give 128, while 16, 32 and 48 give 48.
                var best = decoder.Frames.Where(x => x.PixelWidth >= 64).OrderBy(x => x.PixelWidth).FirstOrDefault()
                    ?? decoder.Frames.OrderByDescending(x => x.PixelWidth).FirstOrDefault();
                best?.Freeze();
                return best;
            }
            catch { }
        }
        // Reached for non-zero indexes, for other file types and for .ico files that failed to
        // decode. Only the large icon is requested.
        var handles = new nint[1];
        var count = ExtractIconEx(location, index, handles, null, 1u);
        return count > 0 ? FromHandle(handles[0]) : null;
    }

    private static ImageSource? FromHandle(nint handle)
    {
        if (handle == IntPtr.Zero) return null;
        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image usable from threads other than the one that created it.
            source.Freeze();
            return source;
        }
        finally
        {
            // Runs whether conversion succeeds or throws, so the handle must not be used after
            // this method.
            DestroyIcon(handle);
        }
    }

    /// <summary>
    /// Broadcasts a shell change notification with no item arguments.
    /// </summary>
    public static void RefreshIcons() => SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
}
