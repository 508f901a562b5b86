#nullable enable

using System;

namespace Wellavik.UI.Layout
{
    /// <summary>
    /// Der Basiswert eines Flex-Elements: eine Länge (<see cref="Length"/>) oder <see cref="Auto"/> –
    /// der Eigenbedarf des Elements. <see cref="IsRelative"/> kennzeichnet eine relative Länge.
    /// </summary>
    public readonly record struct FlexBasis(double Length, bool IsRelative = false) : IEquatable<FlexBasis>
    {
        /// <summary>Der Eigenbedarf des Elements.</summary>
        public static FlexBasis Auto { get; } = new(double.NaN);

        public double Length { get; init; } = Length;

        public bool IsRelative { get; init; } = IsRelative;

        /// <summary>
        /// Any NaN length counts as Auto. Record equality compares fields with double.Equals, so
        /// two Auto values compare equal even though NaN != NaN.
        /// </summary>
        public bool IsAuto => double.IsNaN(Length);
    }
}
