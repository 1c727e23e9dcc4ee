/*
 * Drives MainWindow on Avalonia's headless platform against a settings.ini kept in a fresh
 * temporary directory for each test. The constructor points XDG_DATA_HOME at that directory before
 * building a window, so the window and Settings both use irisEng/settings.ini under it. Dispose
 * closes the window, clears the variable and deletes the directory. Reopen writes a given ini and
 * builds a second window, so a test can check how loading shows it, while Find, Status and Click
 * reach controls by name. The assertions expect OpenGL as the renderer and a screen that offers a
 * 640 x 480 mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;

[assembly: AvaloniaTestApplication(typeof(IrisEngSettings.Tests.HeadlessApp))]

namespace IrisEngSettings.Tests;

/// <summary>The app as Program builds it, on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// Reuses Program's builder so the tests get the same app setup, with only the platform swapped
    /// for headless.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The window over a settings.ini of its own; SDL reads the X display it runs on.</summary>
public sealed class SettingsWindowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("iriseng").FullName;
    private readonly MainWindow _window;

    public SettingsWindowTests()
    {
        // This must be set before MainWindow is built, because a window reports loaded settings
        // straight after construction, as the Reopen tests show.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        _window = new MainWindow();
    }

    private string Ini => Path.Combine(_home, "irisEng", "settings.ini");

    /// <summary>
    /// The null-forgiving operator means a misspelled control name shows up as a
    /// NullReferenceException where the result is used.
    /// </summary>
    private T Find<T>(string name, Window? window = null) where T : Control => (window ?? _window).FindControl<T>(name)!;

    private string Status(Window? window = null) => Find<TextBlock>("StatusText", window).Text!;

    /// <summary>
    /// Raising ClickEvent directly runs the button's Click handlers without any pointer input.
    /// </summary>
    private void Click(string button, Window? window = null) =>
        Find<Button>(button, window).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The irisEng folder may not exist yet, because the constructor's window saved nothing.
    /// </summary>
    private MainWindow Reopen(string ini)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Ini)!);
        File.WriteAllText(Ini, ini);
        return new MainWindow();
    }

    [AvaloniaFact]
    public void ANewWindowFindsNoSettingsAndListsTheScreen()
    {
        _window.Show();
        Assert.Equal("No settings found.", Status());
        Assert.Same(RendererChoice.OpenGL, Find<ComboBox>("RendererBox").SelectedItem);
        Assert.NotEmpty(Find<ComboBox>("AdapterBox").Items);
        // Borderless fullscreen is the default with no file, and it hides the mode box. The
        // windowed tests show the box appearing.
        Assert.Same(ShowAs.BorderlessFullscreen, Find<ComboBox>("ShowBox").SelectedItem);
        Assert.False(Find<ComboBox>("ModeBox").IsVisible);
        Assert.False(Find<ComboBox>("DepthBox").IsVisible);
    }

    [AvaloniaFact]
    public void SaveWritesWhatTheWindowShows()
    {
        // The mode box only appears once windowed is picked, so this has to come before choosing a
        // mode.
        Find<ComboBox>("ShowBox").SelectedItem = ShowAs.InAWindow;
        var modes = Find<ComboBox>("ModeBox");
        Assert.True(modes.IsVisible);
        // The text "640 x 480" has no Hz part, so this mode's refresh rate is 0, which is why
        // refresh is expected to be saved as 0.
        Assert.Contains(modes.Items, m => m!.ToString() == "640 x 480");
        modes.SelectedItem = modes.Items.Single(m => m!.ToString() == "640 x 480");
        Click("SaveButton");

        Assert.Equal("Settings saved.", Status());
        Assert.Equal(1, Settings.ReadDisplayValue(Settings.Windowed));
        Assert.Equal(0, Settings.ReadDisplayValue(Settings.Borderless));
        Assert.Equal(640, Settings.ReadDisplayValue(Settings.Width));
        Assert.Equal(480, Settings.ReadDisplayValue(Settings.Height));
        Assert.Equal(0, Settings.ReadDisplayValue(Settings.Refresh));
        Assert.Equal("opengl", Settings.ReadBackend());
    }

    [AvaloniaFact]
    public void AWindowedSettingIsShownLoadedAndDefaultsUndoIt()
    {
        // Borderless and backend are absent, yet the result is still windowed and counted as
        // loaded.
        var window = Reopen("[display]\nwindowed = 1\nwidth = 640\nheight = 480\n");
        Assert.Equal("Settings loaded.", Status(window));
        Assert.Same(ShowAs.InAWindow, Find<ComboBox>("ShowBox", window).SelectedItem);
        // The saved size is found among the listed modes. OpenGL modes carry no index of their
        // own.
        Assert.Equal("640 x 480", Find<ComboBox>("ModeBox", window).SelectedItem!.ToString());

        Click("DefaultsButton", window);
        Assert.Same(ShowAs.BorderlessFullscreen, Find<ComboBox>("ShowBox", window).SelectedItem);
        Assert.False(Find<ComboBox>("ModeBox", window).IsVisible);
        Assert.Equal("Defaults selected.", Status(window));
    }

    [AvaloniaFact]
    public void BorderlessKeepsTheSavedSize()
    {
        // windowed = 0 with an explicit borderless = 0 selects exclusive fullscreen.
        var window = Reopen("[display]\nwindowed = 0\nborderless = 0\nwidth = 800\nheight = 600\nrefresh = 75\n[render]\nbackend = d3d9\n");
        Assert.Same(ShowAs.ExclusiveFullscreen, Find<ComboBox>("ShowBox", window).SelectedItem);
        // Direct3D 9 is not offered here, so the first renderer there is stands in for it.
        Assert.Same(RendererChoice.OpenGL, Find<ComboBox>("RendererBox", window).SelectedItem);
        // Switching to borderless must keep the saved 800 x 600 at 75 Hz, even though the mode box
        // is hidden for it.
        Find<ComboBox>("ShowBox", window).SelectedItem = ShowAs.BorderlessFullscreen;
        Click("SaveButton", window);
        Assert.Equal(800, Settings.ReadDisplayValue(Settings.Width));
        Assert.Equal(75, Settings.ReadDisplayValue(Settings.Refresh));
        Assert.Equal(1, Settings.ReadDisplayValue(Settings.Borderless));
        // The saved backend follows the renderer shown, so d3d9 is written back as opengl.
        Assert.Equal("opengl", Settings.ReadBackend());
    }

    [AvaloniaFact]
    public void WriteKeepsCommentsUnknownKeysAndLineEnding()
    {
        // Reopen is used only to write the file, and the window it returns is left unused.
        Reopen("; made by hand\r\n[display]\r\nwidth = 1 ; old\r\ngamma = 2\r\n\r\n[sound]\r\nvolume = 5\r\n");
        // Going by the expected text, these map to adapter 0, mode 3, zbuffer 77, mipmapping 0,
        // windowed 1 with borderless 0, width 800, height 600, refresh 0 and backend opengl.
        Settings.Write(0, 3, 77, false, ShowAs.InAWindow, 800, 600, 0, "opengl");
        // An existing key is replaced in place and keeps its trailing comment. Missing keys are
        // appended before the section's blank line, padded so their equals signs line up. The
        // absent [render] section is added at the end, and CRLF is kept throughout.
        Assert.Equal(
            "; made by hand\r\n[display]\r\nwidth = 800 ; old\r\ngamma = 2\r\n" +
            "adapter    = 0\r\nmode       = 3\r\nzbuffer    = 77\r\nmipmapping = 0\r\nwindowed   = 1\r\n" +
            "borderless = 0\r\nheight     = 600\r\nrefresh    = 0\r\n\r\n[sound]\r\nvolume = 5\r\n\r\n[render]\r\nbackend    = opengl\r\n",
            File.ReadAllText(Ini));
        Assert.Equal(77, Settings.ReadDisplayValue(Settings.ZBufferDepth));
        Assert.Equal(800, Settings.ReadDisplayValue(Settings.Width));
    }

    public void Dispose()
    {
        // The window is closed before its directory is deleted, and the variable is cleared so
        // later tests don't inherit it.
        _window.Close();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_home, true);
    }
}
