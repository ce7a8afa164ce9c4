using System;

namespace CSharpLogger;

/// <summary>
/// Display title of a property; XShort marks whether it belongs to the short summary.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
internal sealed class TitleAttribute(string title, XShort xShort) : Attribute
{
    public string Title { get; } = title;

    public XShort XShort { get; } = xShort;
}

internal enum XShort
{
    No,
    Yes
}
