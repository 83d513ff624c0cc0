/*
 * Draws the tray icon at a requested pixel size: picks a colour by ShieldState, with Gray for any
 * other value, fills a six-point shield scaled from fractions of the size, and turns the bitmap
 * into an Icon the caller owns.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Dravafen.Tray;

/// <summary>The tray icon, drawn in code: a shield in the colour of the state.</summary>
public static class ShieldIcon
{
    public static Icon Draw(ShieldState state, int size)
    {
        var colour = state switch
                     {
                         ShieldState.Protected => Color.ForestGreen,
                         ShieldState.Warning => Color.Orange,
                         ShieldState.Alert => Color.Firebrick,
                         _ => Color.Gray,
                     };
        using var bitmap = new Bitmap(size, size);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(colour))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float s = size;
            // Points are fractions of the size, so at 16 pixels the tip is at (8, 0.64) and the
            // bottom point at (8, 15.36), with anti-aliasing smoothing the edges.
            graphics.FillPolygon(brush, new[]
            {
                new PointF(s * 0.5f, s * 0.04f), new PointF(s * 0.92f, s * 0.18f), new PointF(s * 0.86f, s * 0.6f),
                new PointF(s * 0.5f, s * 0.96f), new PointF(s * 0.14f, s * 0.6f), new PointF(s * 0.08f, s * 0.18f),
            });
        }
        // FromHandle does not own the handle, so the icon is copied and the handle freed.
        var handle = bitmap.GetHicon();
        using var borrowed = Icon.FromHandle(handle);
        var icon = (Icon)borrowed.Clone();
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            DestroyIcon(handle);
        return icon;
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
