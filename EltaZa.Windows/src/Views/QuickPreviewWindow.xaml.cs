/*
 * Opens a read-only preview of one file, chosen by its extension. Images go to ImageView and text
 * files go to a scroll view, cut at 60,000 characters. Anything else, and any image or text load
 * that throws, falls through to an info panel showing the size and modified time, or a note that
 * the file is gone. Escape or Space closes the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EltaZa.Windows.Services;

namespace EltaZa.Windows.Views;

public partial class QuickPreviewWindow : Window
{
    public QuickPreviewWindow(string filePath)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Win32Interop.ApplyWindows11Backdrop(this, false);
        LoadFile(filePath);
    }

    private void LoadFile(string filePath)
    {
        FileTitle.Text = Path.GetFileName(filePath);
        // Lowercasing makes the match case-insensitive; a file without an extension matches
        // neither list and goes to the info panel.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        var isImage = ext switch
        {
            ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".webp" or ".tiff" => true,
            _ => false
        };

        if (isImage)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole image during EndInit, so decoding errors are raised
                // inside this try and the file is not kept open.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // A relative path makes this Uri constructor throw, so such images end up in the
                // info panel.
                bitmap.UriSource = new Uri(filePath);
                bitmap.EndInit();
                ImageView.Source = bitmap;
                ImageView.Visibility = Visibility.Visible;
                return;
            }
            catch
            {
                // Image loading failed, try fallback or text
            }
        }

        // The image and text lists share no extension, so an image that fails to load never
        // reaches the text branch.
        var isText = ext switch
        {
            ".txt" or ".csv" or ".xml" or ".log" or ".ps1" or ".json" or ".md" or ".cs" or ".swift" => true,
            _ => false
        };

        if (isText)
        {
            try
            {
                var text = File.ReadAllText(filePath);
                // Longer text keeps its first 60,000 characters and gains a truncation marker
                // line.
                if (text.Length > 60000)
                {
                    text = text.Substring(0, 60000) + "\n... (truncated)";
                }
                TextContent.Text = text;
                TextScroll.Visibility = Visibility.Visible;
                return;
            }
            catch
            {
                // Text loading failed, fallback to info panel
            }
        }

        // Reached for other extensions and after load failures, including a file that no longer
        // exists, whose size cannot be read.
        var fileInfo = new FileInfo(filePath);
        // The modified time is local, in 24-hour year-month-day form.
        FallbackInfo.Text = fileInfo.Exists
            ? $"{Path.GetFileName(filePath)}\nSize: {fileInfo.Length:N0} bytes\nModified: {fileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}"
            : $"{Path.GetFileName(filePath)}\nThe file no longer exists.";
        FallbackInfo.Visibility = Visibility.Visible;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape or Key.Space)
        {
            Close();
        }
    }
}
