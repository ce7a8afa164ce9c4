/*
 * Adjusts the Visual Studio shell for a focus ("zen") layout and wires small editor commands.
 * Option changes first update the logger's timing thresholds, then apply zen mode to the main
 * window if it exists. ApplyZenMode hides or shows the main menu, toolbar, tabs and dock-panel
 * shortcuts, each found by name or type in the WPF tree. HandleMainWindowLayoutChanged walks every
 * descendant on each layout change to collapse, fade or recolour known elements. RegisterCommand
 * chains per-command delegates that pass through anything not aimed at them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorbeFen;

public static class DorbeFenPackageFunctions {
    public static void HandleOptionChanged(this Package package, GeneralOptions options) {
        // With performance logging off the threshold becomes TimeSpan.MaxValue, so no task is ever
        // slow enough to log; a negative threshold is clamped to 0, logging every task.
        LoggerFunctions.WithOptions(Logger.Instance, logOptions => logOptions with {
            DefaultLogTaskExecutionTimeThreshold = options.EnablePerformanceLogging ? TimeSpan.FromMilliseconds(Math.Max(0, options.PerformanceLoggingThresholdMs)) : TimeSpan.MaxValue,
            LogRunningOperationThreshold = TimeSpan.MaxValue
        });
        // The logger update above still happens when no main window is available yet.
        if (DorbeFenPackage.MainWindow is not { } mainWindow) return;
        mainWindow.ApplyZenMode(options.ZenMode);
    }

    public static void HandleMainWindowLayoutChanged(this Window window, GeneralOptions options) {
        using (PerformanceLogFunctions.Measure(nameof(HandleMainWindowLayoutChanged))) {
            foreach (var element in window.GetDescendants<FrameworkElement>()) {
                var typeName = element.GetType().Name;
                // && binds tighter than ||, so only AutoHideGroupControl depends on ZenMode; the
                // navigation combo box and DropDownBarMargin are collapsed in every mode, and
                // nothing here ever uncollapses them.
                if (options.ZenMode && typeName == "AutoHideGroupControl" || typeName == "EditorNavigationComboBox" || element.Name == "DropDownBarMargin") {
                    element.CollapseVisibility(true);
                }

                // The check skips rewriting an opacity already at 0.2.
                if (typeName == "Thumb" && element.Opacity != 0.2) {
                    element.Opacity = 0.2;
                }

                // Apply VIM status line theme (dark background, light text)
                if ((element.Name == "_commandLineInput" || element.Name == "_showCommandText") && element is Control control) {
                    // Brushes are compared by reference, so once a control holds the shared
                    // VimBackground instance later passes leave all three brushes untouched.
                    if (control.Background != VimBackground) {
                        control.Background = VimBackground;
                        control.Foreground = VimForeground;
                        control.BorderBrush = VimBorder;
                    }
                }
            }
        }
    }

    public static void GoToImportsFile(this Package package) {
        using (PerformanceLogFunctions.Measure(nameof(GoToImportsFile))) {
            // The DTE and project lookups require the UI thread; this throws otherwise.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GoToImportsFile));
            var project = VisualStudio.GetActiveProject(VisualStudio.GetDte(package));
            // The file is looked up only in the active project, and the error message names that
            // project.
            if (VisualStudio.TryGetFileByName(project, "_Imports.razor", out var file)) {
                VisualStudio.OpenFile(file, project);
            } else {
                VisualStudio.ShowErrorMessageBox("_Imports.razor file not found in the project " + project.Name);
            }
        }
    }

    public static void RestartVisualStudio() {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(RestartVisualStudio));

        ((IVsShell4)Package.GetGlobalService(typeof(SVsShell))).Restart((uint)__VSRESTARTTYPE.RESTART_Normal);
    }

    public static void ToggleZenMode(this Package package, GeneralOptions options) {
        using (PerformanceLogFunctions.Measure(nameof(ToggleZenMode))) {
            // The new value is saved even when no main window exists to apply it to.
            options.ZenMode = !options.ZenMode;
            options.SaveSettingsToStorage();
            if (DorbeFenPackage.MainWindow is not { } mainWindow) return;
            mainWindow.ApplyZenMode(options.ZenMode);
        }
    }

    public static void ApplyZenMode(this Window mainWindow, bool zenMode) {
        mainWindow.HideMainMenu(zenMode);
        mainWindow.HideToolBar(zenMode);
        mainWindow.HideTabs(zenMode);
        mainWindow.HideDockPanelShortcuts(zenMode);
    }

    private static readonly SolidColorBrush VimBackground = new(Color.FromRgb(30, 30, 30));
    private static readonly SolidColorBrush VimForeground = new(Color.FromRgb(200, 200, 200));
    private static readonly SolidColorBrush VimBorder = Brushes.Transparent;

    public static void HideTabs(this Window mainWindow, bool hide) {
        if (hide) {
            // Tabs are hidden through an application-wide style resource rather than by walking
            // the window tree, so the window argument plays no part.
            Wpf.AddToWpfApplicationResources(DorbeFenPackage.CollapsedTabPanelStyle);
        } else {
            Wpf.RemoveFromWpfResources(DorbeFenPackage.CollapsedTabPanelStyle);
        }
    }

    public static void HideDockPanelShortcuts(this Window mainWindow, bool hide) {
        foreach (var element in mainWindow.GetChildFrameworkElements(element => element.GetType().Name == "AutoHideGroupControl")) {
            element.CollapseVisibility(hide);
        }
    }

    /// <summary>
    /// Lazily yields up to two elements: the title bar, and the DockPanel that contains the menu
    /// bar container.
    /// </summary>
    public static IEnumerable<FrameworkElement> GetMainMenuCandidates(this Window mainWindow) {
        if (mainWindow.TryGetChildByName("MainWindowTitleBar", out FrameworkElement mainWindowTitleBar)) {
            yield return mainWindowTitleBar;
        }

        if (mainWindow.TryGetChildByName("PART_MenuBarFrameControlContainer", out FrameworkElement menuBarFrameControlContainer) && menuBarFrameControlContainer.GetVisualOrLogicalParent() is DockPanel mainMenuControlDockPanel) {
            yield return mainMenuControlDockPanel;
        }
    }

    public static void HideMainMenu(this Window mainWindow, bool hide) {
        foreach (var mainMenuCandidate in mainWindow.GetMainMenuCandidates()) {
            mainMenuCandidate.CollapseHeight(hide);
        }
    }

    public static bool TryGetToolBar(this Window mainWindow, out FrameworkElement result) {
        if (mainWindow.TryGetChildByName("PART_ToolBarFrameControlContainer", out FrameworkElement toolbarFrameControlContainer) && toolbarFrameControlContainer.GetVisualOrLogicalParent() is DockPanel dockPanel) {
            result = dockPanel;
            return true;
        }

        result = null;
        return false;
    }

    public static void HideToolBar(this Window mainWindow, bool hide) {
        // Without a toolbar panel this does nothing.
        if (!mainWindow.TryGetToolBar(out var dockPanel)) return;
        dockPanel.CollapseHeight(hide);

        // When showing, any local Visibility value is cleared and Visible is then set explicitly,
        // so the panel ends up shown whatever visibility it held before.
        if (!hide) {
            dockPanel.ClearValue(UIElement.VisibilityProperty);
            dockPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// A command matches only when both the command set GUID and the id agree.
    /// </summary>
    public static bool IsCalsaLiaCommand(this EditorCommandInput input, int commandId) {
        return input.CommandGroupGuid == DorbeFenPackage.CommandSet && input.CommandId == commandId;
    }

    /// <summary>
    /// Returns the same handler for chaining, e.g. handler.RegisterCommand(a, f).RegisterCommand(b,
    /// g); each wrapper returns Continue for other ids so the next delegate can try.
    /// </summary>
    public static TextEditorCommandHandler RegisterCommand(this TextEditorCommandHandler handler, int commandId, Func<EditorCommandInput, TextEditor, TextEditorCommandResult> commandHandler) {
        // Add returns a new collection, so the result is assigned back.
        handler.CommandIds = handler.CommandIds.Add(commandId);
        handler.Commands = handler.Commands.Add((input, editor) =>
            IsCalsaLiaCommand(input, commandId) ? commandHandler(input, editor) : TextEditorCommandResult.Continue);
        return handler;
    }
}
