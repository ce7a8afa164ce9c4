/*
 * Builds line indentation by appending one unit string once per level. Both factories use a
 * four-space unit.
 */
using System.Text;

namespace DorbeFen
{
    public struct HorizontalIndent
    {
        public int IndentLevel { get; }
        public string IndentString { get; }

        public const int SpacesInTab = 4;

        public HorizontalIndent(int indentLevel, string indentString)
        {
            IndentLevel = indentLevel;
            IndentString = indentString;
        }

        public static HorizontalIndent Zero => new HorizontalIndent(0, "".PadLeft(SpacesInTab));

        public static HorizontalIndent Level(int level) => new HorizontalIndent(level, "".PadLeft(SpacesInTab));
    }

    public static class Indentation
    {
        /// <summary>
        /// For example, Level(2) appends eight spaces. Zero or a negative level appends nothing.
        /// </summary>
        public static StringBuilder AppendIndent(this StringBuilder stringBuilder, HorizontalIndent indent)
        {
            for (int i = 0; i < indent.IndentLevel; i++)
                stringBuilder.Append(indent.IndentString);

            return stringBuilder;
        }

        /// <summary>
        /// Returns a copy one level deeper. The original value stays unchanged, and the unit string
        /// is kept.
        /// </summary>
        public static HorizontalIndent IncrementLevel(this HorizontalIndent indent)
        {
            return new HorizontalIndent(indent.IndentLevel + 1, indent.IndentString);
        }
    }
}
