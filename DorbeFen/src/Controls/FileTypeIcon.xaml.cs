/*
 * Shows a file-type icon for the bound file name. Construction and every FileName change call
 * ShowIcon, which classifies the name through GetFileIconKind. It then decides which glyph paths
 * to show and which geometry and brush resources the page and type glyph use. Those resources are
 * bound by key with SetResourceReference, so they are looked up as dynamic resources rather than
 * copied once.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorbeFen.Controls;

public partial class FileTypeIcon : UserControl
{
    public static readonly DependencyProperty FileNameProperty =
        DependencyProperty.Register(nameof(FileName), typeof(string), typeof(FileTypeIcon),
            new PropertyMetadata("", (sender, args) => ((FileTypeIcon)sender).ShowIcon()));

    public string FileName
    {
        get => (string)GetValue(FileNameProperty);
        set => SetValue(FileNameProperty, value);
    }

    public FileTypeIcon()
    {
        InitializeComponent();

        // WPF does not raise the property-changed callback for the default empty FileName, so the
        // initial icon must be drawn here.
        ShowIcon();
    }

    private void ShowIcon()
    {
        var iconKind = FileTypeIconFunctions.GetFileIconKind(FileName ?? "");

        // Only Xaml, Xml, Json and Markdown get a type glyph; for example "a.json" gives
        // JsonGlyphGeometry with IconOutlineBrush. CSharp, Razor and Other yield nulls, which turn
        // off TypeGlyph below.
        var (typeData, typeStroke) = iconKind switch
        {
            FileIconKind.Xaml => ("MarkupGlyphGeometry", "XamlIconBrush"),
            FileIconKind.Xml => ("MarkupGlyphGeometry", "XmlIconBrush"),
            FileIconKind.Json => ("JsonGlyphGeometry", "IconOutlineBrush"),
            FileIconKind.Markdown => ("MarkdownGlyphGeometry", "IconOutlineBrush"),
            _ => ((string?)null, (string?)null)
        };

        CSharpGlyph.CollapseVisibility(iconKind != FileIconKind.CSharp);
        RazorGlyph.CollapseVisibility(iconKind != FileIconKind.Razor);
        Page.CollapseVisibility(iconKind == FileIconKind.CSharp);

        // Unrecognised files use the plain page geometry, while every recognised kind uses the cut
        // page geometry.
        Page.SetResourceReference(System.Windows.Shapes.Path.DataProperty,
            iconKind == FileIconKind.Other ? "PageIconGeometry" : "CutPageIconGeometry");

        TypeGlyph.CollapseVisibility(typeData == null);

        TypeGlyph.SetResourceReference(System.Windows.Shapes.Path.DataProperty, typeData ?? "");
        TypeGlyph.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, typeStroke ?? "");
    }
}

public enum FileIconKind
{
    CSharp,
    Xaml,
    Xml,
    Json,
    Markdown,
    Razor,
    Other
}
