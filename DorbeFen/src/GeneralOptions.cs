/*
 * Holds the extension's settings on a Visual Studio options page. It raises OptionsApplied so
 * listeners can react to edits. The package subscribes to OptionsApplied and also calls its
 * handler once at startup with the loaded page.
 */
using System;
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace DorbeFen
{
    public class GeneralOptions : DialogPage
    {
        [Category("Razor")]
        [DisplayName("Disable IntelliSense in popup when typing")]
        [Description("Dismiss IntelliSense popup when character is typed. This is a workaround for the Visual Studio 18.3 update bug: the intellisense popup autocompletes on pressing space in razor files")]
        public bool DisableIntellisensePopupWhenTyping { get; set; }

        [Category("Main Window")]
        [DisplayName("Zen Mode")]
        [Description("Hide the main menu, toolbar, tabs, and tool window shortcuts.")]
        public bool ZenMode { get; set; }

        [Category("Performance")]
        [DisplayName("Enable Performance Logging")]
        [Description("Write operation timings to the CalsaLia Output pane.")]
        public bool EnablePerformanceLogging { get; set; }

        [Category("Performance")]
        [DisplayName("Performance Logging Threshold (ms)")]
        [Description("Only log operations that take at least this many milliseconds.")]
        public int PerformanceLoggingThresholdMs { get; set; } = 30;

        public event Action<GeneralOptions> OptionsApplied;

        /// <summary>
        /// The base apply runs first, so subscribers read the committed values. The event is
        /// skipped for any other apply behavior.
        /// </summary>
        protected override void OnApply(PageApplyEventArgs e)
        {
            base.OnApply(e);

            if (e.ApplyBehavior == ApplyKind.Apply)
            {
                OptionsApplied?.Invoke(this);
            }
        }
    }
}
