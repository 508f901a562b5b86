namespace Wellavik.UI.Controls.Ink;

/// <summary>
/// Der Stift ist am Punkt: wie gedrückt (0–1, 0,5 = mittlerer Druck). Ohne Druck:
/// immer 0,5 - der Strich wird dann in der Breite der Vorgabe gezeichnet.
/// </summary>
public readonly record struct StylusPoint(double X, double Y, float PressureFactor = 0.5f)
{
    /// <summary>Der Punkt als <see cref="Media.Point"/>.</summary>
    public Media.Point ToPoint() => new(X, Y);
}
