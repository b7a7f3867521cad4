/*
 * Turns pointer input on the two players' file and group lists into selection changes and JSON
 * commands for the device. A left press only records its position, modifiers and event in the
 * _press fields. Moving 4 pixels or more then starts a drag carrying "player|file", while a
 * release without a drag applies plain, Ctrl or Shift selection. Group drop, create, remove and
 * rename send a command through the view model, wait briefly, then call
 * RefreshAfterGroupChangeAsync, which clears all selection and requests the lists again. Player 0
 * and 1 each keep their own selection set, anchor file and empty-group choice, picked by
 * playerIndex throughout.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace PelbeVel
{
    public partial class PlayerWindow : Window
    {
// --- Press & Drag（D&D開始はここ） [25.11.07] ---

/// ファイルアイテムの左クリック押下（前処理：選択決定は確定させず、位置だけ記録）
private void OnFileItemPointerPressed(object? sender, PointerPressedEventArgs e)
{
    if (sender is not Border border) return;
    if (border.DataContext is not string fileName) return;

    // タグはファイル行に付けた "0"/"1" を読む
    if (border.Tag is not string tagStr) return;
    // The row's Tag must parse as the player number; rows without a numeric string Tag are
    // ignored, so nothing is recorded and a later release does nothing.
    if (!int.TryParse(tagStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int playerIndex)) return;

    var pt = e.GetCurrentPoint(border);
    if (!pt.Properties.IsLeftButtonPressed) return;

    // そのファイルが属するグループ名（親 Expander の Tag）
    var groupName = (FindParentExpander(border) as Control)?.Tag as string;

    // The position is taken relative to the window, as the move handler measures against, so both
    // points share one coordinate space.
    _pressPoint = e.GetPosition(this);
    _pressFileName = fileName;
    _pressGroupName = groupName;
    _pressPlayerIndex = playerIndex;
    _pressCtrl  = (e.KeyModifiers & KeyModifiers.Control) == KeyModifiers.Control;
    _pressShift = (e.KeyModifiers & KeyModifiers.Shift)   == KeyModifiers.Shift;
    // The original press event is kept because DoDragDropAsync is started from it in the move
    // handler; ResetPressState is what clears it.
    _pressEventArgs = e; // ★保持
    _isDragging = false;

    // ここではクリアしない（ドラッグ時にCtrl/Shiftを読むため）
}

private async void OnFileItemPointerMoved(object? sender, PointerEventArgs e)
{
    if (_isDragging) return;
    if (_pressEventArgs is null) return;                      // ★条件変更
    // The button state is read through the stored press event rather than the move event, and a
    // move with no recorded press returns at the line above.
    var pt = _pressEventArgs.GetCurrentPoint(this as Visual); // ★押下時のシーケンスで判定
    if (!pt.Properties.IsLeftButtonPressed) return;

    if (_pressPoint is null || _pressFileName is null || _pressPlayerIndex < 0) return;

    var now = e.GetPosition(this);
    var dx = now.X - _pressPoint.Value.X;
    var dy = now.Y - _pressPoint.Value.Y;

    // The squared distance is compared with 16, a 4 pixel radius: dx=3, dy=2 gives 13 and no drag,
    // dx=3, dy=3 gives 18 and a drag.
    if (dx * dx + dy * dy < 16) return; // 8→4pxに引き下げ

    // ドラッグ開始：選択集合は“ここで初めて”決める
    var payload = $"{_pressPlayerIndex}|{_pressFileName}";
    // Set before the await so further move events during the drag return at the top instead of
    // starting a second drag.
    _isDragging = true;

    try
{
    var data = new Avalonia.Input.DataTransfer();
    data.Add(Avalonia.Input.DataTransferItem.Create(PlayerFileFormat, payload));

    await Avalonia.Input.DragDrop.DoDragDropAsync(
        _pressEventArgs!, data, Avalonia.Input.DragDropEffects.Move);
}
catch { /* ignore */ }
finally { _isDragging = false; }
}

