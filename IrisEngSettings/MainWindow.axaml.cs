using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace IrisEngSettings;

/// <summary>
/// The renderer is a choice in its own right, and everything below it - the
/// screens, the resolutions, the depth formats, which fields have anything to
/// say at all - is part of the same decision, so the whole form follows it.
/// Changing it reads the list again, and the save goes through that list's
/// own numbering.
/// </summary>
public partial class MainWindow : Window
{
    // The engine counts every frame as 10ms of game time at the very least,
    // so a screen running faster than that makes the game run fast rather
    // than look smoother. Nothing above this is shown, and nothing above it
    // is written.
    private const int MaxRefresh = 60;

    // What a window opens at the first time the resolution ever gets set,
    // rather than the first resolution the screen happened to list.
    private const int DefaultWindowWidth = 640;
    private const int DefaultWindowHeight = 480;

    private readonly ComboBox _renderer, _adapter, _mode, _depth, _showAs;
    private readonly TextBlock _modeLabel, _depthLabel;
    private readonly Button _modeHelp, _depthHelp, _mipHelp;
    private readonly CheckBox _mipMapping;
    private readonly TextBlock _status;
    private readonly Button _save;

    private List<RendererChoice> _renderers = new();
    private List<Adapter> _adapters = new();
    private List<DisplayMode> _offered = new();
    private bool _loading;
    private bool _hasDepth;
    private bool _hasModeIndex;
    private string _backendName = "";

    // What the kept fields are written back as, see Save().
    private int _keptDepth, _keptMipMapping, _keptMode, _keptWidth, _keptHeight, _keptRefresh;

