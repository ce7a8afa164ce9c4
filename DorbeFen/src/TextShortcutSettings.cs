/*
 * Keeps the text shortcut setting as one raw string for the shell's settings profile handling.
 * Loading from storage fills the field from the user settings store, and the XML methods move it
 * to and from exported settings. Saving to storage hands it to TextShortcutFunctions and then
 * raises SettingsImported.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace DorbeFen
{
    [Guid("76ba96ee-13cd-4fa2-aa48-ebd25f316df3")]
    public class TextShortcutSettings : Component, IProfileManager
    {
        public const string CollectionPath = "CalsaLia";
        public const string PropertyName = "TextShortcuts";

        /// <summary>
        /// A static event, so subscribers hear every save from any instance.
        /// </summary>
        public static event EventHandler? SettingsImported;

        /// <summary>
        /// Raw, unparsed text shared by all the load and save methods; it is empty until a load.
        /// </summary>
        private string _textShortcuts = "";

        public void LoadSettingsFromStorage()
        {
            _textShortcuts = VisualStudio.GetUserSetting(CollectionPath, PropertyName);
        }

        public void SaveSettingsToStorage()
        {
            TextShortcutFunctions.SaveTextShortcuts(_textShortcuts);
            SettingsImported?.Invoke(this, System.EventArgs.Empty);
        }

        public void LoadSettingsFromXml(IVsSettingsReader reader)
        {
            // A failed read throws before the field changes.
            ErrorHandler.ThrowOnFailure(reader.ReadSettingString(PropertyName, out var textShortcuts));
            Dictionaries.ToImmutableDictionary(TextShortcutFunctions.ParseTextShortcuts(textShortcuts));
            _textShortcuts = textShortcuts;
        }

        public void SaveSettingsToXml(IVsSettingsWriter writer)
        {
            ErrorHandler.ThrowOnFailure(writer.WriteSettingString(PropertyName, _textShortcuts));
        }

        public void ResetSettings()
        {
            // Only clears the field; the stored setting changes on the next save to storage.
            _textShortcuts = "";
        }
    }
}