private void OnFileItemPointerReleased(object? sender, PointerReleasedEventArgs e)
{
    // ドラッグ中だった場合は押下状態をリセットして終了
    if (_isDragging)
    {
        ResetPressState();
        return;
    }

    // A release with no recorded press, such as one whose press landed elsewhere, only clears
    // state.
    if (_pressFileName is null || _pressPlayerIndex < 0)
    {
        ResetPressState();
        return;
    }

    if ((e.InitialPressMouseButton) != MouseButton.Left)
    {
        ResetPressState();
        return;
    }

    // 押下時の情報を取り出してから選択処理を行う
    int playerIndex   = _pressPlayerIndex;
    string fileName   = _pressFileName;
    bool   isCtrl     = _pressCtrl;
    bool   isShift    = _pressShift;

    // ここで押下状態を消す（ドラッグしない確定クリック扱い）
    ResetPressState();

    // Shift is tested before Ctrl, so Ctrl+Shift behaves as a range selection.
    var selectedFiles = playerIndex == 0 ? _selectedFiles0 : _selectedFiles1;

if (isShift)
{
    // anchor（直前トグル対象）を per-player で使う
    var anchor = (playerIndex == 0) ? _lastSelectedFile0 : _lastSelectedFile1;

    // Indexes come from the flattened display order; with flat [a,b,c,d], anchor b and a click on
    // d, lo=1 and hi=3 select {b,c,d}.
    var flat = GetFlatFileList(playerIndex);

    var idxC = flat.IndexOf(fileName);
    var idxA = (anchor != null) ? flat.IndexOf(anchor) : -1;

    // A clicked file missing from the flattened list leaves the selection and anchor unchanged.
    if (idxC < 0)
        return;

    // anchor が未設定・見つからない → idxC を anchor とみなして 1 件だけ選択
    if (idxA < 0)
        idxA = idxC;

    int lo = Math.Min(idxA, idxC);
    int hi = Math.Max(idxA, idxC);

    // The range replaces the whole set, so earlier Ctrl picks outside the range are dropped.
    selectedFiles.Clear();
    for (int i = lo; i <= hi; i++)
        selectedFiles.Add(flat[i]);

    // 押下したファイルを次の anchor にする
    if (playerIndex == 0) _lastSelectedFile0 = fileName;
    else                  _lastSelectedFile1 = fileName;

    ApplySelectionVisual(playerIndex);
    return;
}

if (isCtrl)
{
    // Ctrl toggles membership, and the anchor moves to the clicked file even when that file is
    // being removed.
    if (selectedFiles.Contains(fileName))
        selectedFiles.Remove(fileName);
    else
        selectedFiles.Add(fileName);

    if (playerIndex == 0) _lastSelectedFile0 = fileName;
    else                  _lastSelectedFile1 = fileName;

    ApplySelectionVisual(playerIndex);
    return;
}

// 通常クリック：集合を上書きして単一選択
selectedFiles.Clear();
selectedFiles.Add(fileName);
if (playerIndex == 0)
{
    _lastSelectedFile0 = fileName;
    _selectedEmptyGroup0 = null; // ファイル選択に切り替えたら空グループ選択はクリア
}
else
{
    _lastSelectedFile1 = fileName;
    _selectedEmptyGroup1 = null; // ← Player1 側の空グループ選択をクリア
}
ApplySelectionVisual(playerIndex);
}

/// <summary>
/// Groups are concatenated in collection order, then members within each group; a name appearing
/// twice resolves to its first position through IndexOf.
/// </summary>
private List<string> GetFlatFileList(int playerIndex)
{
    // 画面表示順に連結して一次元リスト化（Shift選択で使う）
    var groups = playerIndex == 0 ? PlayGroup0Items : PlayGroup1Items;

    var flat = new List<string>();
    foreach (var g in groups)
    {
        // g は PlayerGroupItem 名で走査して Members（string/ファイル名）のみ取り出す
        foreach (var file in g.Members)
            flat.Add(file);
    }
    return flat;
}

