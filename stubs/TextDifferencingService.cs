// Stands in for Visual Studio's text differencing service (ITextDifferencingService), which only
// Visual Studio has. DiffStrings compares whole lines, line breaks included, and hands the diff on to
// the DiffPlex package; the other members throw NotSupportedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DiffPlex;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Differencing;

namespace DorbeFen.Stubs;

public sealed class TextDifferencingService : ITextDifferencingService
{
    /// <summary>
    /// Ignores differenceOptions: it always compares lines, whitespace always counts, and it makes
    /// no nested differences. Visual Studio follows the options' DifferenceType and
    /// IgnoreTrimWhiteSpace.
    /// </summary>
    public IHierarchicalDifferenceCollection DiffStrings(string leftString, string rightString, StringDifferenceOptions differenceOptions)
    {
        var left = new LineList(leftString);
        var right = new LineList(rightString);
        var result = Differ.Instance.CreateDiffs(leftString, rightString, false, false, new LineChunker());
        // Before and After are null for every difference, where Visual Studio fills them with the
        // matching runs around it.
        var differences = result.DiffBlocks
            .Select(block => new Difference(new Span(block.DeleteStartA, block.DeleteCountA), new Span(block.InsertStartB, block.InsertCountB), null, null))
            .ToList();
        return new DifferenceCollection(left, right, differences);
    }

    public IHierarchicalDifferenceCollection DiffSnapshotSpans(SnapshotSpan left, SnapshotSpan right, StringDifferenceOptions differenceOptions) => throw new NotSupportedException();

    public IHierarchicalDifferenceCollection DiffSnapshotSpans(SnapshotSpan left, SnapshotSpan right, StringDifferenceOptions differenceOptions, Func<ITextSnapshotLine, string> getLineTextCallback) => throw new NotSupportedException();

    private sealed class LineChunker : IChunker
    {
        public IReadOnlyList<string> Chunk(string text) => LineList.Split(text).ToList();
    }

    /// <summary>
    /// The lines of a text, each with its line break.
    /// </summary>
    private sealed class LineList : List<string>, ITokenizedStringList
    {
        public LineList(string text) : base(Split(text)) => Original = text;

        public static IEnumerable<string> Split(string text)
        {
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
                {
                    yield return text.Substring(start, i + 1 - start);
                    start = i + 1;
                }
            }

            if (start < text.Length)
            {
                yield return text.Substring(start);
            }
        }

        public string Original { get; }

        public Span GetElementInOriginal(int index) => GetSpanInOriginal(new Span(index, 1));

        public Span GetSpanInOriginal(Span span)
        {
            var start = this.Take(span.Start).Sum(line => line.Length);
            return new Span(start, this.Skip(span.Start).Take(span.Length).Sum(line => line.Length));
        }
    }

    private sealed class DifferenceCollection(LineList left, LineList right, IList<Difference> differences) : IHierarchicalDifferenceCollection
    {
        public ITokenizedStringList LeftDecomposition => left;
        public ITokenizedStringList RightDecomposition => right;
        public IList<Difference> Differences => differences;
        public IList<string> LeftSequence => left;
        public IList<string> RightSequence => right;
        public IEnumerable<Tuple<int, int>> MatchSequence => throw new NotSupportedException();
        public IHierarchicalDifferenceCollection GetContainedDifferences(int index) => null!;
        public bool HasContainedDifferences(int index) => false;
        public IEnumerator<Difference> GetEnumerator() => differences.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
