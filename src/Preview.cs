/*
 * Renders the main window, in preview mode, through a fixed sequence of states and saves each as a
 * PNG in the given directory. Render drives the window, and Save runs right after each state
 * change, so every image shows the state set just before it. License info set by ApplyInfo
 * persists into later steps.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WindowsKeyInstall;

/// Renders every UI state to PNG without needing a screenshot tool.
internal static class Preview
{
    private const string SampleKey = "VK7JG-NPHTM-C97JM-9MPGT-3V66T";

    public static void Render(string dir)
    {
        Directory.CreateDirectory(dir);
        // Show is required to build the visual tree, so the window is placed far off-screen and
        // never activated.
        var w = new MainWindow(null, preview: true)
        {
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -32000, Top = -32000, ShowActivated = false, ShowInTaskbar = false,
        };
        w.Show();
        var info = new LicenseInfo { Caption = "Microsoft Windows 11 專業版", Version = "10.0.26300", PartialKey = "3V66T", Status = 5 };
        w.ApplyInfo(info);
        Save(w, dir, "1-empty");

        // Lowercase letters, spaces and wrong characters produce the typo state.
        w.PreviewKey("vk7jg npHTM c97jm 9mp0t 3v66o");
        Save(w, dir, "2-typo");

        w.PreviewKey(SampleKey); Save(w, dir, "3-ready");
        w.PreviewProgress(SampleKey); Save(w, dir, "4-working");
        w.ApplyInfo(new LicenseInfo { Caption = info.Caption, Version = info.Version, PartialKey = "3V66T", Status = 1 });
        w.PreviewSuccess(SampleKey); Save(w, dir, "5-success");

        w.ApplyInfo(info);
        w.PreviewError(SampleKey, unchecked((int)0xC004F050), false, false); Save(w, dir, "6-invalid");
        w.PreviewError(SampleKey, unchecked((int)0xC004F069), false, false); Save(w, dir, "7-edition");
        w.PreviewError(SampleKey, unchecked((int)0x80072EE7), true, false);  Save(w, dir, "8-network");
        w.PreviewError(SampleKey, unchecked((int)0xC004C008), true, false);  Save(w, dir, "9-blocked");
        w.Close();
    }

    private static void Save(Window w, string dir, string name)
    {
        // Waiting on an empty action at idle priority lets pending layout and rendering finish
        // first.
        w.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
        var root = (FrameworkElement)VisualTreeHelper.GetChild(w, 0);
        root.UpdateLayout();
        var rect = new Rect(0, 0, root.ActualWidth, root.ActualHeight);
        // Scales the output, so a 400×300 root becomes a 600×450 bitmap.
        const double k = 1.5;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(k, k));
            // Dark fill keeps transparent regions opaque in the PNG.
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(12, 12, 14)), null, rect);
            dc.DrawRectangle(new VisualBrush(root) { Viewbox = rect, ViewboxUnits = BrushMappingMode.Absolute }, null, rect);
        }
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(rect.Width * k), (int)Math.Ceiling(rect.Height * k), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(Path.Combine(dir, name + ".png"));
        enc.Save(fs);
    }
}
