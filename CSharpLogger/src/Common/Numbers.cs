/*
 * Rounds doubles so that midpoints go away from zero, so 2.5 gives 3.
 */
using System;

namespace CSharpLogger.Common;

internal static class Numbers
{
    public static double Rounded(this double value, int digits = 0)
    {
        return Math.Round(value, digits, MidpointRounding.AwayFromZero);
    }
}
