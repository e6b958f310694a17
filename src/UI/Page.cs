using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Reef.UI;

/// <summary>
/// One settings page: a scrolling panel that stacks headers, notes and labelled rows top-down.
/// Rows are laid out in 96-dpi pixels; rows added after the page was scaled are scaled the same.
/// </summary>
public sealed class Page : Panel
{
    /// <summary>The width, in 96-dpi pixels, the next page is built for.</summary>
    public static int NextWidth = 800;

    private const int Pad = 28, LabelWidth = 200, RowHeight = 34, Gap = 8;
    private float _appliedScale = 1f;      // the scale applied to the page so far

    /// <summary>Top of the next row, in 96-dpi pixels.</summary>
    public int Y { get; set; } = 18;

    public Page()
    {
        Dock = DockStyle.Fill; AutoScroll = true; AutoScrollMargin = new Size(0, 20); Width = NextWidth;
        BackColor = Theme.Panel; ForeColor = Theme.Text; Font = Theme.Body;
    }

    private int RowWidth => (int)(DisplayRectangle.Width / _appliedScale) - 2 * Pad;     // the width inside the scroll bar

    public void Header(string title, string? subtitle = null)
    {
        Place(new Label { Text = title, UseMnemonic = false, Font = Theme.F(18, FontStyle.Bold) }, Pad, RowWidth, 42, true);
        Y += 42;
        if (subtitle != null) Note(subtitle);
    }

    public void Section(string title)
    {
        Y += 14;
        Place(new Label { Text = title, UseMnemonic = false, Font = Theme.F(12, FontStyle.Bold), ForeColor = Theme.Accent }, Pad, RowWidth, 30, true);
        Y += 32;
    }

    public void Note(string text, Color? color = null) => Line(new Label(), text, color ?? Theme.Sub, 1);

    /// <summary>A note whose text is changed later, so it keeps room for two lines.</summary>
    public Label NoteLabel(string text) => Line(new Label(), text, Theme.Sub, 2);

    /// <summary>A note whose web addresses open in the browser.</summary>
    public void LinkNote(string text)
    {
        var l = Line(new LinkLabel { LinkColor = Theme.Accent, ActiveLinkColor = Theme.Text }, text, Theme.Text, 1);
        l.Links.Clear();
        foreach (Match m in Regex.Matches(text, @"\b(?:https?://|www\.)\S*[^\s.,;:!?)]"))
            l.Links.Add(m.Index, m.Length, m.Value.StartsWith("http") ? m.Value : "https://" + m.Value);
        l.LinkClicked += (_, e) => { try { Process.Start(new ProcessStartInfo((string)e.Link.LinkData) { UseShellExecute = true }); } catch { } };
    }

    /// <summary>A row: the label on the left (or none), the control beside it. Height 0 keeps the control's own size.</summary>
    public T Row<T>(string? label, T control, int height = RowHeight) where T : Control
    {
        int x = Pad, w = RowWidth;
        if (label != null)
        {
            Place(new Label { Text = label, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft }, x, LabelWidth - 10, Math.Min(height, RowHeight), false);
            x += LabelWidth; w -= LabelWidth;
        }
        if (control is ComboBox cb) { cb.DropDownStyle = ComboBoxStyle.DropDownList; cb.FlatStyle = FlatStyle.Flat; }
        if (control is ComboBox or TextBox) { control.BackColor = Theme.PanelHi; control.ForeColor = Theme.Text; }
        int h = height == 0 ? control.Height : height;
        bool stretch = height != 0 && control is not ButtonBase;
        Place(control, x, stretch ? w : control.Width, h, stretch);
        Y += h + Gap;
        return control;
    }

    private L Line<L>(L label, string text, Color color, int minLines) where L : Label
    {
        int w = RowWidth;
        // The label ends up Scale times wider on screen, so the text is measured at that width.
        int lineH = TextRenderer.MeasureText("Ag", Font).Height;
        int textH = TextRenderer.MeasureText(text, Font, new Size((int)(w * Theme.Scale), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        int h = (int)(Math.Max(textH, lineH * minLines) / Theme.Scale) + 4;
        label.Text = text; label.UseMnemonic = false; label.ForeColor = color;
        Place(label, Pad, w, h, true);
        Y += h + Gap;
        return label;
    }

    /// <summary>Put a control at Y, scaled like the page and shifted by the current scroll.</summary>
    private void Place(Control c, int x, int w, int h, bool stretch)
    {
        c.Bounds = new Rectangle(x, Y, w, h);
        if (c.Height < h) c.Top += (h - c.Height) / 2;     // fixed-height controls sit mid-row
        if (_appliedScale != 1f) c.Scale(new SizeF(_appliedScale, _appliedScale));
        c.Top += AutoScrollPosition.Y;
        if (stretch) c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(c);
    }

    protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
    {
        _appliedScale *= factor.Height;
        base.ScaleControl(factor, specified);
    }
}
