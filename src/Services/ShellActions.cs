using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.FileIO;

using DesktopGroups.Interop;

using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace DesktopGroups.Services
{
    /// <summary>
    /// Operations on the items themselves, independent of whatever the UI has loaded.
    ///
    /// <see cref="Open"/> hands off to the shell, and <see cref="ShowProperties"/> runs the real dialog
    /// reached through the "properties" verb.
    /// </summary>
    public static class ShellActions
    {
        /// <summary>
        /// Opens the item the way Explorer would.
        ///
        /// Shell objects that aren't plain files go through ShellNamespace; everything else is started
        /// through ShellExecute.
        /// </summary>
        public static void Open(string path)
        {
            // Shell objects are not started as processes and never reach the warning below.
            if (ShellNamespace.IsShellObject(path))
            {
                ShellNamespace.Open(path);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Warn(L.T("error.open", Path.GetFileName(path), ex.Message));
            }
        }

        /// <summary>Opens Explorer with the item selected, for when the item should be found rather than opened.</summary>
        public static void RevealInExplorer(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // A folder is opened itself; "/select," would open its parent with the folder
                    // highlighted.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
                }
                else
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
            }
        }

        public static void ShowProperties(string path)
        {
            // The "properties" verb only works through ShellExecuteEx with the invoke-ID-list mask
            // set.
            var info = new Native.SHELLEXECUTEINFO
            {
                lpVerb = "properties",
                lpFile = path,
                nShow = Native.SW_SHOWNORMAL,
                fMask = 0x0000000Cu // SEE_MASK_INVOKEIDLIST
            };
            // cbSize must hold the struct's marshalled size or the call fails.
            info.cbSize = Marshal.SizeOf(info);
            if (!Native.ShellExecuteEx(ref info))
            {
                Warn(L.T("error.properties"));
            }
        }

        /// <summary>
        /// Sends the item to the Recycle Bin through Visual Basic's file system helpers, which can ask for
        /// confirmation and show progress.
        /// </summary>
        public static bool Delete(string path, bool confirm = true)
        {
            // Without confirmation, dialogs still appear for errors.
            UIOption options = confirm ? UIOption.AllDialogs : UIOption.OnlyErrorDialogs;
            try
            {
                if (Directory.Exists(path))
                {
                    FileSystem.DeleteDirectory(path, options, RecycleOption.SendToRecycleBin);
                }
                else
                {
                    FileSystem.DeleteFile(path, options, RecycleOption.SendToRecycleBin);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // A user cancelling the dialog throws here and is treated as "not deleted" with no
                // warning.
                return false;
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
                return false;
            }
        }

        /// <returns>The item's new path, or null when the rename didn't take.</returns>
        public static string? Rename(string path, string newName)
        {
            // Trimmed first, so a name of only spaces counts as empty and is dropped silently.
            newName = newName.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                return null;
            }
            if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Warn(L.T("error.badName"));
                return null;
            }

            bool isFolder = Directory.Exists(path);
            // A name that already has some extension keeps it, so the user can change a file's
            // type.
            if (!isFolder && !Path.HasExtension(newName))
            {
                // A file name given without an extension keeps the old one.
                newName += Path.GetExtension(path);
            }

            string dir = Path.GetDirectoryName(path)!;
            string target = Path.Combine(dir, newName);
            // Only the very same path makes no move; a change of letter case alone is still moved.
            if (string.Equals(target, path, StringComparison.Ordinal))
            {
                return path;
            }

            try
            {
                if (isFolder)
                {
                    Directory.Move(path, target);
                }
                else
                {
                    File.Move(path, target);
                }
                // Only the old path's icons are dropped; the new path gets its own on first
                // request.
                IconService.Invalidate(path);
                return target;
            }
            catch (Exception ex)
            {
                Warn(L.T("error.rename", ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Moves an item into <paramref name="targetFolder"/>.
        /// </summary>
        /// <returns>Where the item ended up, or null when the move didn't happen.</returns>
        public static string? MoveInto(string sourcePath, string targetFolder)
        {
            try
            {
                string name = Path.GetFileName(sourcePath);
                string destination = Path.Combine(targetFolder, name);
                if (string.Equals(sourcePath, destination, StringComparison.OrdinalIgnoreCase))
                {
                    return sourcePath;
                }

                // A folder can't be moved into itself or into one of its own subfolders.
                if (Directory.Exists(sourcePath))
                {
                    // A trailing separator is added to both paths so that "C:\a" doesn't count as
                    // containing "C:\ab".
                    string source = Path.GetFullPath(sourcePath).TrimEnd('\\') + '\\';
                    if ((Path.GetFullPath(targetFolder).TrimEnd('\\') + '\\').StartsWith(source, StringComparison.OrdinalIgnoreCase))
                    {
                        // Moving into itself returns null without a warning, the same as a
                        // cancelled move.
                        return null;
                    }
                    FileSystem.MoveDirectory(sourcePath, destination, UIOption.AllDialogs);
                }
                else
                {
                    FileSystem.MoveFile(sourcePath, destination, UIOption.AllDialogs);
                }
                // The item's old cache entries are dropped once the move has gone through.
                IconService.Invalidate(sourcePath);
                return destination;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Warn(L.T("error.move", Path.GetFileName(sourcePath), ex.Message));
                return null;
            }
        }

        /// <summary>Makes a folder under <paramref name="parent"/> with a name nothing already has.</summary>
        public static string CreateUniqueFolder(string parent, string baseName)
        {
            string safeName = SanitizeName(baseName);
            string candidate = Path.Combine(parent, safeName);
            // The first clash tries "name 2", then "name 3", and so on. A file with the name also
            // counts as taken.
            for (int n = 2; Directory.Exists(candidate) || File.Exists(candidate); n++)
            {
                candidate = Path.Combine(parent, $"{safeName} {n}");
            }
            // A folder created in between by another process is not detected here.
            Directory.CreateDirectory(candidate);
            return candidate;
        }

        private static string SanitizeName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, ' ');
            }
            name = name.Trim();
            // A name that is empty after cleaning falls back to the localized "New group".
            return string.IsNullOrEmpty(name) ? L.T("group.newName") : name;
        }

        private static void Warn(string message) =>
            WpfMessageBox.Show(message, L.T("app.name"), WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
    }
}