    public MainWindow()
    {
        InitializeComponent();

        _renderer = this.FindControl<ComboBox>("RendererBox")!;
        _adapter = this.FindControl<ComboBox>("AdapterBox")!;
        _mode = this.FindControl<ComboBox>("ModeBox")!;
        _depth = this.FindControl<ComboBox>("DepthBox")!;
        _showAs = this.FindControl<ComboBox>("ShowBox")!;
        _modeLabel = this.FindControl<TextBlock>("ModeLabel")!;
        _depthLabel = this.FindControl<TextBlock>("DepthLabel")!;
        _modeHelp = this.FindControl<Button>("ModeHelp")!;
        _depthHelp = this.FindControl<Button>("DepthHelp")!;
        _mipHelp = this.FindControl<Button>("MipHelp")!;
        _mipMapping = this.FindControl<CheckBox>("MipMappingBox")!;
        _status = this.FindControl<TextBlock>("StatusText")!;
        _save = this.FindControl<Button>("SaveButton")!;

        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
        this.FindControl<Button>("DefaultsButton")!.Click += (_, _) => ApplyDefaults();
        _save.Click += (_, _) => Save();

        _adapter.SelectionChanged += (_, _) => AdapterChanged();
        _renderer.SelectionChanged += (_, _) => RendererChanged();
        _showAs.SelectionChanged += (_, _) => ShowAsChanged();

        // The constructor and CurrentRenderer both fall back on the first entry, so this list is
        // expected to hold at least one renderer.
        _renderers = RendererChoice.Available();

        // Which one is chosen is read from the ini; a renderer this machine
        // does not offer falls back to the first one it does.
        RendererChoice chosen = RendererChoice.FromIni(Settings.ReadBackend())
                                ?? _renderers[0];
        // A renderer named in the ini that this machine does not list is not kept, even when
        // FromIni knows it.
        if (!_renderers.Contains(chosen))
            chosen = _renderers[0];

        // Held so that filling the two boxes does not run RendererChanged or ShowAsChanged against
        // a half-set form; Reload runs once, at the end.
        _loading = true;
        _renderer.ItemsSource = _renderers;
        _renderer.SelectedItem = chosen;

        _showAs.ItemsSource = ShowAs.All();
        // Overwritten by what the ini says, when it says anything at all.
        _showAs.SelectedItem = ShowAs.BorderlessFullscreen;
        _loading = false;

        Reload();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private RendererChoice CurrentRenderer =>
        _renderer.SelectedItem as RendererChoice ?? _renderers[0];

    private ShowAs CurrentShowAs => _showAs.SelectedItem as ShowAs ?? ShowAs.BorderlessFullscreen;

    private Adapter? CurrentAdapter => _adapter.SelectedItem as Adapter;

    private void RendererChanged()
    {
        if (_loading)
            return;
        Reload();
    }

    private void Reload()
    {
        // A previous Fail left these disabled; each reload starts from enabled and disables again
        // only if it fails too.
        _save.IsEnabled = true;
        _adapter.IsEnabled = true;
        _mode.IsEnabled = true;
        _depth.IsEnabled = true;

        // Reset before the backend is made, so a renderer that fails to start leaves no depth or
        // index flags from the one before it for Save to act on.
        _adapters = new List<Adapter>();
        _hasDepth = false;
        _hasModeIndex = false;
        _backendName = "";

        IDisplayBackend backend;
        try
        {
            backend = CurrentRenderer.MakeBackend();
        }
        catch (Exception ex)
        {
            // A renderer that cannot start here is said rather than drawn as
            // an empty form that looks broken.
            ShowDepthControls(false);
            Fail("There is no " + CurrentRenderer.Name + " here: " + ex.Message);
            return;
        }

        // The backend is disposed once Populate returns, so everything the form needs from it is
        // read inside this block.
        using (backend)
        {
            _hasDepth = backend.HasDepthFormats;
            _hasModeIndex = backend.HasModeIndex;
            _backendName = backend.Name;

            // The row for the depth buffer is hidden rather than disabled:
            // disabled reads as a control that exists and cannot be set,
            // which is not what is true here.
            ShowDepthControls(_hasDepth);

            Populate(backend);
        }
    }

    /// <summary>
    /// The label and the help go with the box, so no row is left half shown.
    /// </summary>
    private void ShowDepthControls(bool shown)
    {
        _depthLabel.IsVisible = shown;
        _depth.IsVisible = shown;
        _depthHelp.IsVisible = shown;
        _mipMapping.IsVisible = shown;
        _mipHelp.IsVisible = shown;
    }

    private void Populate(IDisplayBackend backend)
    {
        // The backend's own list of screens, rather than the system's.
        try
        {
            _adapters = backend.EnumerateAdapters();
        }
        catch (Exception ex)
        {
            Fail("Could not ask " + backend.Name + " what the screen can do: " + ex.Message);
            return;
        }
        if (_adapters.Count == 0)
        {
            Fail("No screen reported a display mode. Asked: " + backend.Name + ".");
            return;
        }

        // Setting the index would run AdapterChanged on its own; it is held here and run once,
        // explicitly, below.
        _loading = true;
        _adapter.ItemsSource = _adapters;
        _adapter.SelectedIndex = 0;
        _loading = false;

        AdapterChanged();
        LoadExisting();
    }

    private void Fail(string why)
    {
        // The renderer and display boxes stay enabled, so another renderer can still be picked
        // after a failure.
        _status.Text = why;
        _save.IsEnabled = false;
        _adapter.IsEnabled = false;
        _mode.IsEnabled = false;
        _depth.IsEnabled = false;
        // Cleared rather than left behind: the items belong to the adapter,
        // and a form still showing one after the adapter's gone is read as
        // a choice that didn't take rather than one that isn't there.
        _adapter.ItemsSource = null;
        _mode.ItemsSource = null;
        _depth.ItemsSource = null;
    }

    /// <summary>
    /// Modes at or under MaxRefresh. If the card reports nothing that low,
    /// the unfiltered list beats an empty combo, which would leave Save with
    /// nothing to write.
    /// </summary>
    private static List<DisplayMode> FullscreenModes(Adapter a)
    {
        // Inclusive, so a 60 Hz mode is kept.
        List<DisplayMode> ok = a.Modes.Where(m => m.RefreshRate <= MaxRefresh).ToList();
        return ok.Count > 0 ? ok : a.Modes;
    }

    /// <summary>
    /// Every distinct size the card lists, offered as window sizes. A window
    /// has no refresh rate of its own, so every entry reads 0.
    /// </summary>
    private static List<DisplayMode> WindowSizes(Adapter a)
    {
        HashSet<long> seen = new();
        List<DisplayMode> sizes = new();
        foreach (DisplayMode m in a.Modes)
        {
            // The key puts the width above bit 20 and the height below it, so two sizes only share
            // a key when they are the same size while heights stay under 1,048,576. 1920x1080
            // gives (1920 << 20) | 1080, and only the first mode at each size is kept, with that
            // mode's index.
            if (!seen.Add(((long)m.Width << 20) | m.Height))
                continue;
            sizes.Add(new DisplayMode
            {
                Index = m.Index,
                Width = m.Width,
                Height = m.Height,
                RefreshRate = 0
            });
        }

        // 640 by 480 is always offered, whether or not the card lists it,
        // since it is the size a window opens at when none was ever set.
        if (!sizes.Any(m => m.Width == DefaultWindowWidth && m.Height == DefaultWindowHeight))
        {
            sizes.Add(new DisplayMode
            {
                Index = 0,
                Width = DefaultWindowWidth,
                Height = DefaultWindowHeight,
                RefreshRate = 0
            });
        }

        // Width first, then height: 1024x600 sorts before 1024x768, and both sort after 800x600.
        sizes.Sort((x, y) => x.Width != y.Width ? x.Width - y.Width : x.Height - y.Height);
        return sizes;
    }

    private List<DisplayMode> Offered(Adapter a) =>
        CurrentShowAs == ShowAs.InAWindow ? WindowSizes(a) : FullscreenModes(a);

    private void ShowAsChanged()
    {
        if (_loading)
            return;
        ApplyShowAs();
    }

    /// <summary>
    /// The resolution box means nothing in borderless fullscreen, so it is
    /// hidden there rather than left showing a list the save then refuses to
    /// use. Its entries follow the choice too, since windowed sizes and
    /// fullscreen modes are not the same list at all.
    /// </summary>
    private void ApplyShowAs()
    {
        ShowAs a = CurrentShowAs;
        bool shown = a != ShowAs.BorderlessFullscreen;

        _modeLabel.Text = a == ShowAs.InAWindow ? "Windowed resolution" : "Fullscreen resolution";
        _modeLabel.IsVisible = shown;
        _mode.IsVisible = shown;
        _modeHelp.IsVisible = shown;

        if (shown)
            RebuildModes();
        else
            _offered = new List<DisplayMode>();
    }

    /// <summary>
    /// Keeps the same size across the change when it can, which makes
    /// switching between the two on the spot feel like one choice rather
    /// than a reset.
    /// </summary>
    private void RebuildModes()
    {
        Adapter? a = CurrentAdapter;
        if (a == null)
            return;

        // Read before the list is replaced, since the new list is built from fresh entries and the
        // old selection can only be found again by its size.
        DisplayMode? was = _mode.SelectedItem as DisplayMode;

        _offered = Offered(a);
        _mode.ItemsSource = _offered;

        if (was != null)
        {
            // Matched on size alone, so going from a window to fullscreen lands on the first mode
            // of that size in the card's order rather than the fastest one.
            DisplayMode? same = _offered.FirstOrDefault(m => m.Width == was.Width && m.Height == was.Height);
            if (same != null)
            {
                _mode.SelectedItem = same;
                return;
            }
        }
        SelectBestMode();
    }

    private void AdapterChanged()
    {
        if (_loading)
            return;

        Adapter? a = CurrentAdapter;
        if (a == null)
            return;

        _depth.ItemsSource = a.DepthFormats;
        if (a.DepthFormats.Count > 0)
            _depth.SelectedIndex = 0;

        RebuildModes();
    }

    /// <summary>
    /// In fullscreen, the mode at the primary screen's size with the highest
    /// refresh rate, falling back to the widest modes. In a window, 640x480.
    /// </summary>
    private void SelectBestMode()
    {
        List<DisplayMode> usable = _offered;
        if (usable.Count == 0)
            return;

        if (CurrentShowAs == ShowAs.InAWindow)
        {
            DisplayMode? win = usable.FirstOrDefault(m => m.Width == DefaultWindowWidth && m.Height == DefaultWindowHeight);
            _mode.SelectedItem = win ?? usable[0];
            return;
        }

        // With no screen information both stay 0, no mode matches 0x0, and the widest modes are
        // used instead.
        int deskW = 0, deskH = 0;
        if (Screens != null && Screens.Primary != null)
        {
            // X and Y are the screen's position in the combined desktop and
            // mean nothing here, so the size is all of it that is taken.
            PixelRect r = Screens.Primary.Bounds;
            deskW = r.Width;
            deskH = r.Height;
        }

        List<DisplayMode> atDesktop = usable.Where(m => m.Width == deskW && m.Height == deskH).ToList();
        if (atDesktop.Count == 0)
        {
            // Max cannot throw here, since an empty list returned above.
            int widest = usable.Max(m => m.Width);
            atDesktop = usable.Where(m => m.Width == widest).ToList();
        }
        // The highest refresh rate at that size wins, e.g. 60 over 50 at 1920x1080.
        _mode.SelectedItem = atDesktop.OrderByDescending(m => m.RefreshRate).First();
        if (_mode.SelectedItem == null)
            _mode.SelectedIndex = 0;
    }

    /// <summary>
    /// A saved fullscreen mode is matched by its driver index when the
    /// renderer has one; otherwise, and for windows, by size and then
    /// refresh rate.
    /// </summary>
    private void LoadExisting()
    {
        int? adapter = Settings.ReadDisplayValue(Settings.VideoAdapter);
        int? mode = Settings.ReadDisplayValue(Settings.Mode);
        int? depth = Settings.ReadDisplayValue(Settings.ZBufferDepth);
        int? mipMapping = Settings.ReadDisplayValue(Settings.MipMapping);
        int? windowed = Settings.ReadDisplayValue(Settings.Windowed);
        int? borderless = Settings.ReadDisplayValue(Settings.Borderless);
        int? width = Settings.ReadDisplayValue(Settings.Width);
        int? height = Settings.ReadDisplayValue(Settings.Height);
        int? refresh = Settings.ReadDisplayValue(Settings.Refresh);

        // These are what Save() falls back on and carries to the file.
        _keptDepth = depth ?? 0;
        // An absent value counts as on, the same as the checkbox below shows.
        _keptMipMapping = mipMapping ?? 1;
        _keptMode = mode ?? 0;
        _keptWidth = width ?? DefaultWindowWidth;
        _keptHeight = height ?? DefaultWindowHeight;
        _keptRefresh = refresh ?? 0;

        // What counts as found depends on the renderer: with depth formats,
        // the adapter, mode, depth and mip-mapping values; without, width and
        // height.
        bool found = _hasDepth
            ? (adapter != null && mode != null && depth != null && mipMapping != null)
            : (width != null && height != null);

        _loading = true;

        // Matched by the adapter's ordinal; an ordinal the backend no longer lists falls back to
        // the first screen, which Populate has already made sure exists.
        Adapter selected = _adapters.FirstOrDefault(a => a.Ordinal == (adapter ?? 0)) ?? _adapters[0];
        _adapter.SelectedItem = selected;

        _showAs.SelectedItem = ShowAs.FromIni(windowed, borderless);

        _loading = false;

        // The adapter and then the show-as each rebuild the mode list under
        // themselves, so the match has to be made against the list as it will
        // actually be shown rather than a stale one from before.
        AdapterChanged();
        ApplyShowAs();

        switch (CurrentShowAs)
        {
            case var s when s == ShowAs.BorderlessFullscreen:
                // Nothing to choose - the screen is already the size it wants.
                break;

            case var s when s == ShowAs.InAWindow:
                if (width != null && height != null)
                {
                    // A saved size not in the list leaves the 640x480 pick from RebuildModes in
                    // place.
                    DisplayMode? ini = _offered.FirstOrDefault(m => m.Width == width && m.Height == height);
                    if (ini != null)
                        _mode.SelectedItem = ini;
                }
                break;

            default:
                // The driver's own index, not width/height, because a monitor
                // can offer two entries at the same size and only the index
                // says which one was saved. A renderer without indices goes
                // by the size, then the refresh rate.
                if (_hasModeIndex && mode != null)
                {
                    // The offered list is already capped at MaxRefresh, so a saved index above the
                    // cap finds nothing here and the pick SelectBestMode made stands.
                    DisplayMode? byIndex = _offered.FirstOrDefault(m => m.Index == mode);
                    if (byIndex != null)
                        _mode.SelectedItem = byIndex;
                }
                else if (width != null && height != null)
                {
                    List<DisplayMode> matches = _offered
                        .Where(m => m.Width == width && m.Height == height)
                        .ToList();
                    DisplayMode? byRefresh = null;
                    if (refresh != null)
                        byRefresh = matches.FirstOrDefault(m => m.RefreshRate == refresh);
                    // With no entry at the saved refresh rate, the first mode at the saved size is
                    // taken.
                    byRefresh = byRefresh ?? matches.FirstOrDefault();
                    if (byRefresh != null)
                        _mode.SelectedItem = byRefresh;
                }
                break;
        }

        if (_hasDepth && depth != null)
        {
            // Matched against the selected screen's own formats, so a format it does not report
            // leaves the first one selected.
            DepthFormat? f = selected.DepthFormats.FirstOrDefault(x => (int)x.Value == depth);
            if (f != null)
                _depth.SelectedItem = f;
        }

        // An absent value is shown as on.
        _mipMapping.IsChecked = mipMapping == null ? true : mipMapping != 0;

        _status.Text = found ? "Settings loaded." : "No settings found.";
    }

    private void ApplyDefaults()
    {
        _loading = true;
        // The renderer is left as it is; with no screens listed, AdapterChanged returns without
        // touching the lists.
        _adapter.SelectedItem = _adapters.Count > 0 ? _adapters[0] : null;
        _showAs.SelectedItem = ShowAs.BorderlessFullscreen;
        _loading = false;

        AdapterChanged();
        ApplyShowAs();
        // AdapterChanged has already reset the depth buffer to the screen's first format.
        _mipMapping.IsChecked = true;
        _status.Text = "Defaults selected.";
    }

    private void Save()
    {
        Adapter? a = CurrentAdapter;
        ShowAs show = CurrentShowAs;
        if (a == null)
        {
            _status.Text = "Pick a screen first.";
            return;
        }

        int mode, width, height, refresh;

        // The kept values come from the ini through LoadExisting, or from the last successful
        // save.
        if (show == ShowAs.BorderlessFullscreen)
        {
            // The screen's own mode is what the window covers, so the list's
            // selection is ignored and whatever resolution was kept is
            // written back untouched.
            mode = _keptMode;
            width = _keptWidth;
            height = _keptHeight;
            refresh = _keptRefresh;
        }
        else
        {
            if (!(_mode.SelectedItem is DisplayMode m))
            {
                _status.Text = "Pick a resolution first.";
                return;
            }
            mode = m.Index;
            width = m.Width;
            height = m.Height;

            // A window has no refresh rate of its own, so 0 is written, the
            // same number the list shows. Fullscreen is capped at MaxRefresh.
            refresh = show == ShowAs.InAWindow
                ? 0
                : (m.RefreshRate > MaxRefresh ? MaxRefresh : m.RefreshRate);
        }

        uint depth;
        bool mipMapping;
        if (_hasDepth)
        {
            if (!(_depth.SelectedItem is DepthFormat f))
            {
                _status.Text = "Pick a depth buffer first.";
                return;
            }
            depth = f.Value;
            mipMapping = _mipMapping.IsChecked == true;
        }
        else
        {
            // A renderer without depth formats carries whatever the ini held, so switching
            // renderers does not lose the Direct3D choices.
            depth = (uint)_keptDepth;
            mipMapping = _keptMipMapping != 0;
        }

        try
        {
            Settings.Write(a.Ordinal, mode, depth, mipMapping, show, width, height, refresh, CurrentRenderer.Key);
        }
        catch (Exception ex)
        {
            _status.Text = "Could not write the settings: " + ex.Message;
            return;
        }

        // Updated only once the write succeeds, so a failed write leaves the kept values matching
        // the file.
        _keptMode = mode;
        _keptWidth = width;
        _keptHeight = height;
        _keptRefresh = refresh;
        _keptDepth = (int)depth;
        _keptMipMapping = mipMapping ? 1 : 0;

        _status.Text = "Settings saved.";
    }
}
