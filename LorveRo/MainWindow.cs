/*
 * Runs the main window's shared overlays and the sound settings. ShowModal/CloseModal and
 * ShowMenu/CloseMenu drive a modal box and a pop-up menu, and AskText builds a text prompt on top
 * of the modal. BuildSettings and BuildMaster create controls that write each choice both into C
 * and into _set, then save. Output changes go through OnDevicePicked or ReopenOutputAsync, which
 * open the port on a background task while _outputBusy is set, then AfterOutputOpened refreshes
 * the settings button and reloads effects. BuildSettings must run before DrawEx and FillDevices,
 * because they use the controls it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using LorveRo.Audio;
using LorveRo.Controls;
using LorveRo.Library;
using LorveRo.Playback;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBox = System.Windows.Controls.TextBox;
using UIElement = System.Windows.UIElement;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace LorveRo;

public partial class MainWindow : Window
{
	// ======================================================================
	// UI dùng chung
	// ======================================================================

	private void ShowModal(UIElement content, double width, Action onClose = null)
	{
		// Does nothing while _lockShown is set, so the lock screen cannot be replaced. Width is
		// capped at 94% of the window: asking for 460 on a window 400 wide gives 376.
		if (_lockShown) return;
		_ged = null;
		ModalScroll.Content = content;
		ModalBox.Width = Math.Min(width, ActualWidth * 0.94);
		ModalBox.MaxHeight = ActualHeight * 0.9;
		Modal.Visibility = Visibility.Visible;
		// CloseModal runs this callback once.
		_onModalClose = onClose;
		Root.Focus();
	}
	private void CloseModal()
	{
		if (_lockShown) return;
		Modal.Visibility = Visibility.Collapsed;
		ModalScroll.Content = null;
		// The callback is cleared before it runs, so a callback that opens a new modal keeps that
		// modal's own callback.
		var cb = _onModalClose; _onModalClose = null;
		cb?.Invoke();
		Root.Focus();
	}
	/// <summary>
	/// Only a press landing on the backdrop itself closes; presses inside the box have a different
	/// OriginalSource.
	/// </summary>
	private void OnModalBackdrop(object s, MouseButtonEventArgs e) { if (e.OriginalSource == Modal) CloseModal(); }
	private void OnModalBoxDown(object s, MouseButtonEventArgs e) => e.Handled = false;

	// ======================================================================
	// Menu bật ra cạnh nút, không vượt mép layout
	// ======================================================================

	private void ShowMenu(FrameworkElement anchor, string title, IEnumerable<MenuEntry> items)
	{
		// The menu is rebuilt on every call, and the title is its first child. That is why the
		// separator check needs Count > 1: a divider is added only when some item already comes
		// before it.
		MenuBody.Children.Clear();
		var head = Ui.T(title, 11.5, "Ink2", FontWeights.ExtraBold, false, false);
		head.Margin = new Thickness(10, 6, 10, 2);
		MenuBody.Children.Add(head);

		var all = items.ToList();
		// When any entry has an icon, icon-less rows get a 16-wide spacer plus a 10 right margin
		// so all texts line up; otherwise both are zero.
		bool anyIcon = all.Any(x => x.Icon != null);
		bool danger = false;
		foreach (var it in all)
		{
			// Mục nguy hiểm đầu tiên được tách bằng một đường kẻ.
			if (it.Danger && !danger && MenuBody.Children.Count > 1)
			{
				var sep = new Border { Height = 1,
					Margin = new Thickness(6, 4, 6, 4) };
				sep.SetResourceReference(Border.BackgroundProperty, "Line2");
				MenuBody.Children.Add(sep);
				danger = true;
			}
			UIElement ico;
			if (it.Icon == null) ico = new FrameworkElement { Width = anyIcon ? 16 : 0 };
			else if (it.Icon.StartsWith('#'))
				ico = new Ellipse { Width = 12, Height = 12, Margin = new Thickness(2, 0, 2, 0),
					Fill = Ui.Hex(it.Icon) };
			else ico = Ui.Icon(it.Icon);
			if (ico is FrameworkElement f)
			{
				f.Margin = new Thickness(f.Margin.Left, 0, f.Margin.Right + (anyIcon ? 10 : 0), 0);
				f.VerticalAlignment = VerticalAlignment.Center;
			}
			var row = Ui.Row(0, ico,
				new TextBlock { Text = it.Text, VerticalAlignment = VerticalAlignment.Center });
			// The menu closes before the action runs, so an action that opens another menu is not
			// hidden straight away.
			var act = it.Do;
			var btn = Ui.Btn("MenuItemBtn", row, () => { CloseMenu(); act(); });
			if (it.Danger) btn.SetResourceReference(Control.ForegroundProperty, "RedText");
			MenuBody.Children.Add(btn);
		}

		MenuLayer.Visibility = Visibility.Visible;
		// The layer must be visible before Measure; measuring with infinite space gives the menu's
		// natural size.
		MenuBox.UpdateLayout(); MenuBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		var ms = MenuBox.DesiredSize;
		// Takes the anchor's bottom-right corner in Root coordinates and lines the menu's right
		// edge up with it, kept 8 px inside Root. Example: Root 800 wide, menu 200, corner X 790
		// gives 590 (the limit is 592).
		var ap = anchor.TranslatePoint(new Point(anchor.ActualWidth, anchor.ActualHeight), Root);
		double left = Math.Max(8, Math.Min(Root.ActualWidth - ms.Width - 8, ap.X - ms.Width));
		// If the menu would pass Root's bottom edge, it is placed above the anchor instead; the
		// final top is never less than 8.
		double top = ap.Y + ms.Height + 8 > Root.ActualHeight
			? ap.Y - anchor.ActualHeight - ms.Height - 4 : ap.Y + 4;
		Canvas.SetLeft(MenuBox, left); Canvas.SetTop(MenuBox, Math.Max(8, top));
	}
	private void CloseMenu() => MenuLayer.Visibility = Visibility.Collapsed;
	private void OnMenuLayerDown(object s, MouseButtonEventArgs e)
	{ if (e.OriginalSource == MenuLayer) CloseMenu(); }

	// ======================================================================
	// Hỏi chữ
	// ======================================================================

	private void AskText(string title, string value, Action<string> done)
	{
		var box = new TextBox { Text = value, Height = 40 }; box.FontSize = 15;
		// Enter and Save both close, then pass the trimmed text (possibly empty) to done; Cancel
		// only closes.
		box.KeyDown += (s, e) => { if (e.Key == Key.Enter) { CloseModal(); done(box.Text.Trim()); } };
		var row = Ui.Row(8, Ui.Secondary("Hủy", CloseModal),
			Ui.Primary("Lưu", () => { CloseModal(); done(box.Text.Trim()); }));
		row.HorizontalAlignment = HorizontalAlignment.Right; row.Margin = new Thickness(0, 14, 0, 0);
		ShowModal(Ui.Col(WithMargin(Ui.T(title, 16, "Ink", FontWeights.Bold), 0, 0, 0, 10), box, row), 460);
		// Must come after ShowModal, which moves focus to Root.
		box.Focus(); box.SelectAll();
	}

	// ======================================================================
	// Cài đặt
	// ======================================================================

	private static FrameworkElement CloseBtn(object content, Action a)
	{
		var b = Ui.Btn("Btn", content, a);
		b.Height = 30; b.Padding = new Thickness(12, 0, 12, 0); b.HorizontalAlignment = HorizontalAlignment.Right;
		return b;
	}

	// Tiêu đề kèm icon tải, size 20
	private static FrameworkElement DropTitle(string text)
	{
		var r = Ui.Row(0, WithMargin(Ui.Icon("download", 20), 0, 0, 8, 0),
			Ui.T(text, 17, "Ink", FontWeights.Bold));
		r.HorizontalAlignment = HorizontalAlignment.Center;
		return r;
	}

	/// <summary>
	/// Both children share the grid's single cell, so the right-hand element relies on its own
	/// alignment, such as CloseBtn's right alignment, to sit beside the title.
	/// </summary>
	private static Grid HeadRow(string title, FrameworkElement right)
	{
		var g = new Grid { Margin = new Thickness(0, 0, 0, 10) };
		g.Children.Add(Ui.T(title, 18, "Ink", FontWeights.Bold, false, false));
		g.Children.Add(right);
		return g;
	}

	private void BuildSettings()
	{
		// Hàng setting: nhãn cột 108px bên trái, điều khiển chiếm phần còn lại
		FrameworkElement SegRow(string label, FrameworkElement ctl)
		{
			var d = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
			var lb = Ui.T(label, 13, "Ink2"); lb.Width = 108;
			DockPanel.SetDock(lb, Dock.Left);
			d.Children.Add(lb); d.Children.Add(ctl);
			return d;
		}

		var head = Ui.T("Tùy chỉnh phát", 14, "Ink", FontWeights.Bold); head.Margin = new Thickness(0, 0, 0, 10);
		SetBody.Children.Add(head);

		_setFade = new SegGroup(("2", "2 s"), ("3", "3 s"), ("5", "5 s"), ("8", "8 s"));
		// The value is cast to int to match the keys; every pick parses its key back with
		// double.Parse, writes it to C and _set, and saves at once.
		_setFade.Value = ((int)C.FadeLen).ToString();
		SetFadeLabel(C.FadeLen);
		_setFade.Picked += v => { C.FadeLen = double.Parse(v); _set.FadeLen = C.FadeLen; _setFade.Value = v; SetFadeLabel(C.FadeLen); _set.Save(); };
		SetBody.Children.Add(SegRow("Tắt dần trong", _setFade));
		_setXf = new SegGroup(("0", "Cắt ngay"), ("2", "2 s"), ("3", "3 s"), ("5", "5 s"), ("8", "8 s"));
		_setXf.Value = ((int)C.Xfade).ToString();
		_setXf.Picked += v => { C.Xfade = double.Parse(v); _set.Xfade = C.Xfade; _setXf.Value = v; _set.Save(); };
		SetBody.Children.Add(SegRow("Chuyển bài", _setXf));

		_setFxFade = new SegGroup(("0", "Tắt ngay"), ("1", "Tắt dần 1 s"));
		// Any positive FxFade shows as "1".
		_setFxFade.Value = C.FxFade > 0 ? "1" : "0";
		_setFxFade.Picked += v => { C.FxFade = double.Parse(v); _set.FxFade = C.FxFade; _setFxFade.Value = v; _set.Save(); };
		SetBody.Children.Add(SegRow("Đổi hiệu ứng", _setFxFade));

		// Điểm ra âm thanh, dropdown. Chỉ đổi được khi đang lặng.
		_devBox = new ComboBox { Height = 30 }; _devBox.FontSize = 13;
		_devBox.SelectionChanged += (_, _) => OnDevicePicked();
		// Refilled on each opening so devices added since the last fill appear.
		_devBox.DropDownOpened += (_, _) => FillDevices();
		SetBody.Children.Add(SegRow("Output", _devBox));

		_setEx = new SegGroup(("1", "Bật"), ("0", "Tắt"));
		_setEx.Value = _set.Exclusive ? "1" : "0";
		_setEx.Picked += OnExPicked;
		SetBody.Children.Add(SegRow("Chặn app khác", _setEx));
		_exText = Ui.T("", 12.5, "Ink2", null, false, true);
		// Applies the pending _exAsk choice; GetValueOrDefault yields false if nothing is pending.
		var keep = Ui.Btn("HBtn", "Vẫn đổi", () => SetExclusive(_exAsk.GetValueOrDefault())); keep.Height = 28;
		var cancel = Ui.Btn("HBtn", "Thôi", () => { _exAsk = null; DrawEx(); }); cancel.Height = 28;
		cancel.Margin = new Thickness(6, 0, 0, 0);
		_exAskBar = Ui.Row(0, keep, cancel);
		_exAskBar.Visibility = Visibility.Collapsed; _exAskBar.Margin = new Thickness(0, 4, 0, 0);
		SetBody.Children.Add(Ui.Col(_exText, _exAskBar));

		var licBtn = Ui.Btn("HBtn", "Xem bản quyền, tác giả…", () => OnLicenseClick(this, new RoutedEventArgs()));
		licBtn.Height = 28;
		_licSetText = Ui.T("", 12.5, "Ink2", null, true, false); _licSetText.Margin = new Thickness(10, 0, 0, 0);
		var licRow = SegRow("Bản quyền", Ui.Row(0, licBtn, _licSetText));
		licRow.Margin = new Thickness(0, 14, 0, 0);
		SetBody.Children.Add(licRow);
		UpdateLicensePill();
		// Needs _setEx, _exText and _exAskBar, all created above.
		DrawEx();
	}

	// ======================================================================
	// Âm lượng tổng (Master)
	// ======================================================================

	private void BuildMaster()
	{
		// Set before the handler is attached, so this initial value does not reach the engine
		// here.
		MasterSlider.Value = _set.MasterDb;
		UpdateMasterLabel();
		// The engine follows every move, but settings are written only when the mouse button is
		// released.
		MasterSlider.ValueChanged += (_, _) =>
		{
			_set.MasterDb = MasterSlider.Value;
			_engine.SetMasterDb(MasterSlider.Value);
			UpdateMasterLabel();
		};
		MasterSlider.PreviewMouseLeftButtonUp += (_, _) => _set.Save();
		// Chỉ nút tròn kéo được, bấm vào thanh không đổi giá trị
		MasterSlider.PreviewMouseLeftButtonDown += (_, e) =>
		{
			// Presses not inside the Thumb are swallowed, so clicking the track never jumps the
			// value.
			if (e.OriginalSource is System.Windows.DependencyObject d && !IsInside<Thumb>(d))
			{
				e.Handled = true;
				ShowToast("Âm lượng: kéo nút tròn để đổi, bấm vào thanh không đổi", ToastKind.Warn);
			}
		};
	}

	/// <summary>
	/// Any nonzero value is shown as a minus sign before its absolute value: -6 becomes "−6 dB".
	/// </summary>
	private void UpdateMasterLabel() =>
		MasterValue.Text = MasterSlider.Value == 0 ? "0 dB" : "−" + Math.Abs(MasterSlider.Value) + " dB";

	private void OnSettingsClick(object s, RoutedEventArgs e)
	{
		// Toggling the panel drops any pending exclusive question and refreshes the device list.
		_exAsk = null; DrawEx();
		FillDevices();
		SetPop.Visibility = SetPop.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
	}

	// Liệt kê danh sách điểm ra âm thanh, chọn sẵn cổng đang dùng.
	private void FillDevices()
	{
		// While set, selection changes caused by Clear or by preselecting the current device are
		// not taken as user picks.
		_devFilling = true;
		_devBox.Items.Clear();
		string cur = _engine.OutputName;
		foreach (var (name, _) in _engine.ListDevices())
		{
			_devBox.Items.Add(name);
			if (name == cur) _devBox.SelectedItem = name;
		}
		_devFilling = false;
	}

	private async void OnDevicePicked()
	{
		// Ignores programmatic changes, non-string items and picking the device already in use.
		if (_devFilling || _devBox.SelectedItem is not string name || name == _engine.OutputName) return;
		// Switching is allowed only while C.Silent is true and no other open is running; otherwise
		// the box reverts under _devFilling.
		if (!C.Silent || _outputBusy)
		{
			// Trả hộp chọn về cổng đang dùng rồi mới hiện toast
			_devFilling = true;
			_devBox.SelectedItem = _engine.OutputName;
			_devFilling = false;
			ShowToast("Đang có nhạc: dừng nhạc rồi mới đổi Output", ToastKind.Warn);
			return;
		}
		// Read on the UI thread before the background task starts.
		string previous = _engine.OutputName;
		bool ex = _set.Exclusive;
		_outputBusy = true;
		var (rc, back) = await Task.Run(() =>
		{
			int a = _engine.OpenOutput(name, ex);
			// Không mở được cổng mới thì mở lại cổng cũ
			return (a, a != 0 && previous.Length > 0 ? _engine.OpenOutput(previous, ex) : 0);
		});
		_outputBusy = false;
		if (rc != 0)
		{
			// Only when both opens fail does the output-failed alert appear; otherwise the button
			// just shows the current state.
			if (back != 0) ShowOutputFailed(); else UpdateOutPill();
			FillDevices();
			ShowToast("Không mở được “" + name + "”, vẫn dùng “" + previous + "”", ToastKind.Warn);
			return;
		}
		// Remembered so later reopens, such as a mode change, use this device.
		_wantDevice = name;
		_set.DeviceName = name;
		_set.Save();
		_tempOut = false;
		AfterOutputOpened();
		if (_engine.Status.ExclusiveFailed != 0)
			ShowToast("Đã chuyển sang “" + name + "”, nhưng không giữ riêng được cổng này nên đang phát chung", ToastKind.Warn);
		else
			ShowToast("Đã chuyển Output sang “" + name + "”", ToastKind.Ok);
	}

	// Mở lại cổng đang muốn có. Trả false khi không mở được.
	private async Task<bool> ReopenOutputAsync()
	{
		string name = _wantDevice;
		bool ex = _set.Exclusive;
		_outputBusy = true;
		// Uses _set.Exclusive as it is now, so SetExclusive must save the new mode before calling
		// this.
		int rc = await Task.Run(() => _engine.OpenOutput(name, ex));
		_outputBusy = false;
		if (rc != 0) { ShowOutputFailed(); return false; }
		AfterOutputOpened();
		return true;
	}

	private void AfterOutputOpened()
	{
		UpdateOutPill();
		var st = _engine.Status;
		// Effects reload only when the sample rate differs from the last one seen.
		if (st.SampleRate != _lastRate) { _lastRate = st.SampleRate; LoadAllFx(); }
	}

	/// <summary>
	/// Mở Output lúc khởi động (hoặc sau khi nhập key): cổng đã lưu, chưa lưu thì cổng mặc định.
	/// </summary>
	private async Task StartAudioAsync()
	{
		// Set only while null, so a device picked during this run survives; a missing saved name
		// becomes empty.
		_wantDevice ??= _set.DeviceName ?? "";
		_engine.SetMasterDb(_set.MasterDb);
		await ReopenOutputAsync();
	}

	// Nút Tùy chỉnh kiêm chỗ báo Output: tên cổng đang phát, hoặc lỗi.
	private void UpdateOutPill()
	{
		// Any state other than Running marks the button with a warning.
		if (_engine.Status.State != OutputState.Running) { PillOutError("Chưa có Output"); return; }
		// Output chạy lại được thì bỏ cảnh báo và cho phát lại.
		AlertBar.Visibility = Visibility.Collapsed;
		// C.OnOutputBack runs only when C.JackLost is set.
		if (C.JackLost) C.OnOutputBack();
		Ui.SetState(BtnSet, "");
		Tip.SetText(BtnSet, "Tùy chỉnh · Output: " + _engine.OutputName);
	}

	private void PillOutError(string msg)
	{
		Ui.SetState(BtnSet, "warn");
		Tip.SetText(BtnSet, "Tùy chỉnh · " + msg);
	}

	// Ghi độ dài tắt dần lên nút Tắt dần.
	private void SetFadeLabel(double len) =>
		Tip.SetText(BtnFade, "Tắt dần bài đang phát trong " + len + " s. Bấm lần nữa: tắt nhanh");

	private void ShowOutputFailed()
	{
		// Calls C.OnOutputLost before showing the alert; UpdateOutPill hides the alert once the
		// output is Running again.
		C.OnOutputLost();
		AlertTitle.Text = "KHÔNG MỞ ĐƯỢC OUTPUT";
		AlertMsg.Text = "Đã tạm dừng mọi bài. Phần mềm đang tự thử mở lại. Nếu vẫn báo, kiểm tra thiết bị trong cài đặt âm thanh của Windows.";
		AlertBar.Visibility = Visibility.Visible;
		PillOutError("Không mở được Output");
	}

	private void OnExPicked(string v)
	{
		bool want = v == "1";
		// Picking the mode already saved just clears any pending question.
		if (want == _set.Exclusive) { _exAsk = null; DrawEx(); return; }
		// Đổi mode đóng rồi mở lại cổng. Đang phát mà đổi là cú ngắt có thật, nên hỏi
		if (!C.Silent) { _exAsk = want; DrawEx(); return; }
		SetExclusive(want);
	}

	private async void SetExclusive(bool v)
	{
		// Refuses while another open is running instead of starting a second one.
		if (_outputBusy)
		{
			ShowToast("Output đang được mở, thử lại sau một giây", ToastKind.Warn);
			return;
		}
		_exAsk = null;
		_set.Exclusive = v;
		// The choice is saved before reopening, so it persists even if the reopen fails; on
		// failure ShowOutputFailed has already warned, so no toast follows.
		_set.ExclusiveChosen = true;
		_set.Save();
		DrawEx();
		if (!await ReopenOutputAsync()) return;
		// The exclusive-failure warning applies only when turning the mode on.
		if (v && _engine.Status.ExclusiveFailed != 0)
			ShowToast("Không giữ riêng được cổng này (app khác đang giữ, hoặc Windows không cho). Đang phát chung", ToastKind.Warn);
		else
			ShowToast(v
				? "Đã bật chặn app khác: tiếng Zalo, Windows không lên mixer"
				: "Đã tắt chặn app khác: tiếng Zalo, Windows sẽ lên mixer",
				v ? ToastKind.Ok : ToastKind.Warn);
	}

	private void DrawEx()
	{
		// Always shows the saved mode, so a pick awaiting confirmation displays the old value
		// until it is applied.
		_setEx.Value = _set.Exclusive ? "1" : "0";
		if (_exAsk is { } want)
		{
			_exText.Text = "Đang có nhạc: đổi sẽ làm ngắt tiếng một thoáng";
			_exText.SetResourceReference(TextBlock.ForegroundProperty, "AmberText");
			_exAskBar.Visibility = Visibility.Visible;
			return;
		}
		_exAskBar.Visibility = Visibility.Collapsed;
		_exText.Text = _set.Exclusive
			? "Tiếng Zalo, Windows không lên mixer. App khác không phát ra được cổng này"
			: "Phát chung được với app khác (YouTube, PowerPoint). Tiếng Zalo, Windows cũng lên mixer";
		_exText.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
	}

	private void OnHelpClick(object s, RoutedEventArgs e) => OpenHelp();
}
