// Stands in for a project of Visual Studio's automation model (EnvDTE.Project), which only Visual
// Studio has: a project file on disk. FullName works; the other members throw NotSupportedException.
using System;
using EnvDTE;

namespace DorbeFen.Stubs;

public sealed class Project(string fullName) : EnvDTE.Project
{
    /// <summary>
    /// Gives back the constructor argument unchanged, so a relative or missing path stays as
    /// passed, where Visual Studio reports the full path of the project file.
    /// </summary>
    public string FullName => fullName;

    public string Name { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public string FileName => throw new NotSupportedException();
    public bool IsDirty { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public Projects Collection => throw new NotSupportedException();
    public void SaveAs(string NewFileName) => throw new NotSupportedException();
    public DTE DTE => throw new NotSupportedException();
    public string Kind => throw new NotSupportedException();
    public ProjectItems ProjectItems => throw new NotSupportedException();
    public Properties Properties => throw new NotSupportedException();
    public string UniqueName => throw new NotSupportedException();
    public object Object => throw new NotSupportedException();
    public object get_Extender(string ExtenderName) => throw new NotSupportedException();
    public object ExtenderNames => throw new NotSupportedException();
    public string ExtenderCATID => throw new NotSupportedException();
    public bool Saved { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public ConfigurationManager ConfigurationManager => throw new NotSupportedException();
    public Globals Globals => throw new NotSupportedException();
    public void Save(string FileName = "") => throw new NotSupportedException();
    public ProjectItem ParentProjectItem => throw new NotSupportedException();
    public CodeModel CodeModel => throw new NotSupportedException();
    public void Delete() => throw new NotSupportedException();
}
