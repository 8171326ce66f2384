using System;
using System.Drawing;
using System.IO;

namespace RenvoNexTrayApp.Helpers;

public static class BitmapHelper
{
    /// <summary>
    /// Turns a base64 PNG from the service (failed-print strips, chooser icons, payment QR) into a
    /// bitmap. Null or empty input gives null. A "data:...;base64," prefix is dropped. The bitmap
    /// is copied out of its stream, so it stays usable after the stream is gone.
    /// </summary>
    public static Bitmap base64ToWindowsBitmap(string base64)
    {
        if (string.IsNullOrEmpty(base64))
            return null;

        if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            base64 = base64.Substring(base64.IndexOf(',') + 1);

        using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
        using (var image = Image.FromStream(stream))
        {
            return new Bitmap(image);
        }
    }
}