/// <summary>
/// Selecting an empty group discards file selection and the anchor, so the group becomes the target
/// of later group actions instead.
/// </summary>
private void OnEmptyGroupClick(object? sender, PointerPressedEventArgs e)
{
    if (sender is not Border border) return;
    if (border.DataContext is not PlayerGroupItem item) return;

    // タグは "0" / "1"
    if (border.Tag is not string tagStr) return;
    if (!int.TryParse(tagStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var playerIndex)) return;

    // ファイル選択はクリア（以後は空グループ選択として扱う）
    var fileSet = (playerIndex == 0) ? _selectedFiles0 : _selectedFiles1;
    fileSet.Clear();

    if (playerIndex == 0)
    {
        _lastSelectedFile0 = null;
        _selectedEmptyGroup0 = item.Name;
    }
    else
    {
        _lastSelectedFile1 = null;
        _selectedEmptyGroup1 = item.Name;
    }

    ApplySelectionVisual(playerIndex);
    // Marking the event handled stops the press from bubbling to outer handlers.
    e.Handled = true;
}
/// <summary>
/// Returns every press field to its idle value; -1 for the player index is what the move and
/// release handlers treat as no press.
/// </summary>
private void ResetPressState()
{
    _pressPoint = null;
    _pressFileName = null;
    _pressGroupName = null;
    _pressPlayerIndex = -1;
    _pressCtrl = false;
    _pressShift = false;
    _pressEventArgs = null; // ★追加
    _isDragging = false;
}

// ---- Drop target（メインドラッグ処理の代理・別グループへの移動を実行） [25.11.07] ----

private static string? TryGetDragPayload(DragEventArgs e)
{
    var data = e.DataTransfer;
    if (data is null) return null;
    // Returns null when the drag carries no data in this window's file format, which the drag
    // handlers treat as a foreign drag.
    return data.TryGetValue(PlayerFileFormat);
}

private int GetPlayerIndexForExpander(Expander? exp)
{
    // The player is found by which collection holds the Expander's group item, so an Expander
    // whose DataContext is not a listed group yields -1.
    if (exp?.DataContext is not PlayerGroupItem item)
        return -1;

    // ソースを PlayGroup0Items/PlayGroup1Items どちらに属するかで判定
    if (PlayGroup0Items.Contains(item)) return 0;
    if (PlayGroup1Items.Contains(item)) return 1;

    return -1;
}

private static int GetSourcePlayerIndex(DragEventArgs e)
{
    var payload = TryGetDragPayload(e);
    if (string.IsNullOrEmpty(payload)) return -1;

    // Splitting into at most two parts keeps a '|' inside the file name intact; only the text
    // before the first '|' is parsed here.
    var parts = payload.Split('|', 2);
    if (parts.Length < 1) return -1;

    return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pIdx)
        ? pIdx
        : -1;
}

private void OnGroupDragEnter(object? sender, DragEventArgs e)
{
    if (TryGetDragPayload(e) is null)
    {
        e.DragEffects = DragDropEffects.None;
        return;
    }

    var srcPlayer = GetSourcePlayerIndex(e); // 0 or 1（同じプレイヤー内だけ許可）
    var dstPlayer = GetPlayerIndexForExpander(sender as Expander);

    // Drops are allowed only within the same player; a drag from player 0 over a player 1 group
    // shows no drop effect.
    if (srcPlayer != dstPlayer || srcPlayer < 0)
    {
        e.DragEffects = DragDropEffects.None;
        return;
    }

    // The dropTarget class is added once on enter and removed on leave and on drop.
    if (sender is Expander exp && !exp.Classes.Contains("dropTarget"))
        exp.Classes.Add("dropTarget");

    e.DragEffects = DragDropEffects.Move;
}

private void OnGroupDragLeave(object? sender, DragEventArgs e)
{
    if (sender is Expander exp)
        exp.Classes.Remove("dropTarget");
}

