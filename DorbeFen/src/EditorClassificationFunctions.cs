/*
 * Classifications come from a Roslyn syntax root, in one of two forms. Span-based ones mark
 * named-argument labels and method-declaration names, each clipped to the requested range.
 * Snapshot-aware ones map the requested editor span into the snapshot the syntax was built from,
 * classify there, and map each result back. A comparison helper reduces two classification lists
 * to one span covering every difference between them, which a caller can use as a single changed
 * region.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Classification;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

namespace DorbeFen
{
    public static class EditorClassificationFunctions
    {
        public static IEnumerable<ClassifiedSpan> GetEditorClassifications(
            this SyntaxNode root,
            ITextSnapshot classifiedSnapshot,
            SnapshotSpan requestedSpan)
        {
            // Edge-inclusive tracking keeps text inserted at either edge of the request, so nodes
            // touching the boundary are still visited in the older snapshot.
            SnapshotSpan classifiedSpan = requestedSpan.TranslateTo(classifiedSnapshot, SpanTrackingMode.EdgeInclusive);

            foreach (var classification in root.GetEditorClassifications(classifiedSpan.GetTextSpan()))
            {
                // Edge-exclusive tracking keeps a result from growing over text inserted at its
                // edges when it is mapped back to the requested snapshot.
                SnapshotSpan overlappingSpan = classification.TextSpan.GetSnapshotSpan(classifiedSnapshot).TranslateTo(requestedSpan.Snapshot, SpanTrackingMode.EdgeExclusive);

                SnapshotSpan? requestedOverlappingSpan = overlappingSpan.Intersection(requestedSpan);
                // Skips a result when the intersection is null, meaning no overlap, and also when
                // it is empty.
                if (requestedOverlappingSpan?.IsEmpty != false) continue;

                yield return new ClassifiedSpan(classification.ClassificationType, requestedOverlappingSpan.Value.GetTextSpan());
            }
        }

        public static bool TryGetClassificationChangedSpan(
            this IList<ClassifiedSpan> previousClassifications,
            IList<ClassifiedSpan> classifications,
            out TextSpan changedSpan)
        {
            // Items found in only one list form a symmetric difference. For example, previous
            // [(A,0..5)] against current [(A,0..5),(B,10..14)] leaves only B, so the result spans
            // 10..14. Differences at 3..4 and 20..25 widen it to 3..25.
            List<TextSpan> changedSpans = previousClassifications.Except(classifications)
                .Concat(classifications.Except(previousClassifications))
                .Select(classification => classification.TextSpan)
                .ToList();

            changedSpan = changedSpans.Count == 0
                ? default
                : TextSpan.FromBounds(
                    changedSpans.Min(span => span.Start),
                    changedSpans.Max(span => span.End));

            return changedSpans.Count != 0;
        }

        public static IEnumerable<ClassifiedSpan> GetEditorClassifications(this SyntaxNode root, TextSpan span)
        {
            // An empty request yields nothing.
            if (span.IsEmpty) yield break;

            foreach (SyntaxNode node in root.DescendantNodesAndSelf(span))
            {
                // Every other node maps to a default item, whose empty span fails the overlap
                // check below.
                ClassifiedSpan nameSpan = node switch
                {
                    ArgumentSyntax { NameColon: { } nameColon } => 
                        new ClassifiedSpan("CalsaLia - Named Parameter", nameColon.Span),
                    MethodDeclarationSyntax { Identifier: { } identifier } => 
                        new ClassifiedSpan("CalsaLia - Method Name", identifier.Span),
                    _ => default
                };

                Microsoft.CodeAnalysis.Text.TextSpan? overlappingSpan = nameSpan.TextSpan.Intersection(span);
                if (overlappingSpan is not { IsEmpty: false } overlap) continue;

                yield return new ClassifiedSpan(nameSpan.ClassificationType, overlap);
            }
        }
    }
}
