using Reef.Engine;

namespace Reef.UI;

/// <summary>
/// The wall of screens drawn to scale; a click turns the reef on or off on one screen. At least
/// one screen stays chosen. Changed hands over the chosen ids, or an empty list when all are.
/// </summary>
public sealed class ScreenPicker : OwnerDrawn
{
    private readonly List<MonitorInfo> _screens;
    private readonly HashSet<string> _on;
    public event Action<List<string>>? Changed;

    public ScreenPicker(List<MonitorInfo> monitors, List<string> chosenIds)
    {
        _screens = monitors;
        _on = new HashSet<string>(Monitors.Selected(monitors, chosenIds).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
        BackColor = Theme.Bg;
    }

    /// <summary>Each screen's rectangle in the control: the wall fitted inside a 12 px frame.</summary>
    private List<Rectangle> Tiles()
    {
        var u = Monitors.Union(_screens);
        int f = Theme.Px(12);
        float k = Math.Min((Width - 2f * f) / Math.Max(1, u.Width), (Height - 2f * f) / Math.Max(1, u.Height));
        float ox = (Width - u.Width * k) / 2, oy = (Height - u.Height * k) / 2;
        return _screens.Select(m => Rectangle.Round(new RectangleF(ox + (m.Bounds.Left - u.Left) * k, oy + (m.Bounds.Top - u.Top) * k,
                                                                   m.Bounds.Width * k, m.Bounds.Height * k))).ToList();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int i = Tiles().FindIndex(r => r.Contains(e.Location));
        if (i < 0) return;
        string id = _screens[i].Id;
        if (_on.Contains(id)) { if (_on.Count == 1) return; _on.Remove(id); }
        else _on.Add(id);
        Invalidate();
        Changed?.Invoke(_screens.All(m => _on.Contains(m.Id)) ? new List<string>() : _screens.Where(m => _on.Contains(m.Id)).Select(m => m.Id).ToList());
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var tiles = Tiles();
        for (int i = 0; i < tiles.Count; i++)
        {
            var r = Rectangle.Inflate(tiles[i], -Theme.Px(2), -Theme.Px(2));
            bool on = _on.Contains(_screens[i].Id);
            using (var b = new SolidBrush(on ? Color.FromArgb(24, 84, 100) : Theme.PanelHi)) e.Graphics.FillRectangle(b, r);
            using (var p = new Pen(on ? Theme.Accent : Theme.Sub, Theme.Px(2))) e.Graphics.DrawRectangle(p, r);
            // Multi-line text does not centre vertically by itself, so its box is centred.
            string text = Monitors.Describe(_screens[i], i + 1) + (on ? "\nReef" : "\nOff");
            var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
            int h = Math.Min(r.Height, TextRenderer.MeasureText(text, Font, new Size(r.Width, 0), flags).Height);
            TextRenderer.DrawText(e.Graphics, text, Font, new Rectangle(r.Left, r.Top + (r.Height - h) / 2, r.Width, h), on ? Theme.Text : Theme.Sub, flags);
        }
    }
}
