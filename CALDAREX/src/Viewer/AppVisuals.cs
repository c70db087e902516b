/*
 * Shared look for the viewer's forms: a fixed colour palette, the window icon, an optional logo
 * loaded from the Assets folder beside the executable, and a factory for large menu buttons.
 */
using System.Windows.Forms;

namespace CALDAREX.Viewer;

public static class AppVisuals
{
    public static readonly Color Navy = Color.FromArgb(13, 38, 72);
    public static readonly Color Teal = Color.FromArgb(0, 137, 147);
    public static readonly Color Gold = Color.FromArgb(245, 174, 35);
    public static readonly Color Background = Color.FromArgb(244, 247, 250);
    public static readonly Color Muted = Color.FromArgb(92, 108, 126);
    public static string IconPngPath => Path.Combine(AppContext.BaseDirectory, "Assets", "RalsaVan-Importador-Contable.png");

    /// <summary>
    /// Takes the icon associated with the running executable; on any failure the form keeps its
    /// current icon.
    /// </summary>
    public static void ApplyIcon(Form form)
    {
        try
        {
            form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // Designer and tests can run without an associated executable icon.
        }
    }

    /// <summary>
    /// Returns null when the PNG is missing or unreadable. The loaded image is copied into a new
    /// Bitmap and then disposed, so the file is not held open and the caller owns the returned
    /// bitmap.
    /// </summary>
    public static Image? LoadLogo()
    {
        try
        {
            if (!File.Exists(IconPngPath)) return null;
            using var image = Image.FromFile(IconPngPath);
            return new Bitmap(image);
        }
        catch { return null; }
    }

    /// <summary>
    /// Shows the title and the detail on two left-aligned lines. Docking to the top stacks the
    /// buttons from the top of their container.
    /// </summary>
    public static Button CreateMenuButton(string title, string detail) => new()
    {
        AutoSize = false,
        Height = 76,
        Dock = DockStyle.Top,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.White,
        ForeColor = Navy,
        Font = new Font("Segoe UI Semibold", 11F, FontStyle.Regular, GraphicsUnit.Point),
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(18, 7, 10, 7),
        Text = title + Environment.NewLine + detail,
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderColor = Color.FromArgb(210, 220, 230), MouseOverBackColor = Color.FromArgb(233, 247, 248) }
    };
}