private void OnGroupDragOver(object? sender, DragEventArgs e)
{
    if (TryGetDragPayload(e) is null)
    {
        e.DragEffects = DragDropEffects.None;
        return;
    }

    var srcPlayer = GetSourcePlayerIndex(e);
    var dstPlayer = GetPlayerIndexForExpander(sender as Expander);

    if (srcPlayer != dstPlayer || srcPlayer < 0)
    {
        e.DragEffects = DragDropEffects.None;
        return;
    }

    e.DragEffects = DragDropEffects.Move;
}

private async void OnGroupDrop(object? sender, DragEventArgs e)
{
    // The highlight is removed first so it clears even when the drop is rejected below.
    if (sender is Expander exp0)
        exp0.Classes.Remove("dropTarget");

    var payload = TryGetDragPayload(e);
    if (string.IsNullOrEmpty(payload)) return;

    var parts = payload.Split('|', 2);
    if (parts.Length != 2) return;
    if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var playerIndex)) return;

    // ドロップ先グループ名（ドロップした Expander から取得）
    if (sender is not Expander exp) return;
    // The destination name comes from the Expander's Tag, while the player check below uses its
    // DataContext.
    if (exp.Tag is not string dstGroup) return;

    var dstPlayer = GetPlayerIndexForExpander(exp);

    if (dstPlayer != playerIndex || dstPlayer < 0)
    {
        e.DragEffects = DragDropEffects.None;
        return;
    }

    e.DragEffects = DragDropEffects.Move;

    // === サーバー送信 ===
    var selectedFiles = (playerIndex == 0 ? _selectedFiles0 : _selectedFiles1).ToList();
    // A dragged file outside the current selection is moved on its own.
    if (!selectedFiles.Contains(parts[1])) selectedFiles = new List<string> { parts[1] };
    // With nothing to move the drop sends nothing and no refresh happens.
    if (selectedFiles.Count == 0) return;

    var groups = playerIndex == 0 ? PlayGroup0Items : PlayGroup1Items;

    var dstGroupEsc = EscapeJson(dstGroup);

    // 各ファイルの現在の元グループを探して moveGroup を送る
    foreach (var fileName in selectedFiles)
{
    string? srcGroup = null;

    foreach (var g in groups)
    {
        if (g.Members.Contains(fileName))
        {
            srcGroup = g.Name;
            break;
        }
    }

    // Files not found in any group, and files already in the destination, are skipped, so a drop
    // may send zero messages.
    if (srcGroup is null) continue;

    // すでに同じグループなら送らない
    if (string.Equals(srcGroup, dstGroup)) continue;

    var fileEsc = EscapeJson(fileName);
    var srcEsc  = EscapeJson(srcGroup);

    // One message per file, for example value [0,"a.mp4","Group_1","Group_2"]; each send is
    // awaited before the next.
    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"moveGroup\",\"type\":\"set\",\"value\":[{playerIndex},\"{fileEsc}\",\"{srcEsc}\",\"{dstGroupEsc}\"]}}"
    ) ?? Task.CompletedTask);
}

    // サーバー側の反映を待つ
    await Task.Delay(150);

    // 同じプレイヤーのグループを再取得（指定通り1度だけ）
    await RefreshAfterGroupChangeAsync(playerIndex);
}

        /// ▶◀◼▮▮

private async void OnPrevClick(object? sender, RoutedEventArgs e)
{
    // Prev and Next follow their command with a playFileName request for that player.
    int playerIndex = GetPlayerIndexFromButton(sender);
    if (playerIndex < 0) return;

    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playPrev\",\"type\":\"set\",\"value\":[{playerIndex}]}}"
    ) ?? Task.CompletedTask);

    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playFileName\",\"type\":\"get\",\"value\":[{playerIndex}]}}"
    ) ?? Task.CompletedTask);
}

