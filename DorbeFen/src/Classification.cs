/*
 * Adds a registry lookup of a classification type by name that throws, naming the type, instead of
 * returning null.
 */
using Microsoft.VisualStudio.Text.Classification;

namespace DorbeFen;

internal static class Classification
{
    public static IClassificationType GetClassificationTypeOrThrow(
        this IClassificationTypeRegistryService service, string type)
    {
        return service.GetClassificationType(type) ??
               throw new InvalidOperationException($@"Failed to get classification type ""{type}""");
    }
}
