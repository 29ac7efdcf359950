using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

using DesktopGroups.Interop;

using WpfBitmapSource = System.Windows.Media.Imaging.BitmapSource;
using WpfFormat = System.Windows.Media.PixelFormats;
using WpfInt32Rect = System.Windows.Int32Rect;
using WpfSizeOptions = System.Windows.Media.Imaging.BitmapSizeOptions;

namespace DesktopGroups.Services
{
    /// <summary>
    /// Loads and caches item icons and thumbnails through the shell.
    /// </summary>
    public static class IconService
    {
        /// <summary>
        /// Cache keys hold size, thumbnail choice and path, so the same file at two sizes is cached
        /// twice. Paths compare without regard to case, as Windows file names do.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WpfBitmapSource> Cache = new(System.StringComparer.OrdinalIgnoreCase);

        // Caps how many icons are loaded from the shell at the same time.
        private static readonly SemaphoreSlim Gate = new(IconParallelism);

        // How many files' icons may be worked on at the same time.
        private const int IconParallelism = 4;

        // Extensions whose files are worth a thumbnail rather than a plain icon.
        private static readonly HashSet<string> ThumbnailTypes = new(System.StringComparer.OrdinalIgnoreCase)
        {
            // images
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".heic", ".avif", ".ico",
            // video
            ".mp4", ".mkv", ".avi", ".mov", ".webm", ".wmv",
            // documents
            ".pdf", ".psd", ".ai", ".svg", ".docx", ".xlsx", ".pptx",
        };

        /// <param name="size">
        /// Requested size in pixels.
        /// </param>
        /// <param name="thumbnails">
        /// When false, only the shell's icon is asked for, never a thumbnail.
        /// </param>
        public static async Task<WpfBitmapSource?> GetAsync(string path, int size = 128, bool thumbnails = true)
        {
            string key = $"{size}|{thumbnails}|{path}";
            if (Cache.TryGetValue(key, out WpfBitmapSource? cached))
            {
                return cached;
            }

            // Waits outside the try, so Release in the finally only runs once a slot was actually
            // taken.
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The shell work runs on a pool thread, so the caller's thread isn't blocked while
                // a thumbnail is rendered.
                WpfBitmapSource? img = await Task.Run(() => Load(path, size, thumbnails)).ConfigureAwait(false);
                // A null result is not cached, so a failed load is tried again on the next call.
                if (img != null)
                {
                    Cache[key] = img;
                }
                return img;
            }
            catch
            {
                // Any failure becomes null, and the caller shows no image rather than an error.
                return null;
            }
            finally
            {
                Gate.Release();
            }
        }

        /// <summary>
        /// Only the extension decides; the file's contents are never looked at.
        /// </summary>
        public static bool WantsThumbnail(string path)
        {
            // A path that GetExtension rejects counts as not wanting a thumbnail.
            try { return ThumbnailTypes.Contains(Path.GetExtension(path)); }
            catch { return false; }
        }

        public static void Invalidate(string path)
        {
            // Every cached size and thumbnail variant of the path is dropped, not just one.
            foreach (string key in Cache.Keys)
            {
                // Keys are stored as "size|thumbnails|path".
                int first = key.IndexOf('|');
                // Splitting at the second bar means a path that itself contains '|' still matches
                // as a whole.
                int idx = key.IndexOf('|', first + 1);
                if (idx >= 0 && string.Equals(key[(idx + 1)..], path, System.StringComparison.OrdinalIgnoreCase))
                {
                    Cache.TryRemove(key, out _);
                }
            }
        }

        public static void InvalidateAll() => Cache.Clear();

        private static WpfBitmapSource? Load(string path, int size, bool thumbnails)
        {
            nint hbmp = nint.Zero;
            try
            {
                Guid iid = Native.IID_IShellItemImageFactory;
                // The failure code is not checked; a null or wrong item is caught by the type test
                // below.
                Native.SHCreateItemFromParsingName(path, nint.Zero, ref iid, out object? item);
                if (item is not Native.IShellItemImageFactory factory)
                {
                    return null;
                }

                // BiggerSizeOk lets the shell return a larger image than asked for, which saves it
                // from scaling down.
                Native.SIIGBF flags = Native.SIIGBF.BiggerSizeOk;
                if (!thumbnails)
                {
                    flags |= Native.SIIGBF.IconOnly;
                }

                try
                {
                    // A thumbnail can fail where a plain icon works, so fall back rather than giving nothing.
                    try
                    {
                        factory.GetImage(new Native.SIZE(size, size), flags, out hbmp);
                    }
                    catch
                    {
                        // The fallback asks only for the icon and drops BiggerSizeOk.
                        factory.GetImage(new Native.SIZE(size, size), Native.SIIGBF.IconOnly, out hbmp);
                    }
                }
                finally
                {
                    // Released in a finally, so the COM object is freed even when both GetImage
                    // calls throw.
                    Marshal.ReleaseComObject(factory);
                }

                // Convert copies the pixels out, so the handle can be deleted in the finally below
                // afterwards.
                return hbmp == nint.Zero ? null : Convert(hbmp);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (hbmp != nint.Zero)
                {
                    // GetImage hands over a GDI bitmap the caller owns; without this each load
                    // would leak one.
                    Native.DeleteObject(hbmp);
                }
            }
        }