private async void OnPlayClick(object? sender, RoutedEventArgs e)
{
    int playerIndex = GetPlayerIndexFromButton(sender);
    if (playerIndex < 0) return;

    // playPause takes 1 here and 0 in OnPauseClick, and both follow with a playStatus request.
    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playPause\",\"type\":\"set\",\"value\":[{playerIndex},1]}}"
    ) ?? Task.CompletedTask);

    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playStatus\",\"type\":\"get\",\"value\":[{playerIndex}]}}"
    ) ?? Task.CompletedTask);
}

private async void OnPauseClick(object? sender, RoutedEventArgs e)
{
    int playerIndex = GetPlayerIndexFromButton(sender);
    if (playerIndex < 0) return;

    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playPause\",\"type\":\"set\",\"value\":[{playerIndex},0]}}"
    ) ?? Task.CompletedTask);

    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playStatus\",\"type\":\"get\",\"value\":[{playerIndex}]}}"
    ) ?? Task.CompletedTask);
}

private async void OnNextClick(object? sender, RoutedEventArgs e)
{
    int playerIndex = GetPlayerIndexFromButton(sender);
    if (playerIndex < 0) return;

    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playNext\",\"type\":\"set\",\"value\":[{playerIndex}]}}"
    ) ?? Task.CompletedTask);

    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playFileName\",\"type\":\"get\",\"value\":[{playerIndex}]}}"
    ) ?? Task.CompletedTask);
}

private async void OnStopClick(object? sender, RoutedEventArgs e)
{
    int playerIndex = GetPlayerIndexFromButton(sender);
    if (playerIndex < 0) return;

    // Unlike the other buttons, Stop sends no follow-up request and resets the player's selection,
    // play state, time labels and current file locally.
    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playClose\",\"type\":\"set\",\"value\":[{playerIndex}]}}"
    ) ?? Task.CompletedTask);

    // 停止は今は即時にUI反映（ステータス購読未実装でもOK）
    ClearSelection(playerIndex);
    if (playerIndex == 0) playGroupStatus0 = 0;
    else playGroupStatus1 = 0;
    UpdatePlayButtonState(playerIndex);
    UpdatePlayProgress(playerIndex, 0, 0);
    UpdateCurrentFile(playerIndex, string.Empty);
}

// Group操作（selection集合 + _lastSelectedFile*）の対象グループ名を決定するための補助。
private string? GetSelectedGroupName(int playerIndex)
{
    // 1. 空グループの選択状態が最優先
    var emptyGroup = (playerIndex == 0) ? _selectedEmptyGroup0 : _selectedEmptyGroup1;
    // An empty-group choice wins only while a group of that name still exists; otherwise the group
    // is found from the anchor file.
    if (!string.IsNullOrEmpty(emptyGroup))
    {
        var groups = (playerIndex == 0) ? PlayGroup0Items : PlayGroup1Items;
        if (groups.Any(g => g.Name == emptyGroup))
            return emptyGroup;
    }

    // 2. ファイルからの逆引き
    var last = (playerIndex == 0) ? _lastSelectedFile0 : _lastSelectedFile1;
    if (string.IsNullOrEmpty(last))
        return null;

    var targetGroups = (playerIndex == 0) ? PlayGroup0Items : PlayGroup1Items;
    foreach (var g in targetGroups)
    {
        // Returns the first group whose members contain the anchor file, or null when no group
        // does.
        if (g.Members.Contains(last))
            return g.Name;
    }

    return null;
}

// === Group +(Add) / -(Remove) ボタン用ハンドラ群 ===

/// "Group_1", "Group_2", ... の中から未使用名を探す
private string GenerateUniqueGroupName(int playerIndex)
{
    // その時点で見えているグループ名（大文字小文字は区別しない）
    var existingNames = new HashSet<string>(
        (playerIndex == 0 ? PlayGroup0Items : PlayGroup1Items)
            .Select(g => g.Name),
        StringComparer.OrdinalIgnoreCase);

    // Counts up from Group_1 until a name is unused, ignoring case: with Group_1 and group_2
    // present, the result is Group_3.
    int idx = 1;
    string candidate;
    do
    {
        candidate = $"Group_{idx}";
        idx++;
    } while (existingNames.Contains(candidate));

    return candidate;
}

