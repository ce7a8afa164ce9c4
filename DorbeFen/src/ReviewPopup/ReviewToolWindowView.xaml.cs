using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DorbeFen.ReviewPopup
{
    /// <summary>
    /// Hosts the persistent review surface and forwards only navigation gestures to the view model.
    /// </summary>
    public partial class ReviewToolWindowView : UserControl
    {
        public ReviewToolWindowView()
        {
            InitializeComponent();
            // Keeps keyboard-driven selection changes visible when they move past the scrolled
            // region.
            Rows.SelectionChanged += (_, _) =>
            {
                if (Rows.SelectedItem is not null)
                {
                    Rows.ScrollIntoView(Rows.SelectedItem);
                }
            };
        }

        /// <summary>
        /// Starts the immediate search focus when the tool window is already loaded, or defers it until the native frame becomes visible.
        /// </summary>
        public void FocusSearchBox()
        {
            if (IsLoaded)
            {
                SearchBox.Focus();
                // Move the caret to the end of the search text (because otherwise there is text selection event is generated),
                // which causes row selection, which causes jump to the code document.
                SearchBox.CaretIndex = SearchBox.Text.Length;
            }
            else
            {
                QueueSearchFocus();
            }
        }

        /// <summary>
        /// Adjusts the review font size through the text zoom chords.
        /// </summary>
        internal bool TryChangeFontSize(Key key, ModifierKeys modifiers)
        {
            // Plain Ctrl and Ctrl+Shift both count, so keyboard layouts that need Shift for plus
            // still zoom.
            var direction = (modifiers, key) switch
            {
                (modifiers: ModifierKeys.Control, key: Key.Add or Key.OemPlus)
                    or (modifiers: ModifierKeys.Control | ModifierKeys.Shift, key: Key.Add or Key.OemPlus) => 1,
                (modifiers: ModifierKeys.Control, key: Key.Subtract or Key.OemMinus)
                    or (modifiers: ModifierKeys.Control | ModifierKeys.Shift, key: Key.Subtract or Key.OemMinus) => -1,
                _ => 0
            };
            // Returns false so an unrelated key continues to the rest of the key handling.
            if (direction == 0 || DataContext is not ReviewPopupViewModel model)
            {
                return false;
            }
            model.FontSize += direction;
            return true;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs args)
        {
            if (TryChangeFontSize(args.Key, Keyboard.Modifiers))
            {
                args.Handled = true;
                return;
            }
            if (DataContext is not ReviewPopupViewModel model)
            {
                return;
            }
            // Ctrl+F is checked before the modifier filter below, which would otherwise swallow
            // it.
            if (Keyboard.Modifiers == ModifierKeys.Control && args.Key == Key.F)
            {
                args.Handled = model.SelectNextFile();
                return;
            }

            if (Keyboard.Modifiers != default)
            {
                return;
            }
            if (args.Key == Key.Escape)
            {
                args.Handled = model.Escape();
                return;
            }
            // Arrow, paging and Enter keys drive the list only while search has focus; elsewhere
            // they keep their normal meaning.
            if (!SearchBox.IsKeyboardFocusWithin)
            {
                return;
            }
            args.Handled = args.Key switch
            {
                Key.Down => model.MoveSelection(1),
                Key.Up => model.MoveSelection(-1),
                Key.PageDown => model.MoveSelection(ReviewPopupViewModel.PageSize),
                Key.PageUp => model.MoveSelection(-ReviewPopupViewModel.PageSize),
                Key.Right => model.ExpandSelectedFolder(),
                Key.Left => model.CollapseSelectedFolder(),
                Key.Return => model.ActivateSelected(),
                _ => false
            };
        }

        /// <summary>
        /// Binds the actions currently available for the row that owns the context menu.
        /// </summary>
        private void OnRowContextMenuOpening(object sender, ContextMenuEventArgs args)
        {
            // A row that is no longer in the current Rows list is stale after a refresh, so its
            // menu is suppressed.
            if (sender is not ListBoxItem item
                || item.DataContext is not ReviewRowViewModel row
                || DataContext is not ReviewPopupViewModel model
                || !model.Rows.Contains(row))
            {
                args.Handled = true;
                return;
            }
            model.SelectedRow = row;
            item.ContextMenu.DataContext = model;
            item.ContextMenu.Tag = row;
            // The context menu instance is reused for each opening, so removing the handler first
            // keeps one Closed subscription.
            item.ContextMenu.Closed -= OnRowContextMenuClosed;
            item.ContextMenu.Closed += OnRowContextMenuClosed;
        }

        /// <summary>
        /// Focus the search control after its popup has closed and the shortcut callback has returned.
        /// </summary>
        private void OnRowContextMenuClosed(object sender, RoutedEventArgs args)
        {
            QueueSearchFocus();
        }

        /// <summary>
        /// Commands triggered by toolbar buttons and the context menu return the keyboard owner to search,
        /// preserving immediate review navigation even when a native PopupRoot receives an action.
        /// </summary>
        private void OnActionClick(object sender, RoutedEventArgs args)
        {
            QueueSearchFocus();
        }

        /// <summary>
        /// Defers focus until native popup close, command routing, and layout work have completed.
        /// </summary>
        private void QueueSearchFocus()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // A window hidden before the queued callback runs does not take focus; the
                // deferred call reaches FocusSearchBox again, which re-queues while not loaded.
                if (IsVisible)
                {
                    FocusSearchBox();
                }
            }));
        }
    }
}
