using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Eine feste Seite eines <see cref="FixedDocument"/>: ihr Inhalt steht absolut positioniert
/// wie auf einer <see cref="Canvas"/>.
/// </summary>
public class FixedPage : Canvas
{
}