private async void OnCreateGroupClick(object? sender, RoutedEventArgs e)
{
    int playerIndex = GetPlayerIndexFromButton(sender);
    if (playerIndex < 0) return;

    var lastFile = (playerIndex == 0) ? _lastSelectedFile0 : _lastSelectedFile1;
    // A group is created only when there is an anchor file; after an empty-group click the anchor
    // is null and this returns.
    if (string.IsNullOrEmpty(lastFile)) return;

    var newName = GenerateUniqueGroupName(playerIndex);

    var nameEsc = EscapeJson(newName);
    var lastEsc = EscapeJson(lastFile);

    // createGroup を受け付けないデバイスでは joinGroup を使う
var payloadCreateOrJoin = DeviceCapabilities.Current.CreatesGroupViaJoin
    ? $"{{\"id\":\"joinGroup\",\"type\":\"set\",\"value\":[{playerIndex},\"{lastEsc}\",\"{nameEsc}\"]}}"
    : $"{{\"id\":\"createGroup\",\"type\":\"set\",\"value\":[{playerIndex},\"{nameEsc}\",\"{lastEsc}\"]}}";

// ここが UI 側から送っている createGroup
await (_viewModel?.SendJsonAsyncFromVm(payloadCreateOrJoin) ?? Task.CompletedTask);   

       // 選択されているその他のファイルをまとめて新グループへ移動
    var selectedSet = (playerIndex == 0) ? _selectedFiles0 : _selectedFiles1;
    // The anchor file already went to the new group with the create command, so only the other
    // selected files are moved here.
    var others = selectedSet.Where(f => !string.Equals(f, lastFile)).ToList();

    if (others.Count > 0)
    {
        // 新グループを作った直後に他メンバーを moveGroup
        // サーバの反映を少し待ってから実行
        await Task.Delay(120);

        // This is the list from before the new group was made, so each file is looked up in its
        // old group and moved to newName.
        var groups = (playerIndex == 0) ? PlayGroup0Items : PlayGroup1Items;

        foreach (var file in others)
        {
            string? srcGroup = null;
            foreach (var g in groups)
            {
                if (g.Members.Contains(file))
                {
                    srcGroup = g.Name;
                    break;
                }
            }

            if (srcGroup is null) continue;
            if (string.Equals(srcGroup, newName)) continue;

            var fileEsc = EscapeJson(file);
            var srcEsc  = EscapeJson(srcGroup);

            await (_viewModel?.SendJsonAsyncFromVm(
                $"{{\"id\":\"moveGroup\",\"type\":\"set\",\"value\":[{playerIndex},\"{fileEsc}\",\"{srcEsc}\",\"{nameEsc}\"]}}"
            ) ?? Task.CompletedTask);
        }
    }
    
    // UI 側で「現在のグループ一覧」を取り直して再描画

    await Task.Delay(150);

    await RefreshAfterGroupChangeAsync(playerIndex);
}

private async void OnRemoveGroupClick(object? sender, RoutedEventArgs e)
{
    int playerIndex = GetPlayerIndexFromButton(sender);
    if (playerIndex < 0) return;

    var groupName = GetSelectedGroupName(playerIndex);
    // The target comes from GetSelectedGroupName, so an empty-group choice takes priority over the
    // group of the anchor file.
    if (string.IsNullOrEmpty(groupName)) return;  // 対象なしなら何もしない

    var nameEsc = EscapeJson(groupName);
    var payload = $"{{\"id\":\"removeGroup\",\"type\":\"set\",\"value\":[{playerIndex},\"{nameEsc}\"]}}";

    await (_viewModel?.SendJsonAsyncFromVm(payload)
           ?? Task.CompletedTask);

    // 削除後はサーバで再構成されたグループリストを再取得して再描画する
    await Task.Delay(120);
    await RefreshAfterGroupChangeAsync(playerIndex);
}

