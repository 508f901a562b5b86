using System.IO.Pipes;
using System.Text.Json;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Ergebnis des Ladens einer Anordnung.</summary>
public sealed record DockLayoutResult(bool Success, IReadOnlyList<string> Messages);
