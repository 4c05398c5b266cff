/*
 * Heading, detail and optional progress fraction for a processing display.
 */
using CelesteAutoRecord.Core;

namespace CelesteAutoRecord.Mod {
    internal sealed record ProcessingDisplayText(string Heading, string Detail, double? Fraction);
}
