/*
 * Shows the rack items that are not in the basket as a row of garments and turns mouse gestures on
 * them into clipboard copies, selection changes, reorders, basket moves and drag-and-drop. All
 * item state lives in PhotoRackManager.Shared, and RefreshItems rebuilds the list from it on every
 * RackChanged, so the view keeps no list of its own. Mouse-down handlers record the press point,
 * move handlers turn the press into a drag once the pointer moves 5 units on either axis, and up
 * handlers treat a press that never became a drag as a click. StartOleDrag runs
 * DragDrop.DoDragDrop, drives the floating cloth and format wheel overlays from its feedback
 * callbacks, and then decides whether to convert, move to the basket or leave the items alone.
 * Drops back onto the rack either reorder one item by how far the cursor moved or hang new files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EltaZa.Core.Services;
using EltaZa.Windows.Services;

namespace EltaZa.Windows.Views;

/// <summary>
/// Clothesline hanger rack.
///
/// Interaction model:
///   - Thumbnails render as "hanging garments" – you drag the garment itself.
///   - Plain click copies the item to the clipboard; Ctrl/Shift+click toggles selection.
///   - Grab All pill: click selects/deselects all, drag moves the selection (or the whole rack).
///   - Dragging a garment fires DragStateChanged(true) so the parent can react; dropping
///     on the basket zone moves the items to the basket.
///   - Holding Alt or X while dragging shows the Format Wheel:
///       copy    → Copies image to system clipboard (bitmap only)
///       other   → Converts the image file to that format and places the file on clipboard.
/// </summary>
public partial class ClothesHangerRackView : UserControl
{
    /// <summary>
    /// Raised with true just before the drag starts and with false from StartOleDrag's finally
    /// block once the drag ends.
    /// </summary>
    public event Action<bool>? DragStateChanged;

    /// <summary>
    /// Press point in this control's coordinates, compared against the 5-unit drag threshold.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Cursor X in screen pixels at the press, which OnRackFileDrop uses to count how many slots a
    /// dropped item moves.
    /// </summary>
    private double _dragStartScreenX;
    /// <summary>
    /// Garment under the pressed button. It is cleared when a drag begins or a click is handled, so
    /// a later mouse-up without a fresh press does nothing.
    /// </summary>
    private RackPhotoItem? _dragCandidate;
    /// <summary>
    /// Marks that the press started on the Grab All pill, so the pill's move and up handlers can
    /// tell their gesture apart from a garment gesture.
    /// </summary>
    private bool _draggingBundle;
    /// <summary>
    /// Set once the threshold is crossed. The up handlers check it so that a finished drag is not
    /// also handled as a click.
    /// </summary>
    private bool _dragStarted;

    /// <summary>
    /// Both overlays are created on first use and reused for later drags.
    /// </summary>
    private FloatingClothOverlayWindow? _floatingCloth;
    private FormatWheelOverlayWindow? _wheelOverlay;

    public ClothesHangerRackView()
    {
        // The list is filled once here; the RackChanged subscription then repopulates it whenever
        // the shared manager changes.
        InitializeComponent();
        RefreshItems();
        PhotoRackManager.Shared.RackChanged += RefreshItems;
    }

    private void RefreshItems()
    {
        // The update is queued on the UI dispatcher rather than run inline, so it also works when
        // RackChanged is raised off the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            var rackItems = PhotoRackManager.Shared.Items.Where(i => !i.IsInBasket).ToList();
            HangersList.ItemsSource = rackItems;
            EmptyStatePanel.Visibility = rackItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var selectedCount = rackItems.Count(i => i.IsSelected);
            // The pill shows for two or more items, or whenever anything is selected. For example,
            // one unselected item hides it, one selected item shows "1 selected", and three
            // unselected items show "Grab All (3)".
            if (rackItems.Count > 1 || selectedCount > 0)
            {
                GrabAllPill.Visibility = Visibility.Visible;
                GrabAllLabel.Text = selectedCount > 0
                    ? $"{selectedCount} selected"
                    : $"Grab All ({rackItems.Count})";
            }
            else
            {
                GrabAllPill.Visibility = Visibility.Collapsed;
            }
        });
    }

    // --- Drop handlers ---

    private void OnRackDragOver(object sender, DragEventArgs e)
    {
        // Rack ids mean the drag came from this view, so it is offered as a move. Otherwise only a
        // file drop is accepted, and it is offered as a copy.
        if (e.Data.GetDataPresent("EltaZaRackIds"))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            return;
        }
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnRackFileDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("EltaZaRackIds") && e.Data.GetData("EltaZaRackIds") is Guid[] rackIds)
        {
            // Only a single-item internal drag reorders. A multi-item internal drag falls through
            // to the file-drop branch, because StartOleDrag puts a file list in the same data
            // object.
            if (rackIds.Length == 1)
            {
                // Internal horizontal reorder
                Win32Interop.GetCursorPos(out var pt);
                const double itemWidth = 96.0;
                // The 96 matches one garment slot: an 88-wide Grid plus a 4 margin on each side,
                // scaled to device pixels like the cursor. At 100% a drop 200 pixels right of the
                // press gives 200 / 96 ≈ 2.08, which rounds to 2 slots right. A drop 40 pixels left
                // gives −0.42, which rounds to 0, so nothing moves.
                int steps = (int)Math.Round((pt.X - _dragStartScreenX) / (itemWidth * VisualTreeHelper.GetDpi(this).DpiScaleX));
                // Steps is negative when the drop lands left of the press point and positive when
                // it lands right of it.
                if (steps != 0)
                {
                    PhotoRackManager.Shared.MoveItem(rackIds[0], steps);
                    ShowTransientFeedback("Reordered rack ✓");
                }
                e.Handled = true;
                return;
            }
        }

        if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            int added = 0;
            foreach (var f in files)
            {
                // File.Exists is false for directories and missing paths, so those are skipped and
                // not counted.
                if (File.Exists(f))
                {
                    PhotoRackManager.Shared.AddPhotoFromFile(f);
                    added++;
                }
            }
            if (added > 0)
            {
                ShowTransientFeedback($"Hung {added} item(s) on rack ✓");
            }
            e.Handled = true;
        }
    }

    // --- Drag orchestration ---

    private void OnGarmentMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Records the local press point for the threshold and the screen X for reordering, and
        // resets flags left over from the previous gesture.
        _dragStart = e.GetPosition(this);
        Win32Interop.GetCursorPos(out var pt);
        _dragStartScreenX = pt.X;
        // The item comes from the Tag of the element that raised the event. If that Tag is not a
        // RackPhotoItem there is no candidate, so neither a drag nor a click follows.
        _dragCandidate = (sender as FrameworkElement)?.Tag as RackPhotoItem;
        _draggingBundle = false;
        _dragStarted = false;
    }

    private void OnGarmentMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        if (_dragCandidate == null || _dragStarted) return;

        var pos = e.GetPosition(this);
        var dx = Math.Abs(pos.X - _dragStart.X);
        var dy = Math.Abs(pos.Y - _dragStart.Y);
        if (dx < 5 && dy < 5) return; // not yet a drag

        // Clearing the candidate here means the mouse-up that ends the drag finds nothing to
        // click.
        _dragStarted = true;
        var lead = _dragCandidate;
        _dragCandidate = null;

        var activeItems = PhotoRackManager.Shared.Items.Where(i => !i.IsInBasket).ToList();
        var selected = activeItems.Where(i => i.IsSelected).ToList();
        // If the pressed garment is in the selection, the whole selection is dragged; otherwise
        // only that garment is, and the selection is left alone. For example, with A and B
        // selected, dragging B drags A and B, while dragging C drags just C.
        var items = selected.Any(i => i.Id == lead.Id)
            ? selected
            : new List<RackPhotoItem> { lead };

        // StartOleDrag does not return until the drop or cancel has finished.
        StartOleDrag(items);
    }

    private void OnGarmentMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStarted) return;
        var item = _dragCandidate;
        _dragCandidate = null;
        if (item == null) return;

        var mods = Keyboard.Modifiers;
        // Ctrl or Shift toggles this item's selection and does not copy it.
        if (mods.HasFlag(ModifierKeys.Control) || mods.HasFlag(ModifierKeys.Shift))
        {
            PhotoRackManager.Shared.ToggleSelection(item.Id);
            return;
        }

        // Plain click → copy this item to clipboard.
        // (Selection ring is still drawn from IsSelected so the user sees which
        // garments are queued for multi-drag via Grab All / Ctrl+click.)
        PhotoRackManager.Shared.CopyItemToClipboard(item);
        // Items that carry CopiedText report a text copy; all others report their file name.
        ShowTransientFeedback(item.CopiedText != null ? "Copied text to clipboard ✓" : $"Copied {item.FileName} ✓");
    }

    private void OnGrabAllMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        Win32Interop.GetCursorPos(out var pt);
        _dragStartScreenX = pt.X;
        _draggingBundle = true;
        _dragStarted = false;
    }

    private void OnGrabAllMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || !_draggingBundle || _dragStarted) return;
        var pos = e.GetPosition(this);
        var dx = Math.Abs(pos.X - _dragStart.X);
        var dy = Math.Abs(pos.Y - _dragStart.Y);
        if (dx < 5 && dy < 5) return;

        _dragStarted = true;
        // With _dragStarted set and _draggingBundle cleared, OnGrabAllMouseUp will not also treat
        // this gesture as a click.
        _draggingBundle = false;
        var all = PhotoRackManager.Shared.Items.Where(i => !i.IsInBasket).ToList();
        var selected = all.Where(i => i.IsSelected).ToList();
        // The selected items are dragged if there are any, otherwise every item on the rack. For
        // example, with 2 of 5 selected, those 2 are dragged; with none selected, all 5 are.
        StartOleDrag(selected.Count > 0 ? selected : all);
    }

    private void OnGrabAllMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A click counts only when the press began on the pill and never crossed the drag
        // threshold.
        if (_dragStarted) return;
        if (!_draggingBundle) return;
        _draggingBundle = false;

        // Click (no drag) toggles select/deselect all on the rack
        var all = PhotoRackManager.Shared.Items.Where(i => !i.IsInBasket).ToList();
        // Deselect all if anything is currently selected, else select all
        if (all.Any(i => i.IsSelected))
        {
            PhotoRackManager.Shared.ClearSelection();
        }
        else
        {
            PhotoRackManager.Shared.SelectAll();
        }
    }

    private void StartOleDrag(List<RackPhotoItem> items)
    {
        // Items whose files no longer exist are left out of paths. If none remain, the method
        // returns before any event or overlay. The items list itself keeps its full length, so the
        // overlay count and the rack ids below still include those items.
        var paths = items.Select(i => i.FilePath).Where(File.Exists).ToList();
        if (paths.Count == 0) return;

        DragStateChanged?.Invoke(true);

        // Setup desktop floating cloth drag overlay window
        _floatingCloth ??= new FloatingClothOverlayWindow();
        // The overlay previews the first existing file and shows the count of all items passed in.
        _floatingCloth.BeginDrag(paths[0], items.Count);

        // Set by the Escape check in OnQueryContinueDrag. After DoDragDrop returns it skips both
        // the wheel action and the basket handling.
        bool cancelled = false;

        // This control raises GiveFeedback and QueryContinueDrag repeatedly while DoDragDrop runs.
        // These handlers use that to animate the cloth, poll the wheel keys and track the basket.
        void OnGiveFeedback(object s, GiveFeedbackEventArgs args)
        {
            _floatingCloth?.StepAndRepaint();

            // Alt (0x12) or X (0x58) held
            if (Win32Interop.IsKeyDown(0x12) || Win32Interop.IsKeyDown(0x58))
            {
                // The first callback with the key held shows the wheel. Later callbacks only
                // update its selection from the cursor.
                if (_wheelOverlay == null || !_wheelOverlay.IsVisible)
                {
                    _wheelOverlay ??= new FormatWheelOverlayWindow();
                    _wheelOverlay.ShowCenteredAtCursor();
                }
                else
                {
                    _wheelOverlay.UpdateSelectionFromCursor();
                }
            }
            else
            {
                // Releasing the key hides the wheel. The check after the drop also requires
                // IsVisible, so a wheel hidden this way applies no format.
                if (_wheelOverlay != null && _wheelOverlay.IsVisible)
                {
                    _wheelOverlay.Hide();
                }
            }

            // The highlight is recomputed from the cursor position on every callback, separately
            // from the basket zone's DragEnter and DragLeave handlers.
            UpdateBasketHoverHighlight(IsCursorOverBasket());
            args.UseDefaultCursors = true;
            args.Handled = true;
        }

        void OnQueryContinueDrag(object s, QueryContinueDragEventArgs args)
        {
            // Performs the same overlay and highlight updates as OnGiveFeedback, and is also the
            // handler that can cancel the drag.
            _floatingCloth?.StepAndRepaint();

            // Alt (0x12) or X (0x58) held
            if (Win32Interop.IsKeyDown(0x12) || Win32Interop.IsKeyDown(0x58))
            {
                if (_wheelOverlay == null || !_wheelOverlay.IsVisible)
                {
                    _wheelOverlay ??= new FormatWheelOverlayWindow();
                    _wheelOverlay.ShowCenteredAtCursor();
                }
                else
                {
                    _wheelOverlay.UpdateSelectionFromCursor();
                }
            }
            else
            {
                if (_wheelOverlay != null && _wheelOverlay.IsVisible)
                {
                    _wheelOverlay.Hide();
                }
            }

            UpdateBasketHoverHighlight(IsCursorOverBasket());

            // Escape (0x1B)
            if (args.EscapePressed || Win32Interop.IsKeyDown(0x1B))
            {
                cancelled = true;
                args.Action = DragAction.Cancel;
                args.Handled = true;
            }
        }

        // The handlers are attached just before the drag and detached in finally, so repeated
        // drags do not stack them.
        GiveFeedback += OnGiveFeedback;
        QueryContinueDrag += OnQueryContinueDrag;

        try
        {
            var data = new DataObject();
            var fileList = new System.Collections.Specialized.StringCollection();
            foreach (var p in paths)
            {
                fileList.Add(p);
            }
            data.SetFileDropList(fileList);
            // Ids go under a custom format so this view's drop handlers can tell an internal drag
            // from an outside file drop. The ids cover all items, while the file list holds only
            // existing paths.
            data.SetData("EltaZaRackIds", items.Select(i => i.Id).ToArray());

            // Text or a bitmap is attached only for a single-file drag, from the item that owns
            // that file. CopiedText takes priority over the image.
            if (paths.Count == 1)
            {
                // paths[0] came from one of the items, so First finds a match. If several items
                // share that path, the first one is used.
                var single = items.First(i => i.FilePath == paths[0]);
                if (single.CopiedText != null)
                {
                    data.SetText(single.CopiedText);
                }
                else if (single.Thumbnail != null)
                {
                    try
                    {
                        // If the bitmap fails to load, the drag still carries the file list and
                        // ids.
                        var image = new BitmapImage(new Uri(paths[0]));
                        data.SetImage(image);
                    }
                    catch
                    {
                    }
                }
            }

            // Runs its own message loop until the drop or cancel. The returned effect is what the
            // drop target reported.
            var result = DragDrop.DoDragDrop(this, data, DragDropEffects.Copy | DragDropEffects.Move);

            if (!cancelled)
            {
                // The wheel takes priority over the drop target: if the wheel is still open with
                // an extension chosen, only the first existing file is converted or copied,
                // whatever the target did.
                if (_wheelOverlay != null && _wheelOverlay.IsVisible && !string.IsNullOrEmpty(_wheelOverlay.SelectedExt))
                {
                    ApplyWheelAction(paths[0], _wheelOverlay.SelectedExt);
                }
                else if (result == DragDropEffects.None)
                {
                    if (IsCursorOverBasket())
                    {
                        // Explicit drag "pull-out" drop to basket = remove from list.
                        PhotoRackManager.Shared.RemoveItems(items.Select(i => i.Id));
                        ShowTransientFeedback("Moved to basket (Undo available)");
                    }
                    // Otherwise the garment stays on the clothesline.
                }
            }
        }
        finally
        {
            // Runs even if building the data object or the drag throws: handlers are detached, the
            // overlays are closed, the highlight is reset and DragStateChanged(false) is raised.
            GiveFeedback -= OnGiveFeedback;
            QueryContinueDrag -= OnQueryContinueDrag;
            _floatingCloth?.EndDrag();
            _wheelOverlay?.Hide();
            UpdateBasketHoverHighlight(false);
            DragStateChanged?.Invoke(false);
        }
    }

    private bool IsCursorOverBasket()
    {
        // Compares the cursor in screen pixels with the zone's bounds. PointToScreen gives device
        // pixels while ActualWidth and ActualHeight are in DIPs, so the size is scaled by the DPI
        // factor, and 8 pixels are added on every side. For example, a 100×60 DIP zone at 150%
        // becomes 150×90 pixels and is hit-tested as 166×106.
        if (!BasketDropZone.IsVisible) return false;
        // PointToScreen throws when the element has no presentation source, and that case counts
        // as not over the basket.
        try
        {
            Win32Interop.GetCursorPos(out var pt);
            var topLeft = BasketDropZone.PointToScreen(new Point(0, 0));
            var dpi = VisualTreeHelper.GetDpi(BasketDropZone);
            double wPx = BasketDropZone.ActualWidth * dpi.DpiScaleX;
            double hPx = BasketDropZone.ActualHeight * dpi.DpiScaleY;
            const double pad = 8.0;
            var r = new Rect(topLeft.X - pad, topLeft.Y - pad, wPx + pad * 2, hPx + pad * 2);
            return r.Contains(new Point(pt.X, pt.Y));
        }
        catch { return false; }
    }

    private void UpdateBasketHoverHighlight(bool hovered)
    {
        // The two alpha values, 145 and 22, make the hover state much stronger than the idle
        // state.
        BasketDropZone.Background = hovered
            ? new SolidColorBrush(Color.FromArgb(145, 239, 68, 68))
            : new SolidColorBrush(Color.FromArgb(22, 255, 255, 255));
    }

    private void OnBasketDragEnter(object sender, DragEventArgs e)
    {
        // Runs when the zone itself is the WPF drop target; the StartOleDrag callbacks set the
        // same highlight from the cursor position.
        UpdateBasketHoverHighlight(true);
        e.Handled = true;
    }

    private void OnBasketDragLeave(object sender, DragEventArgs e)
    {
        UpdateBasketHoverHighlight(false);
        e.Handled = true;
    }

    private void OnBasketDrop(object sender, DragEventArgs e)
    {
        UpdateBasketHoverHighlight(false);
        // Removes every id the drag carries, however many there are. Drops without rack ids, such
        // as outside files, are consumed without effect.
        if (e.Data.GetDataPresent("EltaZaRackIds") && e.Data.GetData("EltaZaRackIds") is Guid[] ids)
        {
            // Instant qualifying drop → Remove from list
            PhotoRackManager.Shared.RemoveItems(ids);
            ShowTransientFeedback("Moved to basket (Undo available)");
        }
        e.Handled = true;
    }

    private void ApplyWheelAction(string sourcePath, string wheelExt)
    {
        // "copy" in any letter case puts the decoded bitmap on the clipboard. Any other value is
        // mapped to a target format, and the converted file's path goes on the clipboard as a file
        // drop. A value FromExtension does not recognise does nothing and shows no message. Load
        // and conversion errors appear as feedback text rather than being thrown.
        if (string.Equals(wheelExt, "copy", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Capture is suppressed before each clipboard write this view makes directly, here
                // and in the conversion and OCR paths.
                ScreenshotCopyService.SuppressClipboardCapture(2.0);
                var image = new BitmapImage(new Uri(sourcePath));
                Clipboard.SetImage(image);
                ShowTransientFeedback("Copied image to clipboard ✓");
            }
            catch (Exception ex)
            {
                ShowTransientFeedback($"Copy failed: {ex.Message}");
            }
            return;
        }

        // Real conversion via Core BatchConverterService
        var target = TargetImageFormatExtensions.FromExtension(wheelExt);
        if (target != null)
        {
            try
            {
                // res is the converted file's path, which is used both for the clipboard file list
                // and for the message.
                var res = BatchConverterService.Shared.ConvertFile(sourcePath, target.Value, null);
                ScreenshotCopyService.SuppressClipboardCapture(2.0);
                Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { res });
                ShowTransientFeedback($"Converted to {Path.GetFileName(res)} ✓");
            }
            catch (Exception ex)
            {
                ShowTransientFeedback($"Convert failed: {ex.Message}");
            }
        }
    }

    // --- Context menu handlers ---

    private void OnMarkupClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item != null)
        {
            new ScreenshotMarkupWindow(item).Show();
        }
    }

    private async void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item is null) return;

        // The QuickLook bridge is tried first; the built-in preview window opens only when the
        // bridge reports false.
        var ok = await QuickLookBridgeService.TryToggleExternalQuickLookAsync(item.FilePath);
        if (!ok)
        {
            new QuickPreviewWindow(item.FilePath).Show();
        }
    }

    private void OnTogglePinClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item != null)
        {
            PhotoRackManager.Shared.TogglePin(item.Id);
        }
    }

    private void OnToggleSelectClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item != null)
        {
            PhotoRackManager.Shared.ToggleSelection(item.Id);
        }
    }

    private async void OnOcrCopyClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item is null) return;

        ShowTransientFeedback("Running Windows OCR...");
        // The await resumes on the UI thread, so the clipboard write and feedback after it run
        // there. A result that is only whitespace counts as no text.
        var text = await PhotoRackManager.Shared.ExtractTextWithWinRtOcrAsync(item.FilePath);
        if (!string.IsNullOrWhiteSpace(text))
        {
            ScreenshotCopyService.SuppressClipboardCapture(2.0);
            Clipboard.SetText(text);
            ShowTransientFeedback($"Copied {text.Length} OCR chars ✓");
        }
        else
        {
            ShowTransientFeedback("No text found in image");
        }
    }

    private void OnCopyImageClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item != null)
        {
            PhotoRackManager.Shared.CopyItemToClipboard(item);
            ShowTransientFeedback("Copied to clipboard ✓");
        }
    }

    private void OnCopyPathClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item != null)
        {
            PhotoRackManager.Shared.CopyFilePathToClipboard(item);
            ShowTransientFeedback("Copied path ✓");
        }
    }

    private void OnConvertMenuClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item is null) return;

        // The menu item's Tag holds either an extension or "copy", and is passed unchanged to the
        // same routine the format wheel uses.
        var tag = (sender as MenuItem)?.Tag as string;
        if (tag != null)
        {
            ApplyWheelAction(item.FilePath, tag);
        }
    }

    private void OnShowInExplorerClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item != null)
        {
            Win32Interop.OpenInWindowsExplorer(item.FilePath);
        }
    }

    private void OnRemoveItemClick(object sender, RoutedEventArgs e)
    {
        var item = GetContextItem(sender);
        if (item != null)
        {
            PhotoRackManager.Shared.RemoveItems(new[] { item.Id });
        }
    }

    private void OnUndoRemoveClick(object sender, RoutedEventArgs e)
    {
        PhotoRackManager.Shared.UndoLastRemoval();
    }

    private void OnBasketAllClick(object sender, RoutedEventArgs e)
    {
        PhotoRackManager.Shared.MoveAllToBasket();
    }

    private void ShowTransientFeedback(string text)
    {
        // Every call starts its own 3000 ms delay, and the first delay to finish restores the
        // hint. For example, messages shown at 0 s and 2 s both give way to the hint at 3 s.
        RackFeedbackText.Text = text;
        RackFeedbackText.Foreground = new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99));

        System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
        {
            // The delay's continuation may run off the UI thread, so the reset goes back through
            // the dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                RackFeedbackText.Text = "Click to copy • Drag to Explorer/apps • Alt/X+Drag for Format Wheel";
                RackFeedbackText.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
            });
        });
    }

    private static RackPhotoItem? GetContextItem(object sender)
    {
        // Walks up from the clicked MenuItem through nested submenus until one sits directly in a
        // ContextMenu, then reads the item from the Tag of the element the menu opened on. Returns
        // null if the sender is not a MenuItem, if no ContextMenu is reached, or if that Tag is
        // not a RackPhotoItem.
        var parentMenuItem = sender as MenuItem;
        while (parentMenuItem != null)
        {
            var contextMenu = parentMenuItem.Parent as ContextMenu;
            if (contextMenu != null)
            {
                var target = contextMenu.PlacementTarget as FrameworkElement;
                return target?.Tag as RackPhotoItem;
            }
            parentMenuItem = parentMenuItem.Parent as MenuItem;
        }
        return null;
    }
}