// ---- Group rename (double-tap → TextBox) ----

private void StartRename(PlayerGroupItem target)
{
    // 既に別グループを編集中なら、その編集はキャンセルする
    CancelActiveRename();

    // The original name is saved separately because the edit writes straight into item.Name;
    // CancelActiveRename restores from it.
    _renamingGroup = target;
    _renamingOriginalName = target.Name;
    target.IsRenaming = true;

    // TextBox が Visual Tree に乗った後にフォーカスを当てる
    Dispatcher.UIThread.Post(() =>
    {
        FocusRenameTextBox(target);
    }, DispatcherPriority.Loaded);
}

private void FocusRenameTextBox(PlayerGroupItem item)
{
    // playGroup0 / playGroup1 それぞれから該当 TextBox を探す
    foreach (var itemsControl in new[] { playGroup0, playGroup1 })
    {
        if (itemsControl == null) continue;

        // ItemsControl 配下の TextBox を走査
        foreach (var tb in itemsControl.GetVisualDescendants().OfType<TextBox>())
        {
            // The box is matched by reference to the group item and must be visible, which skips
            // boxes of groups not being renamed.
            if (ReferenceEquals(tb.DataContext, item) && tb.IsVisible)
            {
                tb.Focus();
                tb.SelectAll();
                return;
            }
        }
    }
}

private async void OnRenameTextBoxKeyDown(object? sender, KeyEventArgs e)
{
    if (sender is not TextBox tb) return;
    if (tb.DataContext is not PlayerGroupItem item) return;

    if (e.Key == Key.Enter)
    {
        e.Handled = true;
        await CommitRenameAsync(item);
    }
    else if (e.Key == Key.Escape)
    {
        e.Handled = true;
        CancelActiveRename();
    }
}

/// <summary>
/// Losing focus cancels, so leaving the box without Enter always restores the old name.
/// </summary>
private void OnRenameTextBoxLostFocus(object? sender, FocusChangedEventArgs e)
{
    if (sender is not TextBox tb) return;
    if (tb.DataContext is not PlayerGroupItem item) return;

    // すでに編集中でない（確定済み）なら何もしない
    if (!item.IsRenaming) return;

    // フォーカスが外れた場合：編集をキャンセルとして扱う
    CancelActiveRename();
}

private async Task CommitRenameAsync(PlayerGroupItem item)
{
    // CommitRenameAsync clears IsRenaming before its first await, so a LostFocus that follows
    // Enter returns early at that check instead of undoing the new name.
    if (!item.IsRenaming) return;

    // The new name is the trimmed text now in item.Name; whitespace only is treated like empty and
    // the old name is restored.
    var newName = item.Name?.Trim() ?? string.Empty;
    var oldName = _renamingOriginalName ?? string.Empty;

    // ここで編集状態は終了させておく
    item.IsRenaming = false;
    _renamingGroup = null;
    _renamingOriginalName = null;

    // 元の名前に戻して終了する
    if (string.IsNullOrEmpty(newName))
    {
        item.Name = oldName;
        return;
    }

    // 名前が実質変わっていなければ何もしない
    if (string.Equals(newName, oldName))
        return;

    // 「どのプレイヤーのグループか」を特定（List0/List1）
    int playerIndex;
    // A group found in neither list is not sent, and its Name keeps the edited text.
    if (PlayGroup0Items.Contains(item))
        playerIndex = 0;
    else if (PlayGroup1Items.Contains(item))
        playerIndex = 1;
    else
        return;

    // サーバに送るペイロードを組み立て
    var oldEsc = EscapeJson(oldName);
    var newEsc = EscapeJson(newName);

    var payload =
        $"{{\"id\":\"renameGroup\",\"type\":\"set\",\"value\":[{playerIndex},\"{oldEsc}\",\"{newEsc}\"]}}";

    await (_viewModel?.SendJsonAsyncFromVm(payload)
           ?? Task.CompletedTask);

    // サーバ側で再構成された group リストを取り直して再描画
    await Task.Delay(120);
    await RefreshAfterGroupChangeAsync(playerIndex);
}

