/*
 * Edits one category's name, tile image and MQTT host and port in a modal window, with OnLoaded
 * filling the fields and OnBrowse picking an image file. OnOk copies a chosen image into a
 * per-user images folder under a file name built from the category name, and deletes the previous
 * image if it lay in one of two per-user folders. It then sets Result and closes with DialogResult
 * true. If anything in that work fails, Result is built from the raw field text without copying
 * files.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WelbeTia.Models;

namespace WelbeTia.Views
{
    public partial class CategorySettingsDialog : Window
    {
        private readonly CategoryEntry _initial;

        public CategoryEntry? Result { get; private set; }

        public CategorySettingsDialog(CategoryEntry initial)
        {
            InitializeComponent();
            _initial = initial;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                NameBox.Text = _initial.Name;
                ImagePathBox.Text = _initial.ImagePath ?? string.Empty;
                // Category-level MQTT override
                CatMqttHostBox.Text = _initial.MqttHost ?? string.Empty;
                // A missing port is shown as 1883, the same value OnOk uses for an invalid port.
                CatMqttPortBox.Text = (_initial.MqttPort ?? 1883).ToString();
            }
            catch { }
        }

        private void OnBrowse(object? sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
                    CheckFileExists = true
                };
                if (dlg.ShowDialog(this) == true)
                {
                    ImagePathBox.Text = dlg.FileName;
                }
            }
            catch { }
        }

        private void OnOk(object? sender, RoutedEventArgs e)
        {
            try
            {
                // A blank name keeps the saved one. The name also becomes the base of the copied
                // image's file name.
                var name = string.IsNullOrWhiteSpace(NameBox.Text) ? _initial.Name : NameBox.Text!.Trim();
                var chosenPath = string.IsNullOrWhiteSpace(ImagePathBox.Text) ? null : ImagePathBox.Text!.Trim();
                // Copy the chosen image into the per-user image store and keep the stored path.
                string? savedPath = null;
                if (!string.IsNullOrWhiteSpace(chosenPath))
                {
                    try
                    {
                        // Copies go to %AppData%\CameraViewer\images, which is created if it is
                        // absent.
                        var imagesDir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CameraViewer"), "images");
                        Directory.CreateDirectory(imagesDir);
                        var ext = Path.GetExtension(chosenPath!);
                        if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
                        var baseName = path_safe(name);
                        var dst = Path.Combine(imagesDir, baseName + ext);
                        // Name collisions get a counter suffix: if Front_Door.png exists,
                        // Front_Door_1.png is tried, then Front_Door_2.png. The search stops after
                        // Front_Door_1000.png.
                        var counter = 1;
                        while (File.Exists(dst))
                        {
                            dst = Path.Combine(imagesDir, $"{baseName}_{counter}{ext}");
                            counter++;
                            if (counter > 1000) break;
                        }
                        try
                        {
                            // Only copy if the source isn't already the destination
                            if (!string.Equals(Path.GetFullPath(chosenPath!), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                            {
                                File.Copy(chosenPath!, dst, false);
                            }
                        }
                        catch
                        {
                            // If the plain copy fails, for example because the target still exists
                            // after the suffix search stopped, the copy is retried with overwrite.
                            File.Copy(chosenPath!, dst, true);
                        }
                        // On success the stored path is the copy. If anything in this block
                        // throws, the catch below keeps the chosen source path instead.
                        savedPath = dst;
                    }
                    catch { savedPath = chosenPath; }
                }

                // If we replaced the image, remove the old per-user file (when it exists
                // under one of the AppData images directories). Avoid deleting shared resources.
                try
                {
                    // The old file is deleted when the stored path changes, including when the
                    // image field is cleared and savedPath is null. Only files under
                    // %AppData%\CameraViewer\images or %AppData%\WelbeTia\images are removed.
                    if (!string.IsNullOrWhiteSpace(_initial.ImagePath) && !string.Equals(_initial.ImagePath, savedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        var currentPerUserOld = Path.Combine(appData, "CameraViewer", "images");
                        var currentPerUserOldBak = Path.Combine(appData, "WelbeTia", "images");
                        if (_initial.ImagePath!.StartsWith(currentPerUserOld, StringComparison.OrdinalIgnoreCase)
                            || _initial.ImagePath!.StartsWith(currentPerUserOldBak, StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(_initial.ImagePath!); } catch { }
                        }
                    }
                }
                catch { }

                // An empty host is stored as null. The port must parse as 1..65535, so "70000" or
                // "abc" gives 1883.
                Result = new CategoryEntry
                {
                    Name = name,
                    ImagePath = savedPath,
                    // Category-level MQTT: empty host is stored as null, invalid port falls back to 1883
                    MqttHost = string.IsNullOrWhiteSpace(CatMqttHostBox.Text) ? null : CatMqttHostBox.Text.Trim(),
                    MqttPort = int.TryParse(CatMqttPortBox.Text, out var catPort) && catPort > 0 && catPort <= 65535 ? catPort : 1883
                };
            }
            catch
            {
                // This fallback stores the raw image path without copying it and deletes nothing.
                Result = new CategoryEntry { Name = string.IsNullOrWhiteSpace(NameBox.Text) ? _initial.Name : NameBox.Text!.Trim(), ImagePath = string.IsNullOrWhiteSpace(ImagePathBox.Text) ? null : ImagePathBox.Text!.Trim(), MqttHost = string.IsNullOrWhiteSpace(CatMqttHostBox.Text) ? null : CatMqttHostBox.Text.Trim(), MqttPort = int.TryParse(CatMqttPortBox.Text, out var p2) && p2 > 0 && p2 <= 65535 ? p2 : 1883 };
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Replaces invalid file-name characters and spaces with '_', so "Front Door" becomes
        /// "Front_Door". An empty result becomes "image".
        /// </summary>
        internal static string path_safe(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var s = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
            s = s.Replace(' ', '_');
            if (string.IsNullOrWhiteSpace(s)) return "image";
            return s;
        }
    }
}
