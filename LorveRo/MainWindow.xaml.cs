using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorveRo.Audio;
using LorveRo.Controls;
using LorveRo.Library;
using LorveRo.Licensing;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo;

/// <summary>
/// Cửa sổ karaoke một trang: thanh trên, thẻ Đang kêu, Kho nhạc, Hàng chờ và dải Hiệu ứng.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Thời gian còn được hoàn tác sau khi xóa (mili giây).</summary>
    private const int UndoMs = 10000;

    /// <summary>Lần xóa vừa rồi, nằm trong bộ nhớ chờ hết giờ rồi mới bỏ hẳn.</summary>
    private PendingDelete _pendingDel;

    private Action _onModalClose;

    private SegGroup _setFade, _setXf, _setFxFade, _setEx;
    private TextBlock _exText;
    private StackPanel _exAskBar;
    private ComboBox _devBox;
    private bool? _exAsk;
    private bool _devFilling;

    private PlUndo _plUndo;
    private bool _fxLoading;

    private const string PickAdd = "LorveRo.PickAdd";
    private const string PickRemove = "LorveRo.PickRemove";
    private const string PickMove = "LorveRo.PickMove";
    private GroupEd _ged;

    private const string GroupsKv = "nhom";

    private double _escGuard, _typeGuard;
    private System.Windows.Threading.DispatcherTimer _escHold, _keyHold;
    private Key _keyHoldKey;
    private Action _keyHoldTap;
    private bool _keyHoldFired;
    private bool _enterExtended;

    private const int TileMax = 18;
    private const string TrackDrag = "LorveRo.Track";

    private const string AudioFilter =
        "Nhạc và video|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.wma;*.mp4;*.m4v;*.mov;*.mkv;*.avi;*.wmv;*.3gp|Tất cả|*.*";

    /// <summary>Bài đang sửa trong mặt sửa, null nghĩa là không có mặt sửa mở.</summary>
    private Track _editItem;
    private string _iDrag;
    private SegGroup _iWarn;
    private TextBox _iFi, _iFo;
    private Slider _iVol;
    private TextBlock _iVolV, _iLoudT;
    private CheckBox _iLoud;
    private bool _iFilling;

    private const string Author = "Hoàng Nam | Demo Karaoke";
    private const string ZaloPhone = "0900000000";
    private const string ZaloName = "Trần An";
    private const string TikTokName = "@demoaudio";
    private const string ZaloUrl = "https://zalo.me/0900000000";
    private const string TikTokUrl = "https://www.tiktok.com/@demoaudio";
    private const string Price = "100.000đ";

    private LicenseManager _lic;
    private bool _lockShown;
    private bool _licDev;
    private TextBlock _licSetText;

    private double _duckVisual;
    private readonly AudioEngine _engine;
    private readonly PlayerController C;
    private readonly LibraryStore _store;
    private readonly MusicLibrary _lib;
    private readonly Settings _set;
    private readonly SourceWatcher _src;
    private readonly DispatcherTimer _timer;
    private readonly TipHost _tips;
    private readonly string[] _args;
    private int _sel;

    /// <summary>
    /// Dựng cửa sổ: kho, tùy chỉnh, máy phát, các phần giao diện, nhịp 33 ms. Output mở khi cửa sổ
    /// đã hiện, trừ khi bản quyền đang khóa (khi đó hiện màn bản quyền).
    /// </summary>
    public MainWindow(string[] args)
    {
        _args = args;
        // File mở từ Explorer lúc khởi động: nạp sau khi cửa sổ đã hiện.
        _startupFile = args.FirstOrDefault(System.IO.File.Exists);
        InitializeComponent();

        AppPaths.Ensure();
        _set = Settings.Load();
        _store = LibraryStore.Open(AppPaths.Database);
        _lib = new MusicLibrary(_store, new DispatcherSynchronizationContext(Dispatcher));
        _engine = AudioEngine.Create();
        C = new PlayerController(_engine)
        {
            Xfade = _set.Xfade,
            FxFade = _set.FxFade,
            FadeLen = _set.FadeLen,
            AutoQueue = _set.AutoQueue,
            LoopQueue = _set.QueueLoop,
        };
        C.SetAutoLoud(_set.AutoLoud);
        C.SetRemovePlayed(_set.QueueRemovePlayed);
        _src = new SourceWatcher(_set);
        _tips = new TipHost(this, Root, () => new FrameworkElement[] { ToastBar, WarnPop, MenuBox });

        C.Toast += (msg, kind) => ShowToast(msg, kind);
        C.Changed += () => _needRender = true;
        C.GoDenied += DenyGo;
        C.GoPressed += FlashNext;
        // Dừng hết thì bỏ luôn phím đang giữ (⌫ giữ nửa giây sẽ phát lại bài vừa tắt).
        C.PanicPressed += () => { EndKeyHold(false); StopEscHold(); };
        _lib.Updated += RelinkMissing;
        _lib.AnalysisProgress += UpdateImpProgress;
        // Hai sự kiện của SourceWatcher đến từ luồng nền. Bài mới ở thư mục theo dõi tự vào kho,
        // như lúc thêm thư mục: chip và dòng đang chọn giữ nguyên.
        _src.SourcesChanged += () => Dispatcher.BeginInvoke(UpdateBadge);
        _src.WatchedFileReady += (folder, file) => Dispatcher.BeginInvoke(() =>
            _lib.ImportAsync(new[] { file }, new MusicLibrary.ImportOptions { WatchRoot = folder }));

        InitLicense();
        WireInput();
        WireLibrary();
        BuildFxGrid();
        RestoreFx();
        BuildMaster();
        BuildSettings();
        BuildItemEditor();
        BuildStatusKeys();
        RestoreSession();
        RelinkMissing();
        // Dò bài mất file từ lần trước: có thì kho hiện THIẾU FILE, menu ⋯ có mục tìm bài thiếu file.
        _ = _lib.CheckMissingAsync();
        UpdateImpProgress();

        AutoQueueBox.IsChecked = C.AutoQueue;
        QLoopBox.IsChecked = C.LoopQueue;
        QRemovePlayedBox.IsChecked = C.RemovePlayed;
        QLoopBox.Click += (_, _) => { C.LoopQueue = _set.QueueLoop = QLoopBox.IsChecked == true; _set.Save(); _needRender = true; };
        QRemovePlayedBox.Click += (_, _) => { C.SetRemovePlayed(_set.QueueRemovePlayed = QRemovePlayedBox.IsChecked == true); _set.Save(); };
        BtnPrev.Click += (_, _) => C.PrevTrack();
        BtnNext.Click += (_, _) => C.Go(false);
        BtnBack.Click += (_, _) => C.SeekBy(-10);
        BtnFwd.Click += (_, _) => C.SeekBy(10);
        BtnLoop.Click += (_, _) => C.ToggleLoop();
        BtnPanic.Click += (_, _) => C.Panic();
        BtnUndo.Click += (_, _) => C.ResumeCut();
        BtnCancelFade.Click += (_, _) => C.CancelUserFade();

        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) =>
        {
            _tickCount++;
            C.Tick();
            UpdateMeters();
            UpdateNow();
            UpdateGo();
            UpdateTransport();
            UpdateFx();
            UpdateRowProgress();
            UpdateToast();
            UpdateBadge();
            if (_editItem != null) DrawItemWave();
            if (_needRender) { _needRender = false; RenderAll(); }
            // Khoảng một giây một lần; SaveSession bỏ qua khi không có gì đổi. Flush ghi các bài đã sửa
            // (_lib.Save chỉ đánh dấu) xuống kho.
            if (_tickCount % 30 == 0) { SaveSession(); _lib.Flush(); }
            // Output mất giữa chừng (rút dây) hoặc chưa mở được: báo rồi tự thử mở lại, 3 giây một lần.
            if (_wantDevice != null && !_outputBusy && _engine.Status.State != OutputState.Running && C.NowMs - _lastRetry > 3000)
            {
                _lastRetry = C.NowMs;
                if (!C.JackLost) ShowOutputFailed();
                _ = ReopenOutputAsync();
            }
            // Bản quyền kiểm lại mỗi giờ: hết hạn giữa chừng thì khóa như lúc mở: tắt hết tiếng,
            // đóng Output và không thử mở lại (Unlock mở lại), rồi hiện màn bản quyền.
            if (_tickCount % 108_000 == 0)
            {
                _lic.Refresh(DateTimeOffset.Now);
                UpdateLicensePill();
                if (_lic.Status.Locked && !_lockShown) { C.Panic(); _engine.CloseOutput(); _wantDevice = null!; ShowLicense(); }
            }
        };
        _needRender = true;
        _timer.Start();
        // Giữ máy và màn hình không ngủ khi phần mềm đang mở.
        SetThreadExecutionState(EsContinuous | EsSystem | EsDisplay);

        Loaded += async (_, _) =>
        {
            Root.Focus();
            _src.Start();
            if (_lic.Status.Locked) ShowLicense();
            else await StartAudioAsync();
            if (_startupFile != null) OpenExternalFile(_startupFile);
        };
    }

    /// <summary>Chip đang chọn ở kho nhạc ("all", "fav", "new", "none" hoặc khóa nhóm) và nút của từng chip.</summary>
    private string _chip = "all";
    private readonly Dictionary<string, Button> _chipButtons = new();
    /// <summary>Các bài kho nhạc đang hiện, theo ô tìm và chip.</summary>
    private List<Track> _view = [];
    private readonly FxView[] _fxViews = new FxView[9];
    /// <summary>Lần cuối hiện nhắc gõ ngoài ô tìm (mili giây, theo C.NowMs).</summary>
    private double _hintAt;
    // Khóa của lần vẽ trước: chỉ vẽ lại khi đổi.
    private string? _lastNowKey, _lastSession, _queueKey;
    /// <summary>Mức và đỉnh của đồng hồ trái, phải.</summary>
    private readonly double[] _lvl = new double[2], _peak = new double[2];
    /// <summary>Đặt true khi kho, hàng chờ cần vẽ lại ở nhịp sau.</summary>
    private bool _needRender;

    private MainWindow.Scrub _scrub;
    private bool? _goReady;
    private bool _lastJackLost;
    private DispatcherTimer _panicTimer;
    private double _panicStart;
    private bool _outputBusy;
    private bool _tempOut;
    private int _lastDevEvents;
    private double _lastRetry;
    private int _lastRate;
    private string _wantDevice;
    private double _toastUntil;
    private double _warnUntil;
    private bool _confirmedExit;
    private int _tickCount;
    private string _startupFile;
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystem = 1;
    private const uint EsDisplay = 2;
    private bool _narrow;
    private WindowState _beforeFull;
    private bool _full;
    private Action _toastClick;

    /// <summary>
    /// StrCmpLogicalW compares digit runs by number, so "2" sorts before "10".
    /// </summary>
    [DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string left, string right);

    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    private static extern uint SetThreadExecutionState(uint flags);

    private void StartPending(PendingDelete p)
    {
        // An earlier delete becomes final here, before its ten seconds are up. Only one delete can
        // be undone at a time.
        CommitPendingDelete();
        _pendingDel = p;
        // The timer fires once. CommitPendingDelete stops it, so it never ticks again.
        p.Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(UndoMs) };
        p.Timer.Tick += (_, _) => CommitPendingDelete();
        p.Timer.Start();
    }

    private void CommitPendingDelete()
    {
        var p = _pendingDel;
        if (p == null) return;
        // The field is cleared before any work is done, so a second call (timer tick, undo, or a
        // newer delete) returns early. Each delete is committed or undone at most once.
        _pendingDel = null;
        p.Timer?.Stop();
        if (p.Tracks.Count > 0)
            _lib.Delete(p.Tracks);
        if (p.Fx.Count > 0)
        {
            // Effect samples were kept loaded for undo and are freed only now. Zero means no
            // sample was loaded.
            foreach (var (_, _, _, _, _, sample) in p.Fx)
                if (sample != 0) _engine.FreeSample(sample);
            // Null paths drop out through OfType, and files still in use are skipped in
            // DeleteUnusedFxFiles.
            DeleteUnusedFxFiles(p.Fx.Select(f => f.File).OfType<string>());
        }
    }

    private void UndoPendingDelete()
    {
        var p = _pendingDel;
        if (p == null) return;
        _pendingDel = null;
        p.Timer?.Stop();
        // Only tracks that Reattach reports as back are put into the queue or the pick.
        var back = _lib.Reattach(p.Tracks);
        // Positions are restored in ascending order so each insert lands at its old index.
        // Example: removing 1 and 3 from [a,b,c,d,e] leaves [a,c,e]; b goes in at 1, then d at 3,
        // giving [a,b,c,d,e]. Math.Min clamps the index when the queue has shrunk since the
        // delete.
        foreach (var (pos, t) in p.QueuePos.OrderBy(x => x.Index))
        {
            if (back.Contains(t) && !C.Queue.Contains(t))
                C.InsertQueue(Math.Min(pos, C.Queue.Count), t);
        }
        // A pick made after the delete is kept, not replaced.
        if (p.Pick is not null && C.Pick is null && back.Contains(p.Pick))
            C.SetPick(p.Pick);

        int fxBack = 0;
        foreach (var (idx, name, color, path, dur, sample) in p.Fx)
        {
            var slot = C.Fx[idx];
            // A slot filled again after the delete keeps its new effect.
            if (!slot.Empty)
            {
                // Phím đã có hiệu ứng mới thế chỗ: bỏ mẫu cũ.
                if (sample != 0) _engine.FreeSample(sample);
            }
            else
            {
                slot.Name = name;
                slot.Color = color;
                slot.FilePath = path;
                slot.Dur = dur;
                slot.Sample = sample;
                fxBack++;
            }
        }
        if (fxBack > 0)
        {
            SaveFx();
            UpdateFxLabels();
        }
        _needRender = true;

        var parts = new List<string>();
        if (back.Count > 0) parts.Add(back.Count + " bài");
        if (fxBack > 0) parts.Add(fxBack + " hiệu ứng");
        // The toast reports only what actually came back, and warns when nothing could be
        // restored.
        ShowToast(parts.Count > 0
                ? "Đã lấy lại " + string.Join(", ", parts)
                : "Không lấy lại được: đã có bài, hiệu ứng mới thế chỗ",
            parts.Count > 0 ? ToastKind.Ok : ToastKind.Warn);
    }

    /// <summary>
    /// The dialog closes before ok runs, so ok runs with no modal open.
    /// </summary>
    private void ConfirmDelete(string title, string body, string okText, Action ok)
    {
        var head = Ui.T(title, 17, "Ink", FontWeights.Bold, false, true);
        head.Margin = new Thickness(0, 0, 0, 10);
        var text = Ui.T(body, 14, "Ink2", null, false, true);
        var okBtn = Ui.Btn("Danger", okText, () =>
        {
            CloseModal();
            ok();
        }, null);
        var row = Ui.Row(8, new UIElement[] { Ui.Secondary("Hủy", CloseModal), okBtn });
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 18, 0, 0);
        ShowModal(Ui.Col(new UIElement[] { head, text, row }), 540, null);
    }

    private void TrackMenu(Track t, FrameworkElement anchor)
    {
        // Names longer than 40 characters become 39 characters plus an ellipsis, 40 in all.
        string head = t.Name.Length > 40 ? t.Name.Substring(0, 39) + "…" : t.Name;
        var items = new List<MenuEntry>
        {
            new MenuEntry("Sửa bài", () => OpenItemEd(t), "pencil", false),
            new MenuEntry("Xếp vào hàng chờ", () => C.Enqueue(t), "list-plus", false),
            new MenuEntry("Nhóm…", () => TrackGroupMenu(t, anchor), "folder", false),
        };
        // Removal from a group is offered only while a group chip is active and the track carries
        // that group's tag.
        var g = FindGroup(_chip);
        if (g is not null && t.Tags.Contains(g.Key))
            items.Add(new MenuEntry("Bỏ khỏi nhóm " + g.Name, () => RemoveFromGroup(t, g.Key), "x", false));
        items.Add(new MenuEntry("Xóa khỏi kho nhạc…", () => AskDeleteTrack(t), "trash", true));
        ShowMenu(anchor, head.ToUpperInvariant(), items);
    }

    private void OnItemDelete(object s, RoutedEventArgs e)
    {
        if (_editItem is not null)
            AskDeleteTrack(_editItem);
    }

    private void AskDeleteTrack(Track t)
    {
        // This check is repeated in DeleteTracks, because the track may start playing while the
        // dialog is open.
        if (C.IsSounding(t))
        {
            ShowToast("“" + t.Name + "” đang phát: tắt bài rồi mới xóa được", ToastKind.Warn);
            return;
        }
        var lines = new List<string>
        {
            "Bài mất khỏi kho nhạc cùng mọi chỉnh sửa riêng (đoạn phát, fade, âm lượng, ghi chú). Nhầm thì bấm Hoàn tác trong 10 giây."
        };
        int qi = C.Queue.IndexOf(t);
        if (qi >= 0)
            lines.Add("Bài đang ở hàng chờ, thứ " + (qi + 1) + ": sẽ bị bỏ khỏi hàng chờ.");
        lines.Add(AppPaths.IsInside(t.FilePath, AppPaths.MusicDir)
            ? "File nhạc phần mềm đã chép vào thư mục của nó cũng bị xóa."
            : "File gốc trên máy không bị xóa: " + t.FilePath);
        ConfirmDelete("Xóa “" + t.Name + "” khỏi kho nhạc?", string.Join("\n\n", lines), "Xóa bài",
            () => DeleteTracks(new[] { t }));
    }

    private void AskDeleteAllTracks()
    {
        int total = _lib.Tracks.Count;
        if (total == 0)
        {
            ShowToast("Kho nhạc đang trống", ToastKind.Warn);
            return;
        }
        // The whole library is refused while any player exists, not only when one of its tracks is
        // sounding.
        if (C.Players.Count > 0)
        {
            ShowToast("Đang có nhạc: dừng hết nhạc rồi mới xóa được cả kho", ToastKind.Warn);
            return;
        }
        int copied = _lib.Tracks.Count(t => AppPaths.IsInside(t.FilePath, AppPaths.MusicDir));
        string body = "Kho nhạc và hàng chờ sẽ trống, mọi chỉnh sửa riêng của từng bài mất theo. Nhầm thì bấm Hoàn tác trong 10 giây.\n\n"
            + (copied > 0 ? copied + " file nhạc phần mềm đã chép vào thư mục của nó cũng bị xóa. " : "")
            + "File gốc trên máy không bị xóa. Bảng hiệu ứng giữ nguyên.";
        ConfirmDelete("Xóa tất cả " + total + " bài trong kho nhạc?", body, "Xóa tất cả " + total + " bài",
            () => DeleteTracks(_lib.Tracks.ToList()));
    }

    private void DeleteTracks(IReadOnlyCollection<Track> list)
    {
        // Tracks sounding at confirm time are kept and counted in the toast.
        var del = list.Where(t => !C.IsSounding(t)).ToHashSet();
        int kept = list.Count - del.Count;
        if (del.Count == 0)
        {
            ShowToast("Bài này vừa được phát nên chưa xóa. Tắt bài rồi xóa lại", ToastKind.Warn);
            return;
        }
        // The editor is closed if it shows a track being deleted.
        if (_editItem is not null && del.Contains(_editItem))
            CloseItemEd();
        // Entries for the deleted tracks are dropped from _plUndo, so it no longer refers to them.
        if (_plUndo != null)
        {
            _plUndo.Queue.RemoveAll(del.Contains);
            _plUndo.Params.RemoveAll(p => del.Contains(p.T));
        }

        // Queue positions and the pick must be read before C.Forget removes the tracks from them.
        var pending = new PendingDelete
        {
            Tracks = del.ToList(),
            QueuePos = C.Queue.Select((t, i) => (i, t)).Where(x => del.Contains(x.t)).ToList(),
            Pick = C.Pick is not null && del.Contains(C.Pick) ? C.Pick : null,
        };
        C.Forget(del);
        _lib.Detach(del);
        StartPending(pending);
        _needRender = true;

        string msg = del.Count == 1
            ? "Đã xóa “" + del.First().Name + "” khỏi kho nhạc"
            : "Đã xóa " + del.Count + " bài khỏi kho nhạc";
        if (kept > 0)
            msg += " · " + kept + " bài đang phát nên giữ lại";
        // The undo button stays up for the same UndoMs as the commit timer.
        ShowToast(msg, kept > 0 ? ToastKind.Warn : ToastKind.Normal, "Hoàn tác", UndoPendingDelete, UndoMs);
    }

    private void AskDeleteFx(int idx)
    {
        var slot = C.Fx[idx];
        if (slot.Empty) return;
        ConfirmDelete("Xóa hiệu ứng “" + slot.Name + "” ở phím " + slot.Key + "?",
            "Phím " + slot.Key + " sẽ trống. Đang kêu thì tắt ngay. File hiệu ứng phần mềm đã chép vào thư mục của nó cũng bị xóa; file gốc đã chọn lúc gán không bị đụng tới. Nhầm thì bấm Hoàn tác trong 10 giây.",
            "Xóa hiệu ứng", () => DeleteFx(new[] { idx }));
    }

    private void AskDeleteAllFx()
    {
        var used = C.Fx.Where(f => !f.Empty).Select(f => f.Index).ToList();
        if (used.Count == 0)
        {
            ShowToast("Bảng hiệu ứng đang trống", ToastKind.Warn);
            return;
        }
        ConfirmDelete("Xóa tất cả " + used.Count + " hiệu ứng?",
            "Cả 9 phím hiệu ứng sẽ trống. Hiệu ứng đang kêu thì tắt ngay. File hiệu ứng phần mềm đã chép vào thư mục của nó cũng bị xóa; file gốc đã chọn lúc gán không bị đụng tới. Nhầm thì bấm Hoàn tác trong 10 giây.",
            "Xóa tất cả " + used.Count + " hiệu ứng", () => DeleteFx(used));
    }

    private void DeleteFx(IEnumerable<int> idxs)
    {
        var pending = new PendingDelete();
        string lastName = null;
        foreach (int i in idxs)
        {
            var f = C.Fx[i];
            if (f.Empty) continue;
            lastName = f.Name;
            pending.Fx.Add((f.Index, f.Name, f.Color, f.FilePath, f.Dur, f.Sample));
            // Giữ mẫu đã nạp để hoàn tác được; file bỏ khi hết giờ.
            ClearFxSlot(f, new List<string>(), true);
        }
        int count = pending.Fx.Count;
        // When nothing was cleared, no pending delete starts, so an earlier one stays undoable.
        if (count == 0) return;
        StartPending(pending);
        SaveFx();
        UpdateFxLabels();
        ShowToast(count == 1 ? "Đã xóa hiệu ứng “" + lastName + "”" : "Đã xóa " + count + " hiệu ứng",
            ToastKind.Normal, "Hoàn tác", UndoPendingDelete, UndoMs);
    }

    /// <summary>
    /// Playback stops before the sample is freed. The slot is then reset to its empty defaults.
    /// </summary>
    private void ClearFxSlot(FxSlot e, List<string> oldFiles, bool keepSample = false)
    {
        C.StopFx(e);
        if (e.Sample != 0 && !keepSample)
            _engine.FreeSample(e.Sample);
        e.Sample = 0;
        if (e.FilePath != null)
            oldFiles.Add(e.FilePath);
        e.FilePath = null;
        e.Name = "";
        e.Dur = 0;
        e.Color = "green";
    }

    private void DeleteUnusedFxFiles(IEnumerable<string> files)
    {
        // Paths still used by any slot or held by _plUndo are spared. Comparison ignores case,
        // matching Windows paths.
        var keep = C.Fx.Select(f => f.FilePath)
            .Concat(_plUndo?.Fx?.Select(f => f.File) ?? Enumerable.Empty<string>())
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only files inside FxDir are deleted. Distinct stops a file shared by two slots from
        // being deleted twice.
        var drop = files
            .Where(f => AppPaths.IsInside(f, AppPaths.FxDir) && !keep.Contains(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Files are deleted off the UI thread and the call does not wait for them.
        if (drop.Count > 0)
            Task.Run(() => MusicLibrary.DeleteFiles(drop));
    }
}
