/*
 * Models an edge between two diagram nodes and the collection that attaches edges to a surface.
 * Every registered property gets its validation and a shared change callback that forwards
 * accepted changes to the owning surface. The collection checks an edge before storing it, sets
 * its Surface and notifies the surface; replacing, removing or clearing resets Surface on the old
 * edges and reports them gone. Because an edge whose Surface is already set is rejected, an edge
 * can belong to at most one surface, and only once.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls
{
    /// <summary>Kante zwischen zwei Knoten einer Diagrammfläche.</summary>
    public class DiagramEdge : WellavikObject
    {
        public static readonly WellavikProperty<DiagramNode?> SourceProperty =
            Register<DiagramNode?>(nameof(Source), null);
        public static readonly WellavikProperty<DiagramNode?> TargetProperty =
            Register<DiagramNode?>(nameof(Target), null);
        public static readonly WellavikProperty<string?> LabelProperty =
            Register<string?>(nameof(Label), null);
        /// <summary>
        /// Only Straight and Orthogonal pass validation, so any other value, including one cast
        /// from an integer, fails.
        /// </summary>
        public static readonly WellavikProperty<EdgeRouting> RoutingProperty =
            Register<EdgeRouting>(nameof(Routing), EdgeRouting.Straight, w => w is EdgeRouting.Straight or EdgeRouting.Orthogonal);
        public static readonly WellavikProperty<EdgeArrowHead> ArrowHeadProperty =
            Register<EdgeArrowHead>(nameof(ArrowHead), EdgeArrowHead.End, w => w is EdgeArrowHead.End or EdgeArrowHead.None);
        public static readonly WellavikProperty<Brush?> StrokeProperty =
            Register<Brush?>(nameof(Stroke), null);
        public static readonly WellavikProperty<object?> ToolTipProperty =
            Register<object?>(nameof(ToolTip), null);
        /// <summary>
        /// Only widths in (0, 64] pass; zero, negatives and NaN fail, because every comparison with
        /// NaN is false.
        /// </summary>
        public static readonly WellavikProperty<double> ThicknessProperty =
            Register(nameof(Thickness), 1d, w => w > 0 && w <= MaxThickness);
        public const double MaxThickness = 64;

        public object? ToolTip { get => GetValue(ToolTipProperty); set => SetValue(ToolTipProperty, value); }

        public DiagramNode? Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public DiagramNode? Target { get => GetValue(TargetProperty); set => SetValue(TargetProperty, value); }
        public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public EdgeRouting Routing { get => GetValue(RoutingProperty); set => SetValue(RoutingProperty, value); }
        public EdgeArrowHead ArrowHead { get => GetValue(ArrowHeadProperty); set => SetValue(ArrowHeadProperty, value); }
        public Brush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public double Thickness { get => GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
        /// <summary>
        /// A plain property, not a registered one, so changing it sends no notification to the
        /// surface.
        /// </summary>
        public bool IsSelected { get; internal set; }

        /// <summary>
        /// Set by DiagramEdgeCollection when the edge is added and reset to null when it leaves.
        /// </summary>
        public DiagramSurface? Surface { get; internal set; }

        /// <summary>Aktualisiert die Fläche erst nach einer wirklich übernommenen Änderung.</summary>
        private static WellavikProperty<T> Register<T>(string name, T vorgabe, System.Func<T, bool>? pruefe = null) =>
            WellavikProperty.Register<DiagramEdge, T>(name, new PropertyMetadata<T>(vorgabe)
            {
                Validierung = pruefe,
                Geaendert = static (o, _, _) =>
                {
                    // The callback is static and shared by all properties, so the edge is taken
                    // from the sender; on a detached edge the null-conditional call does nothing.
                    var kante = (DiagramEdge)o;
                    kante.Surface?.KanteGeaendert(kante);
                },
            });

    }

    /// <summary>Kantensammlung einer Diagrammfläche, die jede Kante an die Fläche bindet.</summary>
    public sealed class DiagramEdgeCollection : Collection<DiagramEdge>
    {
        /// <summary>
        /// Once Count reaches this value, further inserts throw; a replacement is exempt because it
        /// keeps the count.
        /// </summary>
        private const int MaxKanten = 200000;

        private readonly DiagramSurface _flaeche;
        internal DiagramEdgeCollection(DiagramSurface flaeche) => _flaeche = flaeche;

        protected override void InsertItem(int index, DiagramEdge item)
        {
            // Validation runs before the list changes, so a rejected edge leaves both the
            // collection and its Surface untouched.
            Pruefe(item);
            base.InsertItem(index, item);
            Nimm(item);
        }

        protected override void SetItem(int index, DiagramEdge item)
        {
            var alt = this[index];
            // Putting back the same instance must return here, because its Surface is already set
            // and Pruefe would throw.
            if (alt == item)
            {
                return; // Dieselbe Kante bleibt unverändert.
            }
            Pruefe(item, ersetzt: true);
            base.SetItem(index, item);
            Gib(alt);
            Nimm(item);
        }

        protected override void RemoveItem(int index)
        {
            var alt = this[index];
            base.RemoveItem(index);
            Gib(alt);
        }

        protected override void ClearItems()
        {
            // The edges are copied first because base.ClearItems empties the list, yet each edge
            // must still be detached afterwards.
            var alle = this.ToArray();
            base.ClearItems();
            foreach (var k in alle)
            {
                Gib(k);
            }
        }

        private void Pruefe(DiagramEdge? item, bool ersetzt = false)
        {
            System.ArgumentNullException.ThrowIfNull(item);
            _flaeche.PruefeZugriff();
            if (item.Surface is not null)
            {
                throw new System.InvalidOperationException("Die Kante steht schon in einer Diagrammfläche.");
            }
            if (!ersetzt && Count >= MaxKanten)
            {
                throw new System.InvalidOperationException($"Höchstens {MaxKanten} Kanten.");
            }
        }

        private void Nimm(DiagramEdge k)
        {
            k.Surface = _flaeche;
            _flaeche.KanteGeaendert(k);
        }

        private void Gib(DiagramEdge k)
        {
            k.Surface = null;
            _flaeche.KanteWeg(k);
        }
    }
}
