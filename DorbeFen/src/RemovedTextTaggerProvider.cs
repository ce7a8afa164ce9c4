/*
 * Supplies inter-line adornment taggers that show removed text in document views. Each view gets
 * one tagger, built from its classification format map. That tagger is subscribed so its tags
 * refresh whenever the view's review diff changes.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace DorbeFen;

[Export(typeof(IViewTaggerProvider))]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
[TagType(typeof(InterLineAdornmentTag))]
public sealed class RemovedTextTaggerProvider : IViewTaggerProvider
{
    [Import]
    private IClassificationFormatMapService FormatMapService { get; set; } = null!;

    [Import]
    private IClassificationTypeRegistryService ClassificationTypes { get; set; } = null!;

    public ITagger<T>? CreateTagger<T>(ITextView view, ITextBuffer buffer) where T : ITag
    {
        // Only the view's document buffer gets a tagger; any other buffer gets null.
        if (buffer == view.TextDataModel.DocumentBuffer)
        {
            // The singleton property keeps repeated requests from creating a second tagger or
            // subscribing again.
            return view.Properties.GetOrCreateSingletonProperty(() =>
            {
                RemovedTextTagger tagger = new(view, FormatMapService.GetClassificationFormatMap(view), ClassificationTypes);
                ReviewDiffFunctions.OnReviewDiffChanged(view, tagger.NotifyTagsChanged);
                return tagger;
            }) as ITagger<T>;
        }

        return null;
    }
}
