/*
 * Nested helper types for the window: one bundles a group with its editor controls, and the others
 * hold an effect button's visuals, a saved effect entry, an in-progress scrub and the session
 * state.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LorveRo.Library;
using LorveRo.Model;
using LorveRo.Playback;
using MessageBox = System.Windows.MessageBox;

namespace LorveRo;

public partial class MainWindow : Window
{
    private sealed class GroupEd { public required Group G; public required ListBox Left, Right; public required TextBox LeftFind, RightFind; public required ComboBox Source; public required CheckBox HideIn; public required TextBlock Title, LeftHead, RightHead, Status; public required Button AddBtn, RemoveBtn, UpBtn, DownBtn, QueueBtn, ReplaceBtn; public required List<(string Key, string Name)> Sources; }
    private sealed record FxView(Button B, TextBlock Name, TextBlock Dur, Border Fill, Border KeyBox);
    private sealed record FxSaved(int Index, string Name, string Color, string File, double Dur);
    /// <summary>
    /// Moved is a plain mutable field, so it can change after the record is built, unlike P and X0.
    /// </summary>
    private sealed record Scrub(Player P, double X0) { public bool Moved; }
    /// <summary>
    /// QueueAt defaults to null, so callers may leave it out when building a session.
    /// </summary>
    private sealed record SessionData(long[] Queue, long? Pick, long? CurId, double CurPos, long? CutId, double CutPos, long? QueueAt = null);
}
