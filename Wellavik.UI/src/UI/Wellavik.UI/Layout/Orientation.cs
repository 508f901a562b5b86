using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Layout;

/// <summary>Direction along which children sit.</summary>
public enum Orientation : byte { Horizontal, Vertical }
