/*
 * Lists the recordings found under a chosen folder, previews the frames of the selected one with
 * trim, aspect ratio, framing and crop applied, plays them back, and exports them to MP4 through
 * FFmpeg. RefreshLibrary merges the folder into the bound list, and SelectRecording loads that
 * recording's export settings into _set and copies them into the controls while _loading is set.
 * Control handlers write straight into _set, then either call InvalidateLayout (new render
 * version, empty cache, re-show the frame) or only refresh the summary, and they persist through a
 * debounced save timer. ShowFrame runs one render loop at a time and always ends on the newest
 * request, while a poll timer reloads recordings that are still being painted. Export takes a
 * snapshot of the settings, runs VideoExporter with cancellation, and reruns on the CPU when a GPU
 * encoder fails.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using TimelapseStudio.Core;

namespace TimelapseStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// App-wide settings, loaded once when the window is built: folder, last selection, FFmpeg
    /// path, CPU-only mode and last output folder. Every change here is followed by an explicit
    /// Save call.
    /// </summary>
    private readonly AppSettings _app = AppSettings.Load();
    /// <summary>
    /// Bound to RecList in the constructor; RefreshLibrary merges into this same collection instead
    /// of replacing it, so the binding never has to be reset.
    /// </summary>
    private readonly ObservableCollection<Recording> _recs = [];

    // The current recording + its (unsaved) export settings.
    private Recording? _cur;
    /// <summary>
    /// Edited in place by every option handler and written to disk only through
    /// SaveCurrentSettings; SelectRecording replaces it with the newly selected recording's stored
    /// settings.
    /// </summary>
    private ExportSettings _set = new();
    /// <summary>
    /// Pixel size of the recording's frames, read from the newest frame; it supplies the aspect for
    /// the "original" ratio and drives the upscale warning, and keeps its last value when no frame
    /// can be read.
    /// </summary>
    private (int W, int H) _srcSize = (1920, 1080);

    // ---------- preview state ----------
    private static readonly int[] Resolutions = [720, 1080, 1440, 2160];
    /// <summary>
    /// These lists also act as the allowed values: ApplySettingsToControls shows 1080 or 30 in the
    /// boxes when a stored value is not listed here.
    /// </summary>
    private static readonly int[] FpsOptions = [24, 25, 30, 50, 60];

    /// <summary>
    /// Every event handler returns early until this is set in Loaded, so the ItemsSource and
    /// SelectKey work in the constructor is not taken as user edits.
    /// </summary>
    private bool _ready;          // main window loaded
    /// <summary>
    /// Set while code writes into controls, so the SelectionChanged and ValueChanged handlers can
    /// tell these writes apart from user input and do not save or re-render.
    /// </summary>
    private bool _loading;        // suppress feedback while fields are being filled in
    /// <summary>
    /// _index moves as soon as ShowFrame is called, before its bitmap is ready; _wanted is what the
    /// render loop compares against to know whether a newer frame was asked for while it was
    /// awaiting.
    /// </summary>
    private int _index;           // frame currently shown (0-based, inside Frames)
    private int _wanted = -1;     // frame the newest request asked for
    /// <summary>
    /// Maps a frame index to its render task, finished or still running, so repeated requests for
    /// one frame share a single render; it is replaced wholesale when the layout changes.
    /// </summary>
    private Dictionary<int, Task<BitmapSource?>> _cache = [];
    /// <summary>
    /// True while ShowFrame's render loop is running; later calls only update _wanted and leave the
    /// work to that loop.
    /// </summary>
    private bool _showBusy;
    private int _version;         // bumped whenever the layout changes - stale renders are dropped
    /// <summary>
    /// Set by RenderPreviewAsync on failure and cleared on success; _showingError records that
    /// StageMessage holds an error, so a later good frame clears only that message and not the "no
    /// frames yet" text.
    /// </summary>
    private string? _lastRenderError;
    private bool _showingError;

    /// <summary>
    /// Upper bound for preview renders, kept up to date by Stage_SizeChanged; PreviewLayout never
    /// renders larger than this or than the export size.
    /// </summary>
    private (int W, int H) _stagePx = (1280, 720);   // approx. size of the preview area in device px

    private bool _playing;
    /// <summary>
    /// Counts timer ticks spent on the trim end, so playback and the time readout include the hold
    /// before looping; e.g. a 2 s hold at 30 fps takes 60 ticks.
    /// </summary>
    private int _holdTicks;       // ticks spent showing the last frame during playback
    /// <summary>
    /// Render priority keeps playback ticks close to frame rendering on the dispatcher.
    /// </summary>
    private readonly DispatcherTimer _playTimer = new(DispatcherPriority.Render);

    /// <summary>
    /// Debounces saving: ScheduleSave restarts it on each edit, so settings are written 600 ms
    /// after the last change of a burst, such as a crop drag.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(600),
    };
    /// <summary>
    /// Runs for the life of the window and calls PollLive, which decides by itself whether anything
    /// needs reloading.
    /// </summary>
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Starts at MinValue so the first Activated event after loading always counts as stale.
    /// </summary>
    private DateTime _lastRefresh = DateTime.MinValue;

    // ---------- crop dragging in the preview ----------
    private bool _dragging;
    /// <summary>
    /// Crop values and mouse position at mouse-down; each move is computed from these start values,
    /// so rounding does not build up over a long drag.
    /// </summary>
    private Point _dragStart;
    private double _dragCropX, _dragCropY;
    /// <summary>
    /// How far, in preview pixels, the scaled frame overhangs the output in each axis; a crop
    /// fraction from 0 to 1 slides the frame across this overhang.
    /// </summary>
    private double _dragOverX, _dragOverY;
    /// <summary>
    /// Preview bitmap pixels per device-independent unit of the displayed image, used to turn mouse
    /// movement into bitmap pixels.
    /// </summary>
    private double _dragPxPerDip;

    // ---------- export state ----------
    private string? _ffmpeg;
    /// <summary>
    /// Non-null exactly while an export runs; UpdateEnabled and Window_Closing use it as the
    /// "exporting" flag.
    /// </summary>
    private CancellationTokenSource? _exportCts;
    private string? _lastOutput;

    /// <summary>
    /// Fills the option boxes, wires the timers and window events, and postpones the library scan
    /// and the FFmpeg lookup to Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // Options ---------------------------------------------------------
        FormatBox.ItemsSource = Encoders.Formats.Select(f => new Choice(f.Key, f.Label)).ToList();
        RatioBox.ItemsSource = RatioOption.All.Select(r => new Choice(r.Key, r.Label)).ToList();
        BarsBox.ItemsSource = new List<Choice> { new("black", "Black"), new("white", "White") };
        // Keys are the invariant-culture numbers so ResBox_SelectionChanged can parse them back;
        // any value past the first three gets the 4K label, e.g. 2160.
        ResBox.ItemsSource = Resolutions.Select(r => new Choice(r.ToString(CultureInfo.InvariantCulture), r switch
        {
            720 => "720p (HD)",
            1080 => "1080p (Full HD)",
            1440 => "1440p (2K)",
            _ => "2160p (4K)",
        })).ToList();
        FpsBox.ItemsSource = FpsOptions.Select(f => new Choice(f.ToString(CultureInfo.InvariantCulture), $"{f} fps")).ToList();
        EncoderModeBox.ItemsSource = new List<Choice>
        {
            new("auto", "Auto — use the GPU when available"),
            new("cpu", "CPU only (smallest files, slower)"),
        };
        // Runs before _ready is set, so EncoderModeBox_SelectionChanged ignores the change and
        // does not save it back.
        SelectKey(EncoderModeBox, _app.CpuOnly ? "cpu" : "auto");

        RecList.ItemsSource = _recs;

        // Timers ----------------------------------------------------------
        _playTimer.Tick += PlayTimer_Tick;
        // Stopping first makes the timer fire once per burst of edits rather than every 600 ms.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveCurrentSettings(); };
        _pollTimer.Tick += (_, _) => PollLive();
        _pollTimer.Start();

        PreviewKeyDown += Window_PreviewKeyDown;
        Activated += (_, _) =>
        {
            // Switching back to the window rescans the folder at most once every 2 seconds, which
            // picks up recordings made in the meantime.
            if (_ready && (DateTime.Now - _lastRefresh).TotalSeconds > 2) RefreshLibrary();
        };
        Closing += Window_Closing;

        Loaded += async (_, _) =>
        {
            // Set before RefreshLibrary so the selection it makes reaches
            // RecList_SelectionChanged; FFmpeg is looked for afterwards, so the list shows up
            // first.
            _ready = true;
            RefreshLibrary();
            await InitFfmpegAsync();
        };
    }

    // ===================================================================
    // Recordings library
    // ===================================================================
    private void RefreshLibrary()
    {
        // Rescans the folder and keeps the current recording selected if it is still there, else
        // the last one from earlier sessions, else the first entry.
        _lastRefresh = DateTime.Now;
        var root = _app.RecordingsFolder;
        RootText.Text = string.IsNullOrWhiteSpace(root) ? "No folder chosen yet." : root;

        // The open recording wins; with none open, the path saved from an earlier session is used,
        // and an empty saved path counts as none.
        var keep = _cur?.FolderPath ?? (_app.LastSelected.Length > 0 ? _app.LastSelected : null);
        try { RecordingLibrary.Merge(_recs, root); }
        catch { /* shown by EmptyText */ }
        EmptyText.Visibility = _recs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Paths are compared case-insensitively; when the kept path is gone, the first entry of
        // the list is used.
        var pick = _recs.FirstOrDefault(r => string.Equals(r.FolderPath, keep, StringComparison.OrdinalIgnoreCase))
                   ?? _recs.FirstOrDefault();
        if (pick is null)
        {
            // Going through SelectRecording(null) stops playback and flushes a pending save for
            // the recording that vanished; with nothing open only the placeholder text is updated.
            if (_cur is not null) SelectRecording(null); else ShowNoRecording();
            return;
        }
        if (!ReferenceEquals(pick, _cur))
        {
            if (!ReferenceEquals(RecList.SelectedItem, pick)) RecList.SelectedItem = pick;
            // Setting SelectedItem fires RecList_SelectionChanged, which may already have selected
            // the recording; this second check stops it from being selected twice.
            if (!ReferenceEquals(_cur, pick)) SelectRecording(pick);
        }
        else AfterFramesChanged();
    }

    /// <summary>Opened with a folder path (file association / drag / one already running).</summary>
    public void OpenExternal(string raw)
    {
        // Raises the window, switches the library to the folder of the path given, and selects
        // that recording.
        BringToFront();
        var path = Launch.ParseArgument(raw);
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;

        // A folder holding Recording.MetaFile is one recording and its parent becomes the library
        // root; any other folder is taken as the root itself.
        var isRec = File.Exists(Path.Combine(path, Recording.MetaFile));
        var root = isRec ? Path.GetDirectoryName(path) ?? path : path;
        if (!string.Equals(root, _app.RecordingsFolder, StringComparison.OrdinalIgnoreCase))
        {
            _app.RecordingsFolder = root;
            _app.Save();
        }
        // Stored so that RefreshLibrary's kept path points at it once the open recording is
        // cleared.
        if (isRec) _app.LastSelected = path;
        // RefreshLibrary prefers the open recording, so a different one must be closed first or
        // the requested path would be ignored.
        if (isRec && _cur is not null && !string.Equals(_cur.FolderPath, path, StringComparison.OrdinalIgnoreCase))
            SelectRecording(null);
        RefreshLibrary();
        var hit = _recs.FirstOrDefault(x => string.Equals(x.FolderPath, path, StringComparison.OrdinalIgnoreCase));
        // Setting the list item goes through RecList_SelectionChanged and opens the recording when
        // it is not already open.
        if (hit is not null) RecList.SelectedItem = hit;
    }

    private void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;     // the classic trick for popping a window above the other apps
        Topmost = false;
        Focus();
    }

    private void ChooseRootBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose the recordings folder used by the Photoshop plugin" };
        if (Directory.Exists(_app.RecordingsFolder)) dlg.InitialDirectory = _app.RecordingsFolder;
        if (dlg.ShowDialog(this) != true) return;
        _app.RecordingsFolder = dlg.FolderName;
        _app.Save();
        // Closing the current recording first stops RefreshLibrary from keeping a recording from
        // the old folder; it then falls back to LastSelected or the first entry.
        SelectRecording(null);
        RefreshLibrary();
    }

    private void RefreshBtn_Click(object sender, RoutedEventArgs e) => RefreshLibrary();
    private void ExplorerBtn_Click(object sender, RoutedEventArgs e)
    {
        // Opens the current recording's folder, else the library root when that folder exists.
        var dir = _cur?.FolderPath ?? (Directory.Exists(_app.RecordingsFolder ?? "") ? _app.RecordingsFolder : null);
        if (dir is not null) OpenInExplorer(dir, false);
    }

    private void RecList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events during construction; reselecting the open recording, as RefreshLibrary
        // does, is skipped too.
        if (!_ready) return;
        var pick = RecList.SelectedItem as Recording;
        if (!ReferenceEquals(pick, _cur)) SelectRecording(pick);
    }

    // ===================================================================
    // Select a recording
    // ===================================================================
    private void SelectRecording(Recording? r)
    {
        // Switches the window to another recording, or to none; playback is stopped first because
        // its timer would keep advancing the old index.
        StopPlayback();
        if (_saveTimer.IsEnabled) { _saveTimer.Stop(); SaveCurrentSettings(); }   // flush the previous recording
        // Must come after the flush above, because SaveCurrentSettings writes to whatever _cur
        // points at.
        _cur = r;
        if (r is null)
        {
            ShowNoRecording();
            return;
        }

        _app.LastSelected = r.FolderPath;
        _app.Save();
        _set = r.LoadExportSettings();
        // Read before the controls are filled, so the summary they trigger uses this recording's
        // size.
        UpdateSourceSize();
        ApplySettingsToControls();

        StageMessage.Text = r.Frames.Count == 0 ? "This recording has no frames yet." : "";
        Timeline.Maximum = Math.Max(0, r.Frames.Count - 1);
        // Loading settings is not an edit, so nothing is saved; the cache still has to go because
        // its indices belong to the previous recording.
        InvalidateLayout(save: false);
        ShowFrame(TrimEndIndex());   // a fresh recording is at its final frame - look at that
        UpdateEnabled();
    }

    private void ShowNoRecording()
    {
        // Clears the preview and every readout and shows a hint that depends on whether the
        // library is empty.
        _cur = null;
        PreviewImage.Source = null;
        StageMessage.Text = _recs.Count == 0
            ? "Record a painting with the Photoshop plugin, then choose its recordings folder here."
            : "Choose a recording on the left.";
        Timeline.Maximum = 0;
        TimeText.Text = "";
        FrameText.Text = "";
        TrimRect.Width = 0;
        TrimText.Text = "";
        LengthText.Text = "";
        OutSizeText.Text = UpscaleText.Text = "";
        UpdateEnabled();
    }

    private void UpdateSourceSize()
    {
        // Keeps the previous size when there is no frame to read.
        if (_cur is null || _cur.Frames.Count == 0) return;
        try { _srcSize = FrameRenderer.ReadSize(_cur.Frames[^1]); }
        catch
        {
            // The newest frame might still be half-written - fall back to an older one.
            if (_cur.Frames.Count > 1)
                try { _srcSize = FrameRenderer.ReadSize(_cur.Frames[^2]); } catch { }
        }
    }

    // ===================================================================
    // Live recordings
    // ===================================================================
    private void PollLive()
    {
        // Reloads the open recording from disk and refreshes the view when its frame count or live
        // state changed.
        if (_cur is null || !_ready) return;
        var before = _cur.Frames.Count;
        var wasLive = _cur.IsLive;
        if (!wasLive)
        {
            // Only probe for new frames on idle recordings for a minute before giving up.
            if ((DateTime.Now - _cur.Updated).TotalMinutes > 1) return;
        }
        _cur.Reload();
        // Only a change in frame count or live state leads to a refresh, so quiet polls do not
        // re-render anything.
        if (_cur.Frames.Count != before || wasLive != _cur.IsLive) AfterFramesChanged();
    }

    /// <summary>
    /// Brings the timeline, size, summary and view up to date after the frame list changed.
    /// </summary>
    private void AfterFramesChanged()
    {
        if (_cur is null) return;
        // Evaluated before Maximum grows: e.g. showing frame 99 of 100 when frame 101 arrives,
        // atEnd is true and the view follows to the new end.
        var atEnd = _index >= (int)Timeline.Maximum;
        var oldSize = _srcSize;
        UpdateSourceSize();
        // Changing Maximum can coerce Timeline.Value and raise ValueChanged; the flag keeps that
        // from being treated as scrubbing.
        _loading = true;
        Timeline.Maximum = Math.Max(0, _cur.Frames.Count - 1);
        _loading = false;
        StageMessage.Text = _cur.Frames.Count == 0 ? "This recording has no frames yet." : "";
        // A new frame size changes every placement, so cached renders are thrown away; otherwise
        // only the texts need updating.
        if (oldSize != _srcSize) InvalidateLayout(save: false);
        else UpdateSummary();
        if (atEnd && !_playing) ShowFrame(TrimEndIndex());   // keep following a live painting's end
        UpdateEnabled();
    }

    // ===================================================================
    // Controls -> settings
    // ===================================================================
    private void ApplySettingsToControls()
    {
        // Copies _set into the controls; the guard keeps their change handlers from writing the
        // values back or scheduling a save.
        _loading = true;
        SelectKey(FormatBox, _set.Format);
        // The key passed is the one RatioOption.Find resolves the stored ratio to.
        SelectKey(RatioBox, RatioOption.Find(_set.Ratio).Key);
        FitRadio.IsChecked = _set.Framing == Framing.Fit;
        FillRadio.IsChecked = _set.Framing == Framing.Fill;
        // Any stored value other than "white" shows as black, the same rule ExportLayout uses for
        // the bar colour.
        SelectKey(BarsBox, _set.Bars == "white" ? "white" : "black");
        // Only the box falls back to 1080 or 30 for values not in the lists; _set keeps what was
        // stored.
        SelectKey(ResBox, (Resolutions.Contains(_set.Resolution) ? _set.Resolution : 1080).ToString(CultureInfo.InvariantCulture));
        SelectKey(FpsBox, (FpsOptions.Contains(_set.Fps) ? _set.Fps : 30).ToString(CultureInfo.InvariantCulture));
        // Shown in the user's culture; CommitHold accepts either comma or dot when reading it
        // back.
        HoldBox.Text = _set.HoldSeconds.ToString("0.##", CultureInfo.CurrentCulture);
        _loading = false;

        UpdateFramingVisibility();
        UpdateFormatHint();
        // Not awaited; UpdateEncoderTextAsync drops its own result if the format or mode changed
        // while it was probing.
        UpdateEncoderTextAsync();
    }

    private static void SelectKey(ComboBox box, string key)
    {
        // Selects the choice with the given key, or the first choice when no key matches; it does
        // nothing when the box is not filled with Choice items.
        if (box.ItemsSource is not IEnumerable<Choice> items) return;
        box.SelectedItem = items.FirstOrDefault(c => c.Key == key) ?? items.FirstOrDefault();
    }

    /// <summary>
    /// Null when nothing is selected; the handlers return in that case.
    /// </summary>
    private static string? KeyOf(ComboBox box) => (box.SelectedItem as Choice)?.Key;

    /// <summary>
    /// A ratio option without an aspect keeps the source shape, so framing, bars and crop do not
    /// apply.
    /// </summary>
    private bool IsOriginal => RatioOption.Find(_set.Ratio).Aspect is null;

    private void UpdateFramingVisibility()
    {
        FramingPanel.Visibility = IsOriginal ? Visibility.Collapsed : Visibility.Visible;
        BarsPanel.Visibility = _set.Framing == Framing.Fit ? Visibility.Visible : Visibility.Collapsed;
        CropPanel.Visibility = _set.Framing == Framing.Fill ? Visibility.Visible : Visibility.Collapsed;

        // The drag hint and move cursor appear under the same conditions
        // PreviewImage_MouseLeftButtonDown checks before it starts a crop drag.
        var hint = !IsOriginal && _set.Framing == Framing.Fill && _cur is not null;
        DragHint.Visibility = hint ? Visibility.Visible : Visibility.Collapsed;
        PreviewImage.Cursor = hint ? Cursors.SizeAll : null;
    }

    private void UpdateFormatHint()
    {
        FormatHint.Text = _set.Format == "hq"
            ? "Best image quality, smaller than H.264 for the same quality. Plays in VLC, modern phones, YouTube, Premiere/DaVinci; some older players need an HEVC codec."
            : "Plays everywhere: browsers, phones, Instagram, TikTok, YouTube, X.";
    }

    private void FormatBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Format changes the encoder only, not the preview image, so no re-render happens here,
        // just new hint and encoder texts and a save.
        if (!_ready || _loading || KeyOf(FormatBox) is not { } k) return;
        _set.Format = k;
        UpdateFormatHint();
        UpdateEncoderTextAsync();
        ScheduleSave();
    }

    private void RatioBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _loading || KeyOf(RatioBox) is not { } k) return;
        _set.Ratio = k;
        UpdateFramingVisibility();
        // The ratio changes the output size, so every cached preview is stale.
        InvalidateLayout(save: true);
    }

    private void Framing_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready || _loading) return;
        // Serves both radio buttons and reads the Fill button to decide, so it does not matter
        // which one raised the event.
        _set.Framing = FillRadio.IsChecked == true ? Framing.Fill : Framing.Fit;
        UpdateFramingVisibility();
        InvalidateLayout(save: true);
    }

    private void BarsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _loading || KeyOf(BarsBox) is not { } k) return;
        _set.Bars = k;
        InvalidateLayout(save: true);
    }

    private void CenterCropBtn_Click(object sender, RoutedEventArgs e)
    {
        // 0.5 on both axes centres the crop.
        _set.CropX = _set.CropY = 0.5;
        InvalidateLayout(save: true);
    }

    private void ResBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _loading || KeyOf(ResBox) is not { } k) return;
        // Keys were built from ints with the invariant culture, so parsing them back cannot fail.
        _set.Resolution = int.Parse(k, CultureInfo.InvariantCulture);
        InvalidateLayout(save: true);
    }

    private void FpsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _loading || KeyOf(FpsBox) is not { } k) return;
        _set.Fps = int.Parse(k, CultureInfo.InvariantCulture);
        // A running playback picks up the new rate at once, e.g. 25 fps gives a 40 ms tick.
        if (_playing) _playTimer.Interval = TimeSpan.FromSeconds(1.0 / _set.Fps);
        // Frame rate changes length and hold, not the look of frames, so the cache stays.
        UpdateSummary();
        ScheduleSave();
    }

    private void HoldBox_LostFocus(object sender, RoutedEventArgs e) => CommitHold();
    private void HoldBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        CommitHold();
        // Clearing focus raises LostFocus, which commits again; that second commit sees the
        // normalised text and changes nothing.
        Keyboard.ClearFocus();
    }

    private void CommitHold()
    {
        if (_loading) return;
        // Commas become dots, so "1,5" and "1.5" both read as 1.5; text that does not parse brings
        // back the previous value.
        if (!double.TryParse(HoldBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            v = _set.HoldSeconds;
        // E.g. 1.3 becomes Round(2.6) / 2 = 1.5, and 40 is clamped to 30; midpoints round to even,
        // so 0.75 gives Round(1.5) / 2 = 1.
        v = Math.Clamp(Math.Round(v * 2) / 2, 0, 30);           // snap to half-second steps
        _set.HoldSeconds = v;
        // Writes the normalised value back, so the box shows what will actually be used.
        HoldBox.Text = v.ToString("0.##", CultureInfo.CurrentCulture);
        UpdateSummary();
        // A single-frame recording can be exported only with a hold, so the Export button follows it.
        UpdateEnabled();
        ScheduleSave();
    }

    private void EncoderModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // Encoder mode is an app-wide setting saved right away, unlike the per-recording settings
        // in _set.
        _app.CpuOnly = KeyOf(EncoderModeBox) == "cpu";
        _app.Save();
        UpdateEncoderTextAsync();
    }

    private void ScheduleSave()
    {
        // Without an open recording there is nowhere to save, so edits are not scheduled.
        if (_cur is null) return;
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveCurrentSettings() => _cur?.SaveExportSettings(_set);

    // ===================================================================
    // Output size + frame layout
    // ===================================================================
    private (int W, int H) OutputSize()
    {
        // The "original" ratio uses the source aspect, e.g. 1920 × 1080 gives 1.777…; Math.Max
        // keeps a zero height from dividing by zero.
        var aspect = RatioOption.Find(_set.Ratio).Aspect ?? _srcSize.W / (double)Math.Max(1, _srcSize.H);
        return Geometry.OutputSize(aspect, _set.Resolution);
    }

    private FrameLayout ExportLayout()
    {
        var (ow, oh) = OutputSize();
        // With the original aspect there is nothing to fit or fill, so Fit is used whatever the
        // stored framing says.
        var framing = IsOriginal ? Framing.Fit : _set.Framing;
        uint bars = _set.Bars == "white" ? FrameRenderer.White : FrameRenderer.Black;
        return new FrameLayout(ow, oh, framing, _set.CropX, _set.CropY, bars);
    }

    /// <summary>Same as <see cref="ExportLayout"/> but sized to fit the preview area (for speed).</summary>
    private FrameLayout PreviewLayout()
    {
        var full = ExportLayout();
        // The scale never goes above 1, so the preview is never larger than the export; e.g. a
        // 1920 × 1080 export on a 1280 × 720 stage gives f = 0.667 and a 1280 × 720 render.
        var f = Math.Min(1.0, Math.Min(_stagePx.W / (double)full.OutW, _stagePx.H / (double)full.OutH));
        var w = Math.Max(2, (int)Math.Round(full.OutW * f));
        var h = Math.Max(2, (int)Math.Round(full.OutH * f));
        // Only the size changes; framing, crop and bar colour match the export exactly.
        return full with { OutW = w, OutH = h };
    }

    /// <summary>
    /// Marks all renders as stale: the version bump makes ShowFrame drop results of old requests,
    /// and the new empty cache forces fresh renders at the new layout.
    /// </summary>
    private void InvalidateLayout(bool save = true)
    {
        _version++;
        _cache = [];
        UpdateSummary();
        if (save) ScheduleSave();
        // Re-renders the frame on screen, so changes show up right away.
        if (_cur is not null && _cur.Frames.Count > 0) ShowFrame(_index);
    }

    private void Stage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // Takes 32 DIPs of padding off the stage, converts to device pixels and clamps to 64–1920;
        // e.g. 1000 × 600 DIPs at 150 % gives 1452 × 852.
        var w = (int)Math.Clamp((Stage.ActualWidth - 32) * dpi.DpiScaleX, 64, 1920);
        var h = (int)Math.Clamp((Stage.ActualHeight - 32) * dpi.DpiScaleY, 64, 1920);
        // Resizes under 24 px in both axes are ignored, so dragging the window edge does not
        // re-render on every pixel.
        if (Math.Abs(w - _stagePx.W) < 24 && Math.Abs(h - _stagePx.H) < 24) return;
        _stagePx = (w, h);
        // Before Loaded, only the size is stored.
        if (_ready) InvalidateLayout(save: false);
    }

    // ===================================================================
    // Trim
    // ===================================================================
    private int TrimStartIndex()
    {
        if (_cur is null || _cur.Frames.Count == 0) return 0;
        // Trim points are kept as frame numbers and turned into list indices here, with
        // preferAfter deciding how IndexOfNumber resolves them; no start trim means index 0.
        return _set.TrimStart is { } n ? _cur.IndexOfNumber(n, preferAfter: true) : 0;
    }

    private int TrimEndIndex()
    {
        if (_cur is null || _cur.Frames.Count == 0) return 0;
        // No end trim means the last frame, so the range grows as a live recording adds frames.
        var i = _set.TrimEnd is { } n ? _cur.IndexOfNumber(n, preferAfter: false) : _cur.Frames.Count - 1;
        // The end is never placed before the start.
        return Math.Max(i, TrimStartIndex());
    }

    /// <summary>
    /// Hold length in output frames, e.g. 2.5 s at 30 fps = 75.
    /// </summary>
    private int HoldFrames => (int)Math.Round(_set.HoldSeconds * _set.Fps);

    /// <summary>
    /// Refreshes the length, output size, upscale warning, trim text, trim bar and position readout
    /// from the current settings.
    /// </summary>
    private void UpdateSummary()
    {
        if (_cur is null) return;
        var start = TrimStartIndex();
        var end = TrimEndIndex();
        var kept = _cur.Frames.Count == 0 ? 0 : end - start + 1;
        // E.g. 300 kept frames with a 2 s hold at 30 fps: total = 360 frames and secs = 12, shown
        // as 0:12.0; with no frames the hold is not counted either.
        var total = kept + (kept > 0 ? HoldFrames : 0);
        var secs = total / (double)_set.Fps;

        var (ow, oh) = OutputSize();
        LengthText.Text = $"Video length {FormatTime(secs)} · {total:N0} frames at {_set.Fps} fps";
        OutSizeText.Text = $"Output: {ow} × {oh}";

        // Placement is only used for its scale here, so the crop is taken as centred; the 1.05
        // margin keeps tiny enlargements from raising the warning.
        var place = Geometry.Place(_srcSize.W, _srcSize.H, ow, oh, IsOriginal ? Framing.Fit : _set.Framing, 0.5, 0.5);
        UpscaleText.Text = place.Scale > 1.05
            ? $"The recording is smaller than this ({_srcSize.W} × {_srcSize.H}), so frames are enlarged ×{place.Scale:0.0}. A lower resolution will look just as sharp."
            : "";

        var trimmed = _set.TrimStart is not null || _set.TrimEnd is not null;
        // Indices are shown 1-based, e.g. start index 9 reads as frame 10.
        TrimText.Text = trimmed ? $"Using frames {start + 1:N0}–{end + 1:N0} of {_cur.Frames.Count:N0}" : $"Using all {_cur.Frames.Count:N0} frames";
        UpdateTrimBar();
        UpdatePositionText();
    }

    private void UpdateTrimBar()
    {
        var w = TrimBar.ActualWidth;
        // With fewer than 2 frames maxF would be 0, so the bar is hidden instead of dividing by
        // zero.
        if (_cur is null || _cur.Frames.Count < 2 || w <= 0) { TrimRect.Width = 0; return; }
        const double pad = 5.5;                 // half the thumb width, so the ends line up with the thumb
        var span = Math.Max(1, w - pad * 2);
        var maxF = _cur.Frames.Count - 1;
        // E.g. a bar 211 wide gives span 200; with 101 frames (maxF = 100) and the trim start at
        // index 25, x1 = 5.5 + 50 = 55.5.
        var x1 = pad + span * TrimStartIndex() / maxF;
        var x2 = pad + span * TrimEndIndex() / maxF;
        Canvas.SetLeft(TrimRect, x1);
        TrimRect.Width = Math.Max(2, x2 - x1);
    }

    private void TrimBar_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateTrimBar();

    private void UpdatePositionText()
    {
        if (_cur is null || _cur.Frames.Count == 0)
        {
            TimeText.Text = FrameText.Text = "";
            return;
        }
        var start = TrimStartIndex();
        var end = TrimEndIndex();
        var kept = end - start + 1;
        var total = kept + HoldFrames;
        // Position in the output: frames since the trim start, plus the hold ticks once at or past
        // the end; any index before the start counts as 0. E.g. start 10, end 109, index 109 with
        // 15 hold ticks gives 99 + 15 = 114.
        var outIdx = Math.Clamp(_index, start, end) - start + ((_index >= end) ? _holdTicks : 0);
        TimeText.Text = FormatTime(outIdx / (double)_set.Fps) + " / " + FormatTime(total / (double)_set.Fps);
        // Frames outside the trim can be viewed but are marked so, since they will not be
        // exported.
        var outsideTrim = _index < start || _index > end ? " · outside trim" : "";
        FrameText.Text = $"Frame {_index + 1:N0} of {_cur.Frames.Count:N0}{outsideTrim}";
    }

    private static string FormatTime(double secs)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, secs));
        // E.g. 75.3 s is shown as 1:15.3; an hour or more adds the hours field.
        return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss\.f") : ts.ToString(@"m\:ss\.f");
    }

    private void TrimStartBtn_Click(object sender, RoutedEventArgs e) => SetTrimStart();
    private void TrimEndBtn_Click(object sender, RoutedEventArgs e) => SetTrimEnd();

    private void ClearTrimBtn_Click(object sender, RoutedEventArgs e)
    {
        _set.TrimStart = _set.TrimEnd = null;
        UpdateSummary();
        ScheduleSave();
    }

    private void SetTrimStart()
    {
        if (_cur is null || _cur.Frames.Count == 0) return;
        // Trimming at the very first frame stores null, so the range is not reported as trimmed;
        // an end trim earlier than the new start is dropped so the range stays valid.
        _set.TrimStart = _index == 0 ? null : _cur.FrameNumbers[_index];
        if (_set.TrimEnd is { } en && en < _cur.FrameNumbers[_index]) _set.TrimEnd = null;
        UpdateSummary();
        ScheduleSave();
    }

    private void SetTrimEnd()
    {
        if (_cur is null || _cur.Frames.Count == 0) return;
        // Trimming at the last frame stores null, so the end keeps following new frames of a live
        // recording; a start later than the new end is dropped.
        _set.TrimEnd = _index == _cur.Frames.Count - 1 ? null : _cur.FrameNumbers[_index];
        if (_set.TrimStart is { } s && s > _cur.FrameNumbers[_index]) _set.TrimStart = null;
        UpdateSummary();
        ScheduleSave();
    }

    // ===================================================================
    // Frame display
    // ===================================================================
    private Task<BitmapSource?> GetFrameAsync(int idx)
    {
        // Returns the shared render task for a frame, starting it at the current preview layout if
        // needed.
        if (_cache.TryGetValue(idx, out var t)) return t;
        // Out-of-range indices give a finished null task, which is not cached.
        if (_cur is null || idx < 0 || idx >= _cur.Frames.Count) return Task.FromResult<BitmapSource?>(null);
        var layout = PreviewLayout();
        var path = _cur.Frames[idx];
        t = RenderPreviewAsync(layout, path);
        _cache[idx] = t;
        // Past 72 entries the cache is cut back to a window around the play position.
        if (_cache.Count > 72) TrimCache();
        return t;
    }

    /// <summary>
    /// Renders one preview frame through StaPool.Preview; renders over 3 s are logged, and failures
    /// are logged and turned into a null result with the message kept for ShowFrame.
    /// </summary>
    private async Task<BitmapSource?> RenderPreviewAsync(FrameLayout layout, string path)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            var bmp = await StaPool.Preview.Run(() => FrameRenderer.RenderBitmap(layout, path));
            if (sw.ElapsedMilliseconds > 3000) Log.Info($"Slow preview frame ({sw.ElapsedMilliseconds} ms): {path}");
            _lastRenderError = null;
            return bmp;
        }
        catch (Exception ex)
        {
            Log.Error($"Preview: couldn't render {path} at {layout.OutW}x{layout.OutH}", ex);
            // A null result stays cached for that index until the layout changes or TrimCache
            // removes it.
            _lastRenderError = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    private void TrimCache()
    {
        // Everything near the current play position stays; the rest goes.
        foreach (var k in _cache.Keys.Where(k => k < _index - 4 || k > _index + 40).ToList())
            _cache.Remove(k);
    }

    /// <summary>
    /// Starts renders without awaiting them, stopping at the trim end; e.g. from 11 with count 8
    /// asks for frames 11–18.
    /// </summary>
    private void Prefetch(int from, int count)
    {
        if (_cur is null) return;
        var end = Math.Min(TrimEndIndex(), from + count - 1);
        for (var i = Math.Max(0, from); i <= end; i++) _ = GetFrameAsync(i);
    }

    /// <summary>
    /// Moves to a frame at once (index, slider, readout) and renders in one loop per window. After
    /// each await the loop checks _wanted and _version again and repeats until the last result
    /// matched both, so fast scrubbing renders only the newest frame, and results made for an old
    /// layout are never shown.
    /// </summary>
    private async void ShowFrame(int idx)
    {
        if (_cur is null || _cur.Frames.Count == 0) return;
        idx = Math.Clamp(idx, 0, _cur.Frames.Count - 1);
        _index = idx;
        _wanted = idx;
        // If a caller already holds the guard it is left alone; otherwise it is set while the
        // slider moves, so Timeline_ValueChanged does not call back into ShowFrame.
        if (!_loading)
        {
            _loading = true;
            Timeline.Value = idx;
            _loading = false;
        }
        UpdatePositionText();
        if (_showBusy) return;          // the newest request is picked up by the running loop

        _showBusy = true;
        try
        {
            int want, ver;
            do
            {
                want = _wanted;
                ver = _version;
                var bmp = await GetFrameAsync(want);
                // A result is shown only if the layout did not change while it was rendering.
                if (ver == _version && bmp is not null)
                {
                    PreviewImage.Source = bmp;
                    if (_showingError) { StageMessage.Text = ""; _showingError = false; }
                }
                else if (ver == _version && bmp is null && _lastRenderError is not null)
                {
                    PreviewImage.Source = null;
                    StageMessage.Text = $"Couldn't show frame {want + 1}.\n{_lastRenderError}\n\nDetails are in {Log.FilePath}";
                    _showingError = true;
                }
            } while (_wanted != want || ver != _version);
        }
        finally { _showBusy = false; }
    }

    private void Timeline_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Runs only for user scrubbing; moving by hand resets the hold count.
        if (!_ready || _loading || _cur is null) return;
        _holdTicks = 0;
        ShowFrame((int)Math.Round(e.NewValue));
    }

    // ===================================================================
    // Playback
    // ===================================================================
    private void PlayBtn_Click(object sender, RoutedEventArgs e) => TogglePlay();

    /// <summary>
    /// Starts or pauses playback; starting outside the trim range, or at or past its end, first
    /// jumps back to the trim start.
    /// </summary>
    private void TogglePlay()
    {
        if (_playing) { StopPlayback(); return; }
        if (_cur is null || _cur.Frames.Count == 0) return;
        var start = TrimStartIndex();
        var end = TrimEndIndex();
        if (_index >= end || _index < start) { _holdTicks = 0; ShowFrame(start); }
        _playing = true;
        PlayBtn.Content = "❚❚  Pause";
        // One tick per output frame, e.g. 30 fps gives 33.3 ms.
        _playTimer.Interval = TimeSpan.FromSeconds(1.0 / _set.Fps);
        _playTimer.Start();
        Prefetch(_index + 1, 8);
    }

    private void StopPlayback()
    {
        _playing = false;
        _playTimer.Stop();
        _holdTicks = 0;
        PlayBtn.Content = "▶  Play";
    }

    private void PlayTimer_Tick(object? sender, EventArgs e)
    {
        if (!_playing || _cur is null) return;
        // Advances one frame per tick; at the trim end it counts hold ticks and then loops to the
        // trim start, warming the cache 8 frames ahead.
        if (_showBusy) return;          // skip a beat rather than queueing render requests
        var start = TrimStartIndex();
        var end = TrimEndIndex();
        if (_index >= end)
        {
            // The last frame stays on screen for HoldFrames ticks, matching the hold the export
            // adds.
            if (_holdTicks < HoldFrames) { _holdTicks++; UpdatePositionText(); return; }
            _holdTicks = 0;
            ShowFrame(start);                       // loop
            Prefetch(start + 1, 8);
            return;
        }
        // Math.Max makes playback that is sitting before the trim start jump to it.
        var next = Math.Max(_index + 1, start);
        ShowFrame(next);
        Prefetch(next + 1, 8);
    }

    private void ToStartBtn_Click(object sender, RoutedEventArgs e) { _holdTicks = 0; ShowFrame(TrimStartIndex()); }
    private void ToEndBtn_Click(object sender, RoutedEventArgs e) { _holdTicks = 0; ShowFrame(TrimEndIndex()); }
    /// <summary>
    /// Stepping by one frame stops playback, so the timer does not move the frame away again.
    /// </summary>
    private void PrevBtn_Click(object sender, RoutedEventArgs e) { StopPlayback(); ShowFrame(_index - 1); }
    private void NextBtn_Click(object sender, RoutedEventArgs e) { StopPlayback(); ShowFrame(_index + 1); }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox || _cur is null) return;     // let the hold-time box type freely
        // Only unmodified keys are handled, so shortcuts with Ctrl, Alt or Shift go on to the rest
        // of the window.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        switch (e.Key)
        {
            case Key.Space: TogglePlay(); break;
            case Key.Left: StopPlayback(); ShowFrame(_index - 1); break;
            case Key.Right: StopPlayback(); ShowFrame(_index + 1); break;
            case Key.Home: _holdTicks = 0; ShowFrame(TrimStartIndex()); break;
            case Key.End: _holdTicks = 0; ShowFrame(TrimEndIndex()); break;
            case Key.I: SetTrimStart(); break;
            case Key.O: SetTrimEnd(); break;
            default: return;
        }
        // Marking the key handled stops, for example, Space from also clicking the focused button.
        e.Handled = true;
    }

    // ===================================================================
    // Dragging the crop
    // ===================================================================
    private void PreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A crop drag works only with Fill framing, a non-original ratio and a rendered image, the
        // cases where the frame overhangs the output.
        if (_cur is null || IsOriginal || _set.Framing != Framing.Fill || PreviewImage.Source is not BitmapSource src) return;
        if (_index < 0 || _index >= _cur.Frames.Count) return;
        (int W, int H) fs;
        // The size comes from the frame on screen; if it cannot be read, no drag starts.
        try { fs = FrameRenderer.ReadSize(_cur.Frames[_index]); } catch { return; }

        var layout = PreviewLayout();
        var p = Geometry.Place(fs.W, fs.H, layout.OutW, layout.OutH, Framing.Fill, _set.CropX, _set.CropY);
        // Overhang is the drawn size minus the output size; e.g. if Place draws a 1280 × 720 frame
        // into a 720 × 720 preview, the X overhang is 560 and the Y overhang 0.
        _dragOverX = p.DrawW - layout.OutW;
        _dragOverY = p.DrawH - layout.OutH;
        var viewW = PreviewImage.ActualWidth;
        // Falls back to 1 when the image has not been measured yet.
        _dragPxPerDip = viewW > 0 ? src.PixelWidth / viewW : 1;
        _dragStart = e.GetPosition(PreviewImage);
        _dragCropX = _set.CropX;
        _dragCropY = _set.CropY;
        _dragging = true;
        // Capturing keeps move and up events coming even when the pointer leaves the image.
        PreviewImage.CaptureMouse();
        e.Handled = true;
    }

    private void PreviewImage_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var p = e.GetPosition(PreviewImage);
        var dx = (p.X - _dragStart.X) * _dragPxPerDip;
        var dy = (p.Y - _dragStart.Y) * _dragPxPerDip;
        // Dragging right moves the picture right, so the crop fraction goes down; e.g. an overhang
        // of 560 and a 56 px drag from 0.5 gives 0.4. An axis without overhang keeps its value.
        var x = _dragOverX > 0 ? Math.Clamp(_dragCropX - dx / _dragOverX, 0, 1) : _set.CropX;
        var y = _dragOverY > 0 ? Math.Clamp(_dragCropY - dy / _dragOverY, 0, 1) : _set.CropY;
        // Moves smaller than 0.0005 in both axes are ignored, so tiny mouse jitter does not
        // re-render.
        if (Math.Abs(x - _set.CropX) < 0.0005 && Math.Abs(y - _set.CropY) < 0.0005) return;
        _set.CropX = x;
        _set.CropY = y;
        // Each accepted move re-renders the preview; the debounced save writes once the drag
        // settles.
        InvalidateLayout(save: true);
    }

    private void PreviewImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        PreviewImage.ReleaseMouseCapture();
    }

    // ===================================================================
    // FFmpeg
    // ===================================================================
    private async Task InitFfmpegAsync()
    {
        FfmpegText.Text = "Looking for FFmpeg…";
        FfmpegActions.Visibility = Visibility.Collapsed;
        // Runs off the UI thread; a path is used only after WorksAsync also accepted it.
        var path = await Task.Run(() => FfmpegManager.Locate(_app.FfmpegPath));
        var ok = path is not null && await FfmpegManager.WorksAsync(path);
        if (ok)
        {
            _ffmpeg = path;
            FfmpegText.Text = "FFmpeg: " + path;
            FfmpegActions.Visibility = Visibility.Collapsed;
        }
        else
        {
            _ffmpeg = null;
            FfmpegText.Text = "FFmpeg is needed to export videos (free, about 100 MB). Download it here, or point to an ffmpeg.exe you already have.";
            FfmpegActions.Visibility = Visibility.Visible;
        }
        UpdateEnabled();
        // Runs after _ffmpeg is set, since the encoder probe needs it.
        await UpdateEncoderTextAsync();
    }

    private async Task UpdateEncoderTextAsync()
    {
        if (_ffmpeg is null) { EncoderText.Text = ""; return; }
        // Values are captured before the await, so the check below can tell whether they changed
        // during the probe.
        var format = _set.Format;
        var cpuOnly = _app.CpuOnly;
        EncoderText.Text = "Checking encoders…";
        var enc = await Encoders.PickAsync(_ffmpeg, format, cpuOnly);
        // If the format or the encoder mode changed while probing, this result is dropped so a
        // slower, older probe cannot overwrite the newer text.
        if (format == _set.Format && cpuOnly == _app.CpuOnly) EncoderText.Text = "Will encode with: " + enc.Label;
    }

    private async void DownloadFfmpegBtn_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled until the download ends, so a second download or a locate
        // cannot run alongside it; progress only updates the status text.
        DownloadFfmpegBtn.IsEnabled = LocateFfmpegBtn.IsEnabled = false;
        var progress = new Progress<(double fraction, string status)>(p => FfmpegText.Text = p.status);
        try
        {
            var dest = await FfmpegManager.DownloadAsync(progress);
            // The downloaded path is saved and then checked again through InitFfmpegAsync.
            _app.FfmpegPath = dest;
            _app.Save();
            await InitFfmpegAsync();
        }
        catch (Exception ex)
        {
            FfmpegText.Text = ex.Message + " You can also download FFmpeg yourself (ffmpeg.org) and use “Locate ffmpeg.exe…”.";
        }
        finally { DownloadFfmpegBtn.IsEnabled = LocateFfmpegBtn.IsEnabled = true; }
    }

    private async void LocateFfmpegBtn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Locate ffmpeg.exe", Filter = "ffmpeg.exe|ffmpeg.exe|Programs|*.exe" };
        if (dlg.ShowDialog(this) != true) return;
        // Saved before being verified; InitFfmpegAsync decides whether it can be used.
        _app.FfmpegPath = dlg.FileName;
        _app.Save();
        await InitFfmpegAsync();
    }

    private void UpdateEnabled()
    {
        // Export needs frames, FFmpeg, no export running, and either two or more frames or a hold;
        // e.g. one frame with a 0.5 s hold at 30 fps has 15 hold frames and can be exported.
        var hasRec = _cur is not null && _cur.Frames.Count > 0;
        var exporting = _exportCts is not null;
        ExportBtn.IsEnabled = hasRec && _ffmpeg is not null && !exporting && (_cur!.Frames.Count >= 2 || HoldFrames > 0);

        foreach (var b in new[] { PlayBtn, PrevBtn, NextBtn, ToStartBtn, ToEndBtn, TrimStartBtn, TrimEndBtn, ClearTrimBtn })
            b.IsEnabled = hasRec;
        Timeline.IsEnabled = hasRec;
        ExportPanel.IsEnabled = true;
        // Options are locked during an export, so the snapshot it took stays in line with what the
        // controls show.
        FormatBox.IsEnabled = RatioBox.IsEnabled = ResBox.IsEnabled = !exporting;
        FpsBox.IsEnabled = HoldBox.IsEnabled = !exporting;
        FramingPanel.IsEnabled = EncoderModeBox.IsEnabled = !exporting;
    }

    // ===================================================================
    // Export
    // ===================================================================
    private string DefaultFileName()
    {
        // Characters not allowed in file names become underscores and the extension is removed,
        // e.g. "My: Art.psd" turns into "My_ Art".
        var safeDoc = string.Join("_", (_cur?.DocName ?? "Timelapse").Split(Path.GetInvalidFileNameChars()));
        safeDoc = Path.GetFileNameWithoutExtension(safeDoc);
        // A colon in the ratio key becomes "x", and "original" is used when the ratio keeps the
        // source aspect.
        var r = IsOriginal ? "original" : _set.Ratio.Replace(':', 'x');
        var fmt = _set.Format == "hq" ? "HQ" : "web";
        return $"{safeDoc}_timelapse_{r}_{_set.Resolution}p_{fmt}.mp4";
    }

    private async void ExportBtn_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while another export runs or when FFmpeg is missing.
        if (_cur is null || _ffmpeg is null || _exportCts is not null) return;
        // Commits hold text still being edited, so a value typed but not yet confirmed is used.
        CommitHold();
        StopPlayback();
        _cur.Reload();                       // include the very latest painted frames
        if (_cur.Frames.Count == 0) return;

        // Starts in the last output folder, or the user's Videos folder when that folder no longer
        // exists.
        var initial = Directory.Exists(_app.LastOutputFolder) ? _app.LastOutputFolder! : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        var dlg = new SaveFileDialog
        {
            Title = "Export timelapse video",
            Filter = "MP4 video (*.mp4)|*.mp4",
            DefaultExt = ".mp4",
            AddExtension = true,
            FileName = DefaultFileName(),
            InitialDirectory = initial,
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) != true) return;
        var output = dlg.FileName;
        _app.LastOutputFolder = Path.GetDirectoryName(output) ?? "";
        _app.Save();

        var start = TrimStartIndex();
        var end = TrimEndIndex();
        // Snapshot of the trimmed frame range at this moment; frames painted later are not
        // included.
        var frames = _cur.Frames.Skip(start).Take(end - start + 1).ToList();
        var layout = ExportLayout();
        var fps = _set.Fps;
        var format = _set.Format;

        // Set before UpdateEnabled, which reads it to lock the controls.
        _exportCts = new CancellationTokenSource();
        var ct = _exportCts.Token;
        ExportProgress.Value = 0;
        ExportProgress.Visibility = Visibility.Visible;
        CancelBtn.Visibility = Visibility.Visible;
        OpenOutputBtn.Visibility = Visibility.Collapsed;
        UpdateEnabled();

        // Progress<T> made on the UI thread posts its callbacks back to it, so the controls can be
        // updated from there.
        var progress = new Progress<(double fraction, string status)>(p =>
        {
            ExportProgress.Value = p.fraction * 100;
            ExportStatus.Text = p.status;
        });
        var sw = Stopwatch.StartNew();
        try
        {
            ExportStatus.Text = "Choosing encoder…";
            var enc = await Encoders.PickAsync(_ffmpeg, format, _app.CpuOnly);
            // HoldFrames is evaluated once here from the committed hold.
            var job = new ExportJob(_ffmpeg, frames, layout, fps, HoldFrames, enc, output);
            try
            {
                await VideoExporter.RunAsync(job, progress, ct);
            }
            catch (EncoderFailedException) when (enc.Gpu)
            {
                // A GPU encoder can open fine and still fail partway on pixel formats or drivers.
                Encoders.ForgetProbe(enc);
                enc = Encoders.Cpu(format);
                ExportStatus.Text = "The GPU encoder failed — retrying on the CPU…";
                await VideoExporter.RunAsync(job with { Encoder = enc }, progress, ct);
                // Not awaited; it refreshes the encoder line after the fallback.
                UpdateEncoderTextAsync();
            }
            ExportProgress.Value = 100;
            // Size is 0 if the file is not there.
            var size = File.Exists(output) ? new FileInfo(output).Length : 0;
            ExportStatus.Text = $"Saved {Path.GetFileName(output)} ({Recording.FormatBytes(size)}) in {sw.Elapsed:m\\:ss} · {enc.Label}";
            _lastOutput = output;
            OpenOutputBtn.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
            ExportStatus.Text = "Export cancelled.";
        }
        catch (Exception ex)
        {
            ExportStatus.Text = "Export failed: " + ex.Message;
        }
        finally
        {
            _exportCts.Dispose();
            _exportCts = null;
            CancelBtn.Visibility = Visibility.Collapsed;
            // The progress bar stays visible only after a successful export.
            ExportProgress.Visibility = OpenOutputBtn.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            UpdateEnabled();
        }
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        // The status shows right away; the export handler later replaces it with "Export
        // cancelled." or the actual outcome.
        _exportCts?.Cancel();
        ExportStatus.Text = "Cancelling…";
    }

    private void OpenOutputBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_lastOutput is not null && File.Exists(_lastOutput)) OpenInExplorer(_lastOutput, select: true);
    }

    /// <summary>
    /// The /select switch opens the folder with the file highlighted; paths are quoted so spaces
    /// survive.
    /// </summary>
    private static void OpenInExplorer(string path, bool select)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = true,
                Arguments = select ? $"/select,\"{path}\"" : $"\"{path}\"",
            });
        }
        catch { /* best effort */ }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A running export is cancelled only after the user agrees; answering No keeps the window
        // open.
        if (_exportCts is not null)
        {
            if (MessageBox.Show(this, "An export is still running. Cancel it and quit?", "Timelapse Studio",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _exportCts.Cancel();
        }
        // Stops the debounce timer and writes any pending recording settings and the app settings
        // before the window goes.
        _saveTimer.Stop();
        SaveCurrentSettings();
        _app.Save();
    }
}
