/*
 * Manages track groups and the group editor. Membership is stored as the group's Key inside each
 * track's Tags, and the hand-made order is stored as ids in Group.Order. The group list is saved
 * as JSON under GroupsKv. Editor actions (buttons, keys and drag-drop between the Left and Right
 * lists of _ged) go through PutInGroup, TakeFromGroup or SetGroupOrder, then write a status and
 * call RefreshGroupEditor. BuildChips turns the catalog chips and the groups into filter chips
 * that also accept dropped tracks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using LorveRo.Controls;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;

namespace LorveRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaces the items while keeping selection and scroll. The kept tracks are `select` when
        /// given, otherwise the current pick, and they are matched by T because every PickItem
        /// object is new. An empty list never reaches SelectAll.
        /// </summary>
        static void SetPickItems(ListBox lb, IEnumerable<PickItem> items, IReadOnlyCollection<Track>? select = null)
        {
            var sv = FindScroller(lb);
            var off = sv?.VerticalOffset ?? 0;
            var keep = (select ?? Picked(lb)).ToHashSet();
            var b = items.ToList();
            lb.ItemsSource = b;
            var chosen = b.Where(x => keep.Contains(x.T)).ToList();
            if (chosen.Count == b.Count && chosen.Count > 0) lb.SelectAll();
            else foreach (var c in chosen) lb.SelectedItems.Add(c);
            // Queued at Loaded priority so the offset is restored after the new items are laid
            // out; with offset 0 there is nothing to restore.
            if (sv != null && off > 0) lb.Dispatcher.BeginInvoke(() => sv.ScrollToVerticalOffset(off), DispatcherPriority.Loaded);
            // Queued after the offset restore at the same priority, so bringing the first
            // requested track into view wins.
            if (select != null && chosen.Count > 0) lb.Dispatcher.BeginInvoke(() => lb.ScrollIntoView(chosen[0]), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first over the visual tree; returns the first ScrollViewer met, or null when none
        /// is found.
        /// </summary>
        static ScrollViewer? FindScroller(DependencyObject d)
        {
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(d, i);
                if (c is ScrollViewer sv) return sv;
                if (FindScroller(c) is { } f) return f;
            }
            return null;
        }

        void UpdateGroupEdButtons()
        {
            var ed = _ged;
            if (ed == null) return;
            // Add is enabled only when at least one selected left item has In false.
            ed.AddBtn.IsEnabled = ed.Left.SelectedItems.OfType<PickItem>().Any(x => !x.In);
            ed.RemoveBtn.IsEnabled = ed.Right.SelectedItems.Count > 0;
            var sel = Picked(ed.Right);
            // GroupTracks is only computed when something is selected; Up/Down stay enabled only
            // if Shift would really change the order, so Up is off when the block is already at
            // the top.
            var cur = sel.Count > 0 ? GroupTracks(ed.G) : new List<Track>();
            ed.UpBtn.IsEnabled = sel.Count > 0 && !GroupOrder.Shift(cur, sel, -1).SequenceEqual(cur);
            ed.DownBtn.IsEnabled = sel.Count > 0 && !GroupOrder.Shift(cur, sel, 1).SequenceEqual(cur);
        }

        void GroupEdAdd(IEnumerable<Track> tracks, int? at = null)
        {
            var ed = _ged;
            if (ed == null) return;
            // Uses the same filter as PutInGroup, so ts is exactly the set added and ts[0] can be
            // looked up afterwards.
            var ts = tracks.Distinct().Where(t => !t.Tags.Contains(ed.G.Key)).ToList();
            var n = PutInGroup(ed.G, ts, at);
            string where = "";
            if (n > 0 && at != null)
            {
                // The position is read from the new order and made 1-based: a track placed at
                // index 2 is reported as bài thứ 3.
                var i = GroupTracks(ed.G).IndexOf(ts[0]) + 1;
                where = n == 1 ? ", thành bài thứ " + i : ", từ bài thứ " + i;
            }
            ed.Status.Text = n > 0 ? "Đã thêm " + n + " bài vào nhóm" + where : "Các bài này đã có trong nhóm";
            // Passing the added tracks reselects them; null keeps the current pick.
            RefreshGroupEditor(n > 0 ? ts : null);
        }

        void GroupEdRemove(IEnumerable<Track> tracks)
        {
            var ed = _ged;
            if (ed == null) return;
            // Only the group tag is removed; the track stays in the library, and the status is
            // cleared when nothing was in the group.
            var n = TakeFromGroup(ed.G, tracks);
            ed.Status.Text = n > 0 ? "Đã bỏ " + n + " bài khỏi nhóm (bài vẫn còn trong kho)" : "";
            RefreshGroupEditor();
        }

        void GroupEdMove(IEnumerable<Track> tracks, int at)
        {
            var ed = _ged;
            if (ed == null) return;
            var cur = GroupTracks(ed.G);
            // Tracks not in the group are ignored; if none remain, or Place leaves the order
            // unchanged, nothing is saved and the status stays as it was.
            var moved = tracks.Where(t => t.Tags.Contains(ed.G.Key)).ToList();
            if (moved.Count == 0) return;
            var next = GroupOrder.Place(cur, moved, at);
            if (next.SequenceEqual(cur)) return;
            SetGroupOrder(ed.G, next);
            ed.Status.Text = moved.Count == 1
                ? "Đã dời “" + moved[0].Name + "” thành bài thứ " + (next.IndexOf(moved[0]) + 1)
                : "Đã dời " + moved.Count + " bài, từ bài thứ " + (next.IndexOf(moved[0]) + 1);
            RefreshGroupEditor(moved);
        }

        /// <summary>
        /// dir -1 moves the right-list selection one step up, +1 one step down; an unchanged order
        /// saves nothing.
        /// </summary>
        void GroupEdShift(int dir)
        {
            var ed = _ged;
            if (ed == null) return;
            var moved = Picked(ed.Right);
            if (moved.Count == 0) return;
            var cur = GroupTracks(ed.G);
            var next = GroupOrder.Shift(cur, moved, dir);
            if (next.SequenceEqual(cur)) return;
            SetGroupOrder(ed.G, next);
            ed.Status.Text = moved.Count == 1
                ? "“" + moved[0].Name + "” giờ là bài thứ " + (next.IndexOf(moved[0]) + 1)
                : "Đã dời " + moved.Count + " bài";
            RefreshGroupEditor(moved);
        }

        void GroupEdQueue(bool replace)
        {
            var ed = _ged;
            if (ed == null) return;
            var g = ed.G;
            if (replace)
            {
                // The modal is closed before asking, so the question is not shown over the editor.
                CloseModal();
                AskReplaceQueueWithGroup(g);
                return;
            }
            // Without replace, the group is queued with false and QueueGroup's returned text
            // becomes the status.
            ed.Status.Text = QueueGroup(g, false);
        }

        /// <summary>
        /// Returns true when the key was handled. Ctrl+A selects all in the right list if it holds
        /// keyboard focus, otherwise in the left.
        /// </summary>
        bool GroupEdKey(Key key, bool ctrl)
        {
            var ed = _ged;
            if (ed == null) return false;
            if (key == Key.Delete && ed.Right.SelectedItems.Count > 0)
            {
                GroupEdRemove(Picked(ed.Right));
                return true;
            }
            if (ctrl && key == Key.A)
            {
                (ed.Right.IsKeyboardFocusWithin ? ed.Right : ed.Left).SelectAll();
                return true;
            }
            // The `is Key.Up or Key.Down` pattern binds tighter than &&, so this reads ctrl && (Up
            // or Down) && a selection.
            if (ctrl && key is Key.Up or Key.Down && ed.Right.SelectedItems.Count > 0)
            {
                GroupEdShift(key == Key.Up ? -1 : 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A press records the start point, and a drag starts once the pointer has moved 6 or more
        /// on either axis with the button held. The picked tracks are stored under every format
        /// given. Pressing an already selected item of a multi-selection with no modifiers is
        /// marked handled so the selection survives into the drag. If the button is released
        /// without a drag, only that item is left selected.
        /// </summary>
        static void WirePickDrag(ListBox list, params string[] formats)
        {
            Point? start = null;
            ListBoxItem? keep = null;
            list.PreviewMouseLeftButtonDown += (_, e) =>
            {
                start = null;
                keep = null;
                // Presses on a scroll bar or outside any item never arm a drag.
                if (e.OriginalSource is not DependencyObject d || IsInside<ScrollBar>(d)) return;
                // Double-clicks are left to the list and do not arm a drag.
                if (ItemsControl.ContainerFromElement(list, d) is not ListBoxItem it || e.ClickCount >= 2) return;
                start = e.GetPosition(list);
                if (it.IsSelected && Keyboard.Modifiers == ModifierKeys.None && list.SelectedItems.Count > 1)
                {
                    keep = it;
                    e.Handled = true;
                }
            };
            list.PreviewMouseMove += (_, e) =>
            {
                if (start is not { } s || e.LeftButton != MouseButtonState.Pressed) return;
                var p = e.GetPosition(list);
                // Below 6 on both axes it is still a click: a move of (4,5) does nothing, while
                // (7,0) starts the drag.
                if (Math.Abs(p.X - s.X) < 6 && Math.Abs(p.Y - s.Y) < 6) return;
                // Cleared before DoDragDrop, which blocks until the drop ends, so button-up cannot
                // collapse the selection afterwards.
                start = null;
                keep = null;
                var ts = Picked(list);
                if (ts.Count == 0) return;
                var o = new DataObject();
                foreach (var f in formats) o.SetData(f, ts);
                DragDrop.DoDragDrop(list, o, DragDropEffects.Move);
            };
            list.PreviewMouseLeftButtonUp += (_, _) =>
            {
                if (keep != null)
                {
                    list.SelectedItems.Clear();
                    keep.IsSelected = true;
                }
                start = null;
                keep = null;
            };
        }

        /// <summary>
        /// Accepts only data carrying `format`. While over the list the border takes the Green2
        /// resource, and it returns to Line2 on leave or drop. Data that is not a List&lt;Track&gt;
        /// is ignored.
        /// </summary>
        static void WirePickDrop(ListBox list, string format, Action<List<Track>> drop)
        {
            list.DragOver += (_, e) =>
            {
                e.Handled = true;
                if (!e.Data.GetDataPresent(format))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
                e.Effects = DragDropEffects.Move;
                list.SetResourceReference(BorderBrushProperty, "Green2");
            };
            list.DragLeave += (_, _) => list.SetResourceReference(BorderBrushProperty, "Line2");
            list.Drop += (_, e) =>
            {
                list.SetResourceReference(BorderBrushProperty, "Line2");
                if (e.Data.GetData(format) is not List<Track> ts) return;
                e.Handled = true;
                drop(ts);
            };
        }

        void WireGroupDrop(ListBox right, Border line)
        {
            // Time of the last auto-scroll, compared with C.NowMs to space the scrolls out.
            long lastScroll = 0;
            right.DragOver += (_, e) =>
            {
                e.Handled = true;
                // Accepts both PickAdd from the left list and PickMove for reordering inside the
                // right one.
                if (!e.Data.GetDataPresent(PickAdd) && !e.Data.GetDataPresent(PickMove))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
                e.Effects = DragDropEffects.Move;
                double y = PickSlotAt(right, e.GetPosition(right)).line;
                // The marker sits one unit above the slot line and is inset by 2 on each side.
                line.Margin = new Thickness(2, y - 1, 2, 0);
                line.Width = Math.Max(0, right.ActualWidth - 4);
                line.Visibility = Visibility.Visible;
                // No further auto-scroll until C.NowMs has advanced at least 130 since the last
                // one.
                if (C.NowMs - lastScroll < 130) return;
                var p = e.GetPosition(right);
                const double edge = 20;
                // Only inside the list: within 20 of the top scrolls up, within 20 of the bottom
                // scrolls down. For example, with height 300, y=290 scrolls down.
                if (p.Y >= 0 && p.Y < right.ActualHeight
                    && (p.Y < edge || p.Y > right.ActualHeight - edge))
                {
                    lastScroll = (long)C.NowMs;
                    PickScroll(right, p.Y < edge ? -1 : 1);
                }
            };
            right.DragLeave += (_, _) => line.Visibility = Visibility.Collapsed;
            right.Drop += (_, e) =>
            {
                line.Visibility = Visibility.Collapsed;
                // Bài kéo từ cột trái thì thêm vào nhóm ngay chỗ thả; kéo trong cột phải thì đổi thứ tự.
                var add = e.Data.GetData(PickAdd) as List<Track>;
                // PickAdd is checked first, so data carrying both formats is treated as an add.
                if ((add ?? e.Data.GetData(PickMove)) is not List<Track> ts) return;
                e.Handled = true;
                // Converts the visual slot to an index in the full group order.
                int at = GroupSlot(PickSlotAt(right, e.GetPosition(right)).slot);
                if (add != null) GroupEdAdd(ts, at); else GroupEdMove(ts, at);
            };
        }

        /// <summary>Cuộn danh sách một dòng lên (dir &lt; 0) hoặc xuống khi kéo gần mép.</summary>
        static void PickScroll(ListBox lb, int dir)
        {
            if (FindScroller(lb) is not { } sv) return;
            if (dir < 0) sv.LineUp(); else sv.LineDown();
        }

        /// <summary>
        /// Walks the realized, visible containers, skipping those scrolled above and stopping at
        /// the first below the bottom. It returns the first item whose midpoint is below the
        /// pointer, with the line at that item's top. Example: items at tops 0 and 30 with height
        /// 30 and pointer y=40 give (1, 30), since 40 &lt; 30+15. With nothing visible it gives (0,
        /// 4).
        /// </summary>
        static (int slot, double line) PickSlotAt(ListBox lb, Point p)
        {
            int last = -1;
            var lineY = 4.0;
            for (int i = 0; i < lb.Items.Count; i++)
            {
                if (lb.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem it || !it.IsVisible) continue;
                double top = it.TranslatePoint(new Point(0, 0), lb).Y;
                if (top + it.ActualHeight <= 0) continue;
                if (top >= lb.ActualHeight) break;
                if (p.Y < top + it.ActualHeight / 2) return (i, top);
                last = i;
                lineY = top + it.ActualHeight;
            }
            return (last + 1, lineY);
        }

        /// <summary>
        /// Maps through the track shown at the slot, so the index holds even when the shown items
        /// differ from the group order. A slot past the end maps to just after the last shown
        /// track; an empty list maps to the end of the group; 0 without an editor.
        /// </summary>
        int GroupSlot(int slot)
        {
            var ed = _ged;
            if (ed == null) return 0;
            var cur = GroupTracks(ed.G);
            var shown = ed.Right.Items.OfType<PickItem>().ToList();
            if (slot < shown.Count) return cur.IndexOf(shown[slot].T);
            if (shown.Count > 0) return cur.IndexOf(shown[^1].T) + 1;
            return cur.Count;
        }

        /// <summary>
        /// Null when no group has the key; with duplicate keys the first one wins.
        /// </summary>
        Group? FindGroup(string key) => _groups.FirstOrDefault(g => g.Key == key);

        void LoadGroups()
        {
            var s = _lib.GetKv(GroupsKv);
            // With no stored groups, every track's tags are cleared and an empty list is saved, so
            // no tag can name a missing group.
            if (s == null)
            {
                foreach (var t in _lib.Tracks) if (t.Tags.Count > 0) { t.Tags = new(); _lib.Save(t); }
                _groups = new();
                SaveGroups();
                return;
            }
            // Unreadable JSON or a JSON null gives an empty list, but the track tags are left
            // alone.
            try { _groups = JsonSerializer.Deserialize<List<Group>>(s) ?? new(); }
            catch (JsonException) { _groups = new(); }
            foreach (var g in _groups)
            {
                // Order keeps only ids of tracks still tagged with the key; the list is refilled
                // in place.
                var ids = _lib.Tracks.Where(t => t.Tags.Contains(g.Key)).Select(t => t.Id).ToHashSet();
                var pruned = GroupOrder.Prune(g.Order, ids);
                g.Order.Clear();
                g.Order.AddRange(pruned);
            }
        }
        void SaveGroups() => _lib.SetKv(GroupsKv, JsonSerializer.Serialize(_groups));

        /// <summary>
        /// Members are whatever tracks carry the key, sorted by Order through GroupOrder.Sort.
        /// </summary>
        List<Track> GroupTracks(Group g) => GroupOrder.Sort(_lib.Tracks.Where(t => t.Tags.Contains(g.Key)), g.Order);

        // Persist the hand-made order.
        void SetGroupOrder(Group g, IReadOnlyList<Track> members)
        {
            // The new ids come from GroupOrder.Ids given the members, the old order and every
            // library id; the whole group list is then saved.
            var ids = GroupOrder.Ids(members, g.Order, _lib.Tracks.Select(t => t.Id).ToHashSet());
            g.Order.Clear();
            g.Order.AddRange(ids);
            SaveGroups();
        }

        // Adds tracks not yet in the group at `at` and returns how many were added.
        int PutInGroup(Group g, IEnumerable<Track> tracks, int? at = null)
        {
            // Read before any tag changes, so Place inserts the new tracks into the old order at
            // `at`; null is passed through unchanged.
            var cur = GroupTracks(g);
            var add = tracks.Distinct().Where(t => !t.Tags.Contains(g.Key)).ToList();
            if (add.Count == 0) return 0;
            foreach (var t in add)
            {
                // A new list is assigned rather than the old one being changed, and each track is
                // saved on its own.
                t.Tags = t.Tags.Append(g.Key).ToList();
                _lib.Save(t);
            }
            SetGroupOrder(g, GroupOrder.Place(cur, add, at));
            return add.Count;
        }

        // Removes tracks from the group; returns how many were removed.
        int TakeFromGroup(Group g, IEnumerable<Track> tracks)
        {
            int n = 0;
            // Materialized before tags change; duplicates count once. Order is not touched here,
            // because GroupTracks shows only tagged tracks and LoadGroups prunes leftover ids.
            foreach (var t in tracks.Distinct().Where(t => t.Tags.Contains(g.Key)).ToList())
            {
                t.Tags = t.Tags.Where(k => k != g.Key).ToList();
                _lib.Save(t);
                n++;
            }
            return n;
        }

        string GroupText(Track t)
        {
            // Tags that match no group are skipped; with no named group the text is "Chưa có
            // nhóm".
            var names = t.Tags.Select(FindGroup).OfType<Group>().Select(g => g.Name).ToList();
            return names.Count > 0 ? string.Join(", ", names) : "Chưa có nhóm";
        }

        /// <summary>
        /// Cap on groups; at the cap the "+ Nhóm" chip is disabled and its tooltip says why.
        /// </summary>
        const int MaxGroups = 12;

        // Shown chips: the catalog chips, then one chip per group, then "+ Nhóm" to make a new group.
        void BuildChips()
        {
            Chips.Children.Clear();
            _chipButtons.Clear();
            foreach (var (key, lbl) in Catalog.Chips)
                AddChip(key, key == "fav" ? Ui.IconText("star", lbl, 13, 4) : (object)lbl);
            foreach (var g in _groups) AddChip(g.Key, GroupChipContent(g), g);
            var plus = Ui.Btn("Chip", Ui.IconText("plus", "Nhóm", 12, 3), () => AskNewGroup(null), "Tạo nhóm mới. Kéo bài thả vào đây cũng được: tạo nhóm và thêm bài vào luôn");
            plus.SetResourceReference(ForegroundProperty, "AmberText");
            WireChipDrop(plus, t => AskNewGroup(t));
            if (_groups.Count >= MaxGroups)
            {
                plus.IsEnabled = false;
                plus.ToolTip = "Đã đủ " + MaxGroups + " nhóm. Xóa nhóm không dùng nữa (chuột phải vào chip nhóm) để tạo nhóm mới";
            }
            Chips.Children.Add(plus);
            // If the chosen chip no longer exists, for example after its group was deleted, the
            // filter falls back to "all".
            if (!_chipButtons.ContainsKey(_chip)) _chip = "all";
        }

        static FrameworkElement GroupChipContent(Group g)
        {
            // An 8x8 dot in the group colour, followed by the name cut with an ellipsis at width
            // 150.
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = Ui.Hex(g.Color),
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            return Ui.Row(0, new UIElement[]
            {
                dot,
                new TextBlock { Text = g.Name, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
            });
        }

        /// <summary>
        /// A click selects the chip, resets _sel to 0 and re-renders. A later chip with the same
        /// key replaces the earlier one in _chipButtons. Group chips add double-click editing,
        /// drop-to-add and a right-click menu. The "none" chip removes all groups from a dropped
        /// track, and "fav" stars it.
        /// </summary>
        void AddChip(string key, object content, Group? g = null)
        {
            var b = Ui.Btn("Chip", content, () =>
            {
                _chip = key;
                _sel = 0;
                RenderLib(true);
            });
            _chipButtons[key] = b;
            if (g is not null)
            {
                b.ToolTip = "Nhóm " + g.Name + ". Kéo bài thả vào đây để thêm vào nhóm. Bấm đúp: sửa danh sách nhóm. Chuột phải: đổi tên, màu, xóa";
                b.MouseDoubleClick += (_, _) => OpenGroupEditor(g);
                WireChipDrop(b, t => AddToGroup(t, g.Key));
                b.MouseRightButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    GroupMenu(b, g);
                };
            }
            else if (key == "none")
            {
                b.ToolTip = "Bài chưa ở nhóm nào. Kéo bài thả vào đây để bỏ bài khỏi mọi nhóm";
                WireChipDrop(b, t => ClearGroups(t));
            }
            else if (key == "fav")
            {
                b.ToolTip = "Bài hay dùng (có sao). Kéo bài thả vào đây để đánh sao";
                WireChipDrop(b, t =>
                {
                    // The track is saved and the list re-rendered only when the star was off; the
                    // toast is shown either way.
                    if (!t.Fav)
                    {
                        t.Fav = true;
                        _lib.Save(t);
                        RenderLib(false);
                    }
                    ShowToast("“" + t.Name + "” đã ở Hay dùng");
                });
            }
            Chips.Children.Add(b);
        }
    }
}
