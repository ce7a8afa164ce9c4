// Stands in for the reader and writer that Visual Studio's Import and Export Settings hands a
// profile manager (IVsSettingsReader, IVsSettingsWriter), which only Visual Studio has. Named
// strings are kept in memory; the other members answer E_NOTIMPL.
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace DorbeFen.Stubs;

/// <summary>
/// One object serves as both reader and writer, so an export can be read straight back by an import
/// without any file, where Visual Studio hands over separate reader and writer objects backed by a
/// .vssettings file.
/// </summary>
public sealed class SettingsXml : IVsSettingsReader, IVsSettingsWriter
{
    private readonly Dictionary<string, string> _strings = [];

    public int WriteSettingString(string pszSettingName, string pszSettingValue)
    {
        _strings[pszSettingName] = pszSettingValue;
        return VSConstants.S_OK;
    }

    public int ReadSettingString(string pszSettingName, out string pbstrSettingValue)
    {
        return _strings.TryGetValue(pszSettingName, out pbstrSettingValue) ? VSConstants.S_OK : VSConstants.E_FAIL;
    }

    public int WriteSettingLong(string pszSettingName, int lSettingValue) => VSConstants.E_NOTIMPL;
    public int WriteSettingBoolean(string pszSettingName, int fSettingValue) => VSConstants.E_NOTIMPL;
    public int WriteSettingBytes(string pszSettingName, byte[] pSettingValue, int lDataLength) => VSConstants.E_NOTIMPL;
    public int WriteSettingAttribute(string pszSettingName, string pszAttributeName, string pszSettingValue) => VSConstants.E_NOTIMPL;
    public int WriteSettingXml(object pIXMLDOMNode) => VSConstants.E_NOTIMPL;
    public int WriteSettingXmlFromString(string szXML) => VSConstants.E_NOTIMPL;
    public int WriteCategoryVersion(int nMajor, int nMinor, int nBuild, int nRevision) => VSConstants.E_NOTIMPL;
    public int ReadSettingLong(string pszSettingName, out int plSettingValue) { plSettingValue = 0; return VSConstants.E_NOTIMPL; }
    public int ReadSettingBoolean(string pszSettingName, out int pfSettingValue) { pfSettingValue = 0; return VSConstants.E_NOTIMPL; }
    public int ReadSettingBytes(string pszSettingName, ref byte pSettingValue, out int plDataLength, int lDataMax) { plDataLength = 0; return VSConstants.E_NOTIMPL; }
    public int ReadSettingAttribute(string pszSettingName, string pszAttributeName, out string pbstrSettingValue) { pbstrSettingValue = null!; return VSConstants.E_NOTIMPL; }
    public int ReadSettingXml(string pszSettingName, out object ppIXMLDOMNode) { ppIXMLDOMNode = null!; return VSConstants.E_NOTIMPL; }
    public int ReadSettingXmlAsString(string pszSettingName, out string pbstrXML) { pbstrXML = null!; return VSConstants.E_NOTIMPL; }
    public int ReadCategoryVersion(out int pnMajor, out int pnMinor, out int pnBuild, out int pnRevision) { pnMajor = pnMinor = pnBuild = pnRevision = 0; return VSConstants.E_NOTIMPL; }
    public int ReadFileVersion(out int pnMajor, out int pnMinor, out int pnBuild, out int pnRevision) { pnMajor = pnMinor = pnBuild = pnRevision = 0; return VSConstants.E_NOTIMPL; }
    public int ReportError(string pszError, uint dwErrorType) => VSConstants.E_NOTIMPL;
}
