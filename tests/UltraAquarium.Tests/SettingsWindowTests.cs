using System.Windows.Forms;
using Microsoft.Win32;
using Reef.UI;

namespace Reef.Tests;

/// <summary>The settings window on the display, driven through its controls. Save also sets the Run key, which is put back.</summary>
public class SettingsWindowTests : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly string[] RunValues = ["UltraAquariumWallpaper", "ReefAquariumWallpaper"];
    private readonly object?[] _run = RunValues.Select(n => Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue(n)).ToArray();
    private readonly SettingsForm _form;

    public SettingsWindowTests()
    {
        new ReefSettings { SettingsPreview = false }.Save();
        _form = new SettingsForm();
        _form.Show();
        Application.DoEvents();
    }

    public void Dispose()
    {
        _form.Dispose();   // no Close: after a failed step it would stop on the unsaved-changes question
        using var k = Registry.CurrentUser.CreateSubKey(RunKey);
        for (int i = 0; i < RunValues.Length; i++)
            if (_run[i] != null) k.SetValue(RunValues[i], _run[i]!);
    }

    [Fact]
    public void EveryPageOpensAndSaveWritesAToggleASliderAndAComboBox()
    {
        var nav = All(_form).OfType<NavButton>().ToList();
        Assert.Equal(["Home", "Graphics", "Scene", "My Fish", "Text & Clock", "Time & Events", "Sound", "Display", "About"], nav.Select(b => b.Text));
        foreach (var b in nav)
        {
            Clicker.Tap(b);
            var page = Page();
            Assert.Equal(b.Text, page.Controls[0].Text);
            Assert.True(page.Controls.Count > 2);
            Assert.Equal([b], nav.Where(n => n.Selected));
        }

        Clicker.Tap(nav.Single(b => b.Text == "Scene"));
        var scene = Page();
        Beside<ComboBox>(scene, "Time of day").SelectedIndex = (int)TimeMode.AlwaysNight;
        Beside<Slider>(scene, "Fish population").Value = 2.5f;
        Clicker.Tap(scene.Controls.OfType<Toggle>().Single(t => t.Text == "Bubbles"));
        Button("Save && apply").PerformClick();

        var saved = ReefSettings.Load();
        Assert.Equal((TimeMode.AlwaysNight, 2.5f, false), (saved.Time, saved.FishDensity, saved.Bubbles));
    }

    [Fact]
    public void MyFishDuplicateIsASeparateCopyAndDeleteSelectsTheOneAbove()
    {
        Clicker.Tap(All(_form).OfType<NavButton>().Single(b => b.Text == "My Fish"));
        var list = Page().Controls.OfType<ListBox>().Single();
        TextBox Name() => All(Page()).OfType<TextBox>().Single();

        Button("+ New fish").PerformClick();
        Name().Text = "Nemo";
        Button("Duplicate").PerformClick();
        Assert.Equal((2, 1, "Nemo copy"), (list.Items.Count, list.SelectedIndex, Name().Text));
        Name().Text = "Dory";
        Button("+ New fish").PerformClick();
        list.SelectedIndex = 1;
        Button("Delete").PerformClick();
        Assert.Equal((2, 0, "Nemo"), (list.Items.Count, list.SelectedIndex, Name().Text));

        Button("Save && apply").PerformClick();
        Assert.Equal(["Nemo", "My Fish 3"], ReefSettings.Load().MyFish.Select(f => f.Name));
    }

    [Fact]
    public void ADamagedUpdateSaysSoOnHome()
    {
        using var site = new OnlineTests();   // the stand-in update site; disposing it leaves Online with no answer
        site.Site("99.1.0", ("UltraAquarium.exe", "new program"));
        site.Check(new ReefSettings());
        File.WriteAllText(Path.Combine(site._site, "update.zip"), "not the archive the check named");
        long log0 = TestSetup.LogLength();
        Application.DoEvents();   // Home is rebuilt for the answer
        var context = SynchronizationContext.Current;
        WindowsFormsSynchronizationContext.AutoInstall = false;   // new controls would put Mono's back
        SynchronizationContext.SetSynchronizationContext(new WindowContext(_form));
        try
        {
            Clicker.Tap(Button("Update now"));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!TestSetup.LogSince(log0).Contains("update failed") && sw.Elapsed.TotalSeconds < 15) { Application.DoEvents(); Thread.Sleep(10); }
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.Contains(All(_form).OfType<Label>(), l => l.Text == "The update didn't work: the downloaded update is damaged");
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); WindowsFormsSynchronizationContext.AutoInstall = true; }
    }

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => All(k).Prepend(k));

    private Page Page() => All(_form).OfType<Page>().Single();

    private Button Button(string text) => All(_form).OfType<Button>().Single(b => b.Text == text);

    /// <summary>The control of the row labelled so: added right after its label.</summary>
    private static T Beside<T>(Page page, string label) where T : Control
    {
        var l = page.Controls.OfType<Label>().Single(x => x.Text == label);
        return (T)page.Controls[page.Controls.IndexOf(l) + 1];
    }

    /// <summary>
    /// The window thread's context, as Application.Run gives it: what is posted runs when the window pumps.
    /// Mono's own posts to the thread that first made one, which in this process may be another test's.
    /// </summary>
    private sealed class WindowContext(Control window) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => window.BeginInvoke(d, state);
    }

    /// <summary>A click as the mouse gives it, for the owner-drawn controls that have no PerformClick.</summary>
    private sealed class Clicker : Control
    {
        private static readonly Clicker One = new();
        public static void Tap(Control c) { One.InvokeOnClick(c, EventArgs.Empty); Application.DoEvents(); }
    }
}