private void CancelActiveRename()
{
    // Doing nothing when no rename is active makes this safe to call from StartRename and from
    // both TextBox handlers.
    if (_renamingGroup == null)
        return;

    // 元の名前に戻す
    if (_renamingOriginalName != null)
        _renamingGroup.Name = _renamingOriginalName;

    _renamingGroup.IsRenaming = false;
    _renamingGroup = null;
    _renamingOriginalName = null;
}


        /// ボタンsenderから、そのボタンが属するプレイヤのインデックスを取得する。sender.Name の末尾が "0" / "1" で区別する。
        /// sender のコントロール名
        ///   0 or 1 : プレイヤの序数（どちらでもないなら -1）
private static int GetPlayerIndexFromButton(object? sender)
{
    // Only the last character of the name is checked, so "Play1" gives 1 and any name ending in
    // "0" gives 0.
    if (sender is not Button b) return -1;
    if (string.IsNullOrEmpty(b.Name)) return -1;

    // Gen0/Gen1 と Play0/Play1 の両方に対応
    if (b.Name.EndsWith("0")) return 0;
    if (b.Name.EndsWith("1")) return 1;
    return -1;
}
// JSON文字列用エスケープ
private static string EscapeJson(string input) =>
    input.Replace("\\", "\\\\").Replace("\"", "\\\"");

// --- Change Group/File 後の再取得とUIリセット ---
// サーバ側の内部配列を取り直し、プレイヤ分のグループ一覧と再生状態を更新し、
// 画面上の選択状態(青枠/灰色)もリセットする
private async Task RefreshAfterGroupChangeAsync(int playerIndex)
{
    // 1. 画面上の選択(青枠/灰色)を解除
    _selectedFiles0.Clear();
    _selectedFiles1.Clear();
    _lastSelectedFile0 = null;
    _lastSelectedFile1 = null;
    _selectedEmptyGroup0 = null;
    _selectedEmptyGroup1 = null;

    ApplySelectionVisual(0);
    ApplySelectionVisual(1);

    // 2. サーバから、group名・ファイル名リストを再取得
    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playGroups\",\"type\":\"get\",\"value\":[{playerIndex}]}}"
    ) ?? Task.CompletedTask);

    await (_viewModel?.SendJsonAsyncFromVm(
        $"{{\"id\":\"playFileName\",\"type\":\"get\",\"value\":[0]}}"
    ) ?? Task.CompletedTask);

    if (_hasSecondPlayer)
    {
        await (_viewModel?.SendJsonAsyncFromVm(
            $"{{\"id\":\"playFileName\",\"type\":\"get\",\"value\":[1]}}"
        ) ?? Task.CompletedTask);
    }
}

// ---- 再生進行状況（Current / Remaining, hh:mm:ss） ---- [26.04.11] -----
public void UpdatePlayProgress(int playerIndex, int currentSeconds, int remainingSeconds)
{
    var currentText = playerIndex == 0 ? CurrentTime0 : CurrentTime1;
    var remainingText = playerIndex == 0 ? RemainingTime0 : RemainingTime1;
    // A missing label for a player is skipped, and the time labels are reset to 00:00:00 by
    // OnStopClick.
    if (currentText != null) currentText.Text = FormatHms(currentSeconds);
    if (remainingText != null) remainingText.Text = FormatHms(remainingSeconds);
}

private static string FormatHms(int totalSeconds)
{
    // Negative input shows as 00:00:00; 3725 gives 01:02:05, and hours are not capped, so 360000
    // gives 100:00:00.
    if (totalSeconds < 0) totalSeconds = 0;
    int h = totalSeconds / 3600;
    int m = (totalSeconds % 3600) / 60;
    int s = totalSeconds % 60;
    return $"{h:D2}:{m:D2}:{s:D2}";
}
}
}
