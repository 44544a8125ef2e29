/*
 * Remembers each form's size in a small JSON file per key, together with the DPI at save time, so
 * the size can be rescaled on a display with different scaling. Attach hooks Load, which reads the
 * size, fits it to the screen and centres the form, and FormClosed, which writes the size back.
 * Missing or bad files make Read fall back and make Write do nothing.
 */
using System.IO;
using System.Text.Json;

namespace BrowserInterceptor;

/// <summary>Stores user-resized window dimensions per display DPI without saving window location.</summary>
internal static class WindowSizePreferences
{
    internal static void Attach(Form form, string key, string? settingsDirectory = null)
    {
        var directory = settingsDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrowserInterceptor", "WindowSizes");
        var path = Path.Combine(directory, key + ".json");
        form.Load += (_, _) =>
        {
            var workingArea = Screen.FromControl(form).WorkingArea;
            var size = Read(path, form.Size, DeviceDpi(form));
            // The minimum size is shrunk to the working area first, so the fitted size can still
            // fit on small screens.
            form.MinimumSize = new Size(
                Math.Min(form.MinimumSize.Width, workingArea.Width),
                Math.Min(form.MinimumSize.Height, workingArea.Height));
            form.Size = Fit(size, form.MinimumSize, workingArea.Size);
            form.Location = new Point(
                workingArea.Left + (workingArea.Width - form.Width) / 2,
                workingArea.Top + (workingArea.Height - form.Height) / 2);
        };
        form.FormClosed += (_, _) =>
        {
            // A maximized or minimized form saves its restore size instead.
            var sizeToSave = form.WindowState == FormWindowState.Normal ? form.Size : form.RestoreBounds.Size;
            Write(path, sizeToSave, DeviceDpi(form));
        };
    }

    /// <summary>Mono's Windows Forms has no DeviceDpi; 96 stands in for it there.</summary>
    private static int DeviceDpi(Form form) =>
        typeof(Control).GetProperty("DeviceDpi")?.GetValue(form) is int dpi ? dpi : 96;

    /// <summary>
    /// The lower bound is min(minimum, available), so Clamp never gets a lower bound above its
    /// upper bound. Example: 2000×900, minimum 800×600, available 1920×1040 gives 1920×900.
    /// </summary>
    internal static Size Fit(Size size, Size minimum, Size available) => new Size(
        Math.Clamp(size.Width, Math.Min(minimum.Width, available.Width), available.Width),
        Math.Clamp(size.Height, Math.Min(minimum.Height, available.Height), available.Height));

    internal static Size Read(string path, Size fallback, int dpi)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<SavedSize>(File.ReadAllText(path));
            if (saved is null || saved.Width <= 0 || saved.Height <= 0 || saved.Dpi is < 48 or > 960)
                return fallback;
            // Example: 800×600 saved at 96 DPI and read at 144 DPI becomes 1200×900.
            var scale = dpi / (double)saved.Dpi;
            var width = Math.Round(saved.Width * scale);
            var height = Math.Round(saved.Height * scale);
            return width is >= 1 and <= int.MaxValue && height is >= 1 and <= int.MaxValue
                ? new Size((int)width, (int)height)
                : fallback;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return fallback;
        }
    }

    internal static void Write(string path, Size size, int dpi)
    {
        if (size.Width <= 0 || size.Height <= 0 || dpi <= 0) return;
        // Writing to a unique temporary file and then moving it over the target means a failed
        // write never leaves a partial settings file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new SavedSize(size.Width, size.Height, dpi)));
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            // Removes the temporary file when the move did not happen.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The JSON property names come from these parameter names, so renaming one makes existing
    /// files fall back.
    /// </summary>
    internal sealed record SavedSize(int Width, int Height, int Dpi);
}