        /// <summary>Builds a WPF image out of a bitmap handle GDI has already rendered.</summary>
        public static WpfBitmapSource? FromHBitmap(nint hbitmap) => Convert(hbitmap);

        /// <summary>
        /// Trims down to the part that actually has pixels in it.
        /// </summary>
        public static WpfBitmapSource Trim(WpfBitmapSource source)
        {
            // Only formats with four bytes per pixel and alpha in the fourth byte can be scanned
            // below.
            if (source.Format != WpfFormat.Pbgra32 && source.Format != WpfFormat.Bgra32)
            {
                return source;
            }

            int w = source.PixelWidth, h = source.PixelHeight;
            if (w == 0 || h == 0)
            {
                return source;
            }

            // Four bytes per pixel with no padding, e.g. a 128-wide image gives a stride of 512.
            int stride = w * 4;
            byte[] pixels = new byte[stride * h];
            source.CopyPixels(pixels, stride, 0);

            // Pixels with alpha of 8 or less count as empty, so faint shadow or noise doesn't
            // widen the box.
            const byte alphaCutoff = 8;
            // Starts inverted, so if no pixel is found, right stays below left and the check
            // further down sees it.
            int left = w, top = h, right = -1, bottom = -1;
            for (int y = 0; y < h; y++)
            {
                int rowStart = y * stride;
                for (int x = 0; x < w; x++)
                {
                    if (pixels[rowStart + x * 4 + 3] <= alphaCutoff)
                    {
                        continue;
                    }
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
            }

            // Nothing visible at all, or the picture already reaches every edge.
            if (right < left || bottom < top)
            {
                return source;
            }
            if (left == 0 && top == 0 && right == w - 1 && bottom == h - 1)
            {
                return source;
            }

            // The rectangle is inclusive, e.g. left 10 and right 117 give a width of 108.
            CroppedBitmap cropped = new(source, new WpfInt32Rect(left, top, right - left + 1, bottom - top + 1));
            cropped.Freeze();
            return cropped;
        }

        private static WpfBitmapSource Convert(nint hbitmap)
        {
            // CreateBitmapSourceFromHBitmap drops the alpha channel of an ARGB DIB.
            // A bitmap built straight from the bit buffer keeps its alpha.
            Native.BITMAP info = new();
            // The direct copy is only taken for 32-bit DIBs whose bits are reachable and that are
            // stored bottom-up, shown by a positive height.
            if (Native.GetObject(hbitmap, Marshal.SizeOf<Native.BITMAP>(), ref info) != 0 &&
                info.bmBitsPixel == 32 && info.bmBits != nint.Zero && info.bmHeight > 0)
            {
                int stride = info.bmWidthBytes;
                // Sized from bmWidthBytes, which already includes GDI's row padding.
                byte[] pixels = new byte[stride * info.bmHeight];
                // GDI DIBs run bottom-up, so walk the source rows in reverse.
                for (int row = 0; row < info.bmHeight; row++)
                {
                    // Output row 0 comes from the last source row, e.g. with height 128, row 0
                    // reads source row 127.
                    Marshal.Copy(nint.Add(info.bmBits, (info.bmHeight - 1 - row) * stride), pixels, row * stride, stride);
                }
                // Tagged as premultiplied BGRA, which matches how the shell image factory returns
                // alpha bitmaps.
                WpfBitmapSource made = WpfBitmapSource.Create(
                    info.bmWidth, info.bmHeight, 96, 96, WpfFormat.Pbgra32, null, pixels, stride);
                // Frozen so the image can be handed from the pool thread to the UI thread.
                made.Freeze();
                return Trim(made);
            }

            // Other formats go through the WPF interop conversion.
            WpfBitmapSource source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hbitmap, nint.Zero, WpfInt32Rect.Empty, WpfSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
    }
}
