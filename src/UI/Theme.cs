namespace Reef.UI;

/// <summary>The settings window's dark palette and fonts. Sizes are authored in 96-dpi pixels.</summary>
public static class Theme
{
    public static readonly Color Bg = Color.FromArgb(11, 18, 27);
    public static readonly Color Panel = Color.FromArgb(18, 28, 40);
    public static readonly Color PanelHi = Color.FromArgb(30, 44, 60);
    public static readonly Color Text = Color.FromArgb(226, 236, 244);
    public static readonly Color Sub = Color.FromArgb(138, 160, 180);
    public static readonly Color Accent = Color.FromArgb(64, 200, 210);
    public static readonly Color Warn = Color.FromArgb(240, 166, 72);

    /// <summary>The monitor's ratio to 96 dpi; every authored size is multiplied by it.</summary>
    public static float Scale = 1f;

    /// <summary>System DPI over this monitor's DPI: point sizes already follow the system DPI.</summary>
    public static float FontCompensation = 1f;

    public static Font Body => F(10);
    public static Font Small => F(9);

    public static Font F(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size / FontCompensation, style);

    public static int Px(int n) => (int)Math.Round(n * Scale);
}
