/*
 * Handles shutdown, session persistence and short visual feedback for the main window. The first
 * close request is cancelled and replaced by a confirmation modal, and the confirm button
 * re-issues Close() with a flag set so it gets through. Once closed, the window saves session and
 * settings and then disposes its audio, library and store objects. Session state (queue, pick,
 * current and last cut with positions) is stored as JSON under one key and resolved back against
 * the library on restore. Toasts go either to a warning popup or to a toast bar with an optional
 * action, and each stays up until UpdateToast sees that its deadline on C.NowMs has passed.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LorveRo.Audio;
using LorveRo.Controls;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo
{
    public partial class MainWindow : Window
    {
        // ================================================================
        // WINDOW LIFECYCLE
        // ================================================================

        private void OnClosingWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Returning without setting Cancel lets the close go ahead; _confirmedExit is set only
            // by the exit button below, and _lockShown also skips the prompt.
            if (_confirmedExit || _lockShown) return;
            e.Cancel = true;
            // The explanatory line under the title switches on C.Silent.
            string detail = C.Silent
                ? "Hàng chờ và kho nhạc đã được lưu, mở lại vẫn còn nguyên."
                : "Nhạc đang phát sẽ tắt ngay khi thoát.";
            var stay = Ui.Secondary("Ở lại", CloseModal);
            // _confirmedExit must be set before Close() so the re-entrant OnClosingWindow call
            // returns early instead of reopening this dialog.
            var reallyExit = Ui.Primary("Thoát phần mềm", () => { _confirmedExit = true; Close(); });
            reallyExit.SetResourceReference(Control.BackgroundProperty, "Red");
            reallyExit.SetResourceReference(Control.BorderBrushProperty, "Red");
            var row = Ui.Row(8,
                stay,
                reallyExit);
            row.HorizontalAlignment = HorizontalAlignment.Right;
            row.Margin = new Thickness(0, 16, 0, 0);
            var card = Ui.Col(
                Ui.T("Thoát LorveRo?", 18, "Ink", FontWeights.Bold),
                WithMargin(Ui.T(detail, 14, "Ink2", null, false, true), 0, 8, 0, 0),
                row);
            ShowModal(card, 440);
        }

        /// <summary>
        /// Returns the same element so a margin can be applied inline inside a nested builder call
        /// such as Ui.Col.
        /// </summary>
        private static T WithMargin<T>(T el, double l, double t, double r, double b)
            where T : FrameworkElement
        {
            el.Margin = new Thickness(l, t, r, b);
            return el;
        }

        private void OnClosedWindow(object sender, EventArgs e)
        {
            _timer.Stop();
            CommitPendingDelete();
            // cleanExit: true stores a null current-track id, so RestoreSession will not treat the
            // next start as following an abrupt exit.
            SaveSession(cleanExit: true);
            _set.Save();
            C.Shutdown();
            _src.Dispose();
            // A Sample of 0 means nothing is loaded; every nonzero sample is freed through
            // _engine, which is why this loop runs before _engine is disposed.
            foreach (var f in C.Fx)
                if (f.Sample != 0)
                    _engine.FreeSample(f.Sample);
            _engine.Dispose();
            _lib.Dispose();
            _store.Dispose();
            SetThreadExecutionState(EsContinuous);
        }

        // ================================================================
        // SESSION
        // ================================================================

        private void SaveSession(bool cleanExit = false)
        {
            var cur = C.ActiveP();
            // On a clean exit the playing item is dropped, while the last cut is always kept;
            // missing positions are stored as 0.
            var s = new SessionData([.. C.Queue.Select(t => t.Id)], C.Pick?.Id,
                cleanExit ? null : cur?.Item.Id, cur?.Pos ?? 0,
                C.LastCut?.Item.Id, C.LastCut?.Pos ?? 0, C.QueueAt?.Id);
            var json = JsonSerializer.Serialize(s);
            // Identical JSON is not rewritten, so calling this often with unchanged state only
            // costs serialization.
            if (json == _lastSession) return;
            _lastSession = json;
            _lib.SetKv("phien", json);
        }

        private void RestoreSession()
        {
            // Reads the same "phien" key that SaveSession writes.
            var json = _lib.GetKv("phien");
            if (json is null) return;
            SessionData? s;
            // Malformed JSON abandons the restore and leaves state untouched; only JsonException
            // is caught here.
            try { s = JsonSerializer.Deserialize<SessionData>(json); }
            catch (JsonException) { return; }
            if (s is null) return;
            // Ids no longer found in the library are skipped, e.g. a saved queue [a, b, c] with b
            // deleted restores as [a, c].
            foreach (var id in s.Queue)
                if (_lib.FindById(id) is { } tr) C.Queue.Add(tr);
            if (s.QueueAt is { } qa && _lib.FindById(qa) is { } qat) C.SetQueueAt(qat);
            if (s.Pick is { } pk && _lib.FindById(pk) is { } pick) C.SetPick(pick);
            if (s.CutId is { } ci && _lib.FindById(ci) is { } c)
                C.LastCut = new CutInfo(c, s.CutPos, null);
            // A non-null CurId exists only when the last save was not a clean exit; it replaces
            // the LastCut set just above, so the ⌫ hint in the toast resumes that track at CurPos.
            if (s.CurId is { } i && _lib.FindById(i) is { } tr2)
            {
                C.LastCut = new CutInfo(tr2, s.CurPos, null);
                // The toast is queued on the dispatcher at Loaded priority rather than shown while
                // restore is still running.
                Dispatcher.BeginInvoke(new Action(() =>
                    ShowToast($"Lần trước phần mềm tắt đột ngột khi đang phát “{tr2.Name}”. Bấm ⌫ để phát tiếp",
                        ToastKind.Warn)),
                    DispatcherPriority.Loaded);
            }
        }

        // ================================================================
        // TOAST / MODAL HELPERS
        // ================================================================

        public void ToastError(string msg) => ShowToast(msg, ToastKind.Warn);

        /// <summary>
        /// Deadlines default to 4500 ms for the warning popup, 6000 ms for a bar with action text
        /// and 3600 ms otherwise, and ms overrides each; e.g. an Ok toast at NowMs 10000 hides at
        /// the first UpdateToast call at or after 13600.
        /// </summary>
        private void ShowToast(string msg, ToastKind kind = ToastKind.Normal,
            string? actionText = null, Action? action = null, int? ms = null)
        {
            // Warn toasts with no action go to the separate warning popup, which has its own
            // deadline (4500 ms by default).
            if (kind == ToastKind.Warn && action is null)
            {
                WarnPopText.Text = msg;
                WarnPop.Visibility = Visibility.Visible;
                _warnUntil = C.NowMs + (ms ?? 4500);
                return;
            }
            ToastText.Text = msg;
            var (bg, fg) = kind switch
            {
                ToastKind.Ok => ("ToastOkBg", "ToastOkInk"),
                ToastKind.Warn => ("ToastWarnBg", "ToastWarnInk"),
                _ => ("ToastBg", "Ink")
            };
            ToastBar.SetResourceReference(Border.BackgroundProperty, bg);
            ToastText.SetResourceReference(TextBlock.ForegroundProperty, fg);
            ToastBar.Visibility = Visibility.Visible;
            _toastUntil = C.NowMs + (ms ?? (actionText is not null ? 6000 : 3600));
            if (actionText is not null && action is not null)
            {
                ToastAction.Content = actionText;
                ToastAction.Visibility = Visibility.Visible;
                // The click delegate runs the action and then hides the bar at once, ahead of its
                // deadline.
                _toastClick = () => { action(); ToastBar.Visibility = Visibility.Collapsed; };
            }
            else
            {
                // Clearing _toastClick keeps a stale action from an earlier toast from firing.
                ToastAction.Visibility = Visibility.Collapsed;
                _toastClick = null;
            }
        }

        /// <summary>
        /// Each surface hides only after its own deadline, and only when this method is called, so
        /// it has to be polled.
        /// </summary>
        private void UpdateToast()
        {
            if (ToastBar.Visibility == Visibility.Visible && C.NowMs >= _toastUntil)
                ToastBar.Visibility = Visibility.Collapsed;
            if (WarnPop.Visibility == Visibility.Visible && C.NowMs >= _warnUntil)
                WarnPop.Visibility = Visibility.Collapsed;
        }

        private void FlashNext()
        {
            // A new brush holding the resource colour is animated, so the shared "Line" resource
            // itself is never modified.
            var brush = new SolidColorBrush(((SolidColorBrush)Ui.Res("Line")).Color);
            var anim = new ColorAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(800) };
            // Over 800 ms the colour fades from Line to Amber by 200 ms, holds Amber until 480 ms,
            // and fades back to Line by 800 ms.
            anim.KeyFrames.Add(new LinearColorKeyFrame(((SolidColorBrush)Ui.Res("Amber")).Color, KeyTime.FromPercent(0.25)));
            anim.KeyFrames.Add(new LinearColorKeyFrame(((SolidColorBrush)Ui.Res("Amber")).Color, KeyTime.FromPercent(0.60)));
            var end = ((SolidColorBrush)Ui.Res("Line")).Color;
            anim.KeyFrames.Add(new LinearColorKeyFrame(end, KeyTime.FromPercent(1.0)));
            NextBar.BorderBrush = brush;
            // Re-binding to the "Line" resource afterwards replaces the animated local brush, so
            // resource changes reach the border again.
            anim.Completed += (_, _) => NextBar.SetResourceReference(Border.BorderBrushProperty, "Line");
            brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }

        private void DenyGo()
        {
            // Each call installs a new transform, so a repeat denial restarts the shake from
            // offset 0.
            var transform = new TranslateTransform();
            BtnGo.RenderTransform = transform;
            // The 200 ms shake moves to -3 at 50 ms and +3 at 150 ms, then settles at 0.
            var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(200) };
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(-3, KeyTime.FromPercent(0.25)));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(3, KeyTime.FromPercent(0.75)));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            transform.BeginAnimation(TranslateTransform.XProperty, anim);
        }

        // ================================================================
        // STATUS KEYS & CONSTRUCTION
        // ================================================================

        private void BuildStatusKeys()
        {
            var keys = new (string k, string label)[]
            {
                ("Space", "GO"), ("Esc", "tắt dần"), ("⌫", "phát lại"), ("1–9", "hiệu ứng"),
                ("0", "tắt hiệu ứng"), ("M", "MC nói"), ("P", "tạm dừng"), ("/", "tìm bài"),
            };
            int i = 0;
            foreach (var (k, label) in keys)
            {
                var kt = new Border
                {
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 0, 5, 0), Child = Ui.T(k, 12.5, "Ink"),
                };
                kt.SetResourceReference(Border.BorderBrushProperty, "Line2");
                var entry = Ui.Row(4, kt, Ui.T(label, 13, "Ink2"));
                // Only the first entry has no left gap; later ones are spaced 10 apart.
                entry.Margin = new Thickness(i == 0 ? 0 : 10, 0, 0, 0);
                // Inserting at the running index keeps the listed order and places these hints
                // ahead of any children StatusKeys already holds.
                StatusKeys.Children.Insert(i++, entry);
            }
            // The handler reads _toastClick at click time, so ShowToast only has to swap that
            // delegate to retarget the button.
            ToastAction.Click += (_, _) => _toastClick?.Invoke();
        }
    }
}
