using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Reiht seine Kinder entlang einer Richtung (<see cref="Direction"/>) nebeneinander oder übereinander, umbrechend an der
/// verfügbaren Länge: passt ein Kind nicht mehr in die Zeile, beginnt es mit <see cref="WrapContents"/>
/// an der anderen Kante von vorn. Die angehängte Eigenschaft <see cref="FlowBreakProperty"/> erzwingt nach einem Kind einen
/// Zeilenumbruch – auch, wo die Breite noch reicht.
/// </summary>
public class FlowLayoutPanel : Panel
{
    /// <summary>Darstellungs­eigenschaft: <see cref="Direction"/>.</summary>
    public static readonly WellavikProperty<FlowLayoutDirection> DirectionProperty = WellavikProperty.Register<FlowLayoutPanel, FlowLayoutDirection>(
        nameof(Direction), new PropertyMetadata<FlowLayoutDirection>(FlowLayoutDirection.LeftToRight)
        {
            Validierung = r => (byte)r <= (byte)FlowLayoutDirection.BottomUp,
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
        });

    /// <summary>Darstellungs­eigenschaft: <see cref="WrapContents"/>.</summary>
    public static readonly WellavikProperty<bool> WrapContentsProperty = WellavikProperty.Register<FlowLayoutPanel, bool>(
        nameof(WrapContents), new PropertyMetadata<bool>(true)
        {
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
        });

    /// <summary>
    /// Angehängte Eigenschaft: erzwingt nach dem Kind einen Zeilenumbruch (<c>true</c>,
    /// Vorgabe <c>false</c>) – sie gilt für das Kind, an dem sie liegt.
    /// </summary>
    public static readonly WellavikProperty<bool> FlowBreakProperty = WellavikProperty.RegisterAttached<FlowLayoutPanel, bool>(
        "FlowBreak", new PropertyMetadata<bool>(false)
        {
            Geaendert = (o, _, _) => Panel.ElternNeuMessen<FlowLayoutPanel>(o)
        });

    /// <summary>Die Richtung, in der die Kinder aufgereiht werden.</summary>
    public FlowLayoutDirection Direction
    {
        get => GetValue<FlowLayoutDirection>(DirectionProperty);
        set => SetValue(DirectionProperty, value);
    }

    /// <summary>Ob Kinder, die nicht mehr in die Zeile passen, in die nächste umbrechen.</summary>
    public bool WrapContents
    {
        get => GetValue<bool>(WrapContentsProperty);
        set => SetValue(WrapContentsProperty, value);
    }

    /// <summary>Liefert den Wert der angehängten Eigenschaft <see cref="FlowBreakProperty"/>.</summary>
    public static bool GetFlowBreak(UIElement element)
    {
        if (element is null) throw new System.ArgumentNullException(nameof(element));
        return element.GetValue<bool>(FlowBreakProperty);
    }

    /// <summary>Setzt die angehängte Eigenschaft <see cref="FlowBreakProperty"/>.</summary>
    public static void SetFlowBreak(UIElement element, bool wert)
    {
        if (element is null) throw new System.ArgumentNullException(nameof(element));
        element.SetValue(FlowBreakProperty, wert);
    }

    private bool Waagrecht => Direction is FlowLayoutDirection.LeftToRight or FlowLayoutDirection.RightToLeft;

    /// <inheritdoc/>
    protected override Wellavik.UI.Media.Size MeasureOverride(Wellavik.UI.Media.Size verfuegbar)
    {
        using KinderStand kinder = NimmKinderStand();
        bool waagrecht = Waagrecht;
        double breite = waagrecht ? verfuegbar.Width : verfuegbar.Height;
        double zeile = 0d, zeilenMass = 0d, gesamt = 0d, hoehe = 0d;
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is not UIElement e) { continue; }
            // Children are measured unbounded, so wrapping always depends on their natural size,
            // never on a size squeezed by the panel.
            e.Measure(Wellavik.UI.Media.Size.Unendlich);
            double groesse = waagrecht ? e.DesiredSize.Width : e.DesiredSize.Height;
            double laenge = waagrecht ? e.DesiredSize.Height : e.DesiredSize.Width;
            // zeile > 0 lets a child wider than the line still take a line of its own instead of
            // leaving an empty line in front of it. Example: breite 100, widths 60 then 50: 110 >
            // 100, so the 50 starts a new line.
            if (zeile > 0d && WrapContents && zeile + groesse > breite)
            {
                gesamt = System.Math.Max(gesamt, zeile);
                hoehe += zeilenMass;
                zeile = zeilenMass = 0d;
            }
            zeile += groesse;
            zeilenMass = System.Math.Max(zeilenMass, laenge);
            // A break after this child closes the line even when WrapContents is false.
            if (GetFlowBreak(e))
            {
                gesamt = System.Math.Max(gesamt, zeile);
                hoehe += zeilenMass;
                zeile = zeilenMass = 0d;
            }
        }
        gesamt = System.Math.Max(gesamt, zeile);
        hoehe += zeilenMass;
        // Main and cross axis are swapped back for vertical directions.
        return waagrecht ? new Wellavik.UI.Media.Size(gesamt, hoehe) : new Wellavik.UI.Media.Size(hoehe, gesamt);
    }

    /// <inheritdoc/>
    protected override Wellavik.UI.Media.Size ArrangeOverride(Wellavik.UI.Media.Size endgroesse)
    {
        using KinderStand kinder = NimmKinderStand();
        bool waagrecht = Waagrecht;
        bool gerade = Direction is FlowLayoutDirection.RightToLeft or FlowLayoutDirection.BottomUp;
        double breite = waagrecht ? endgroesse.Width : endgroesse.Height;
        int i = 0;
        double zeilenVon = 0d;
        while (i < kinder.Length)
        {
            // Zuerst die Kinder der Zeile und ihre Querseite bestimmen, dann die Zeile einordnen.
            int von = i;
            double zeile = 0d, zeilenMass = 0d;
            while (i < kinder.Length)
            {
                // i still advances for skipped entries, so the outer loop always makes progress.
                if (kinder[i] is not UIElement e) { i++; continue; }
                double groesse = waagrecht ? e.DesiredSize.Width : e.DesiredSize.Height;
                // This must match the wrap rule in MeasureOverride, or arranged lines differ from
                // measured ones. Here breite comes from the final size, not the available size.
                if (zeile > 0d && WrapContents && zeile + groesse > breite) break;
                zeile += groesse;
                zeilenMass = System.Math.Max(zeilenMass, waagrecht ? e.DesiredSize.Height : e.DesiredSize.Width);
                // i advances before the FlowBreak check, so the breaking child stays in the
                // current line.
                i++;
                if (GetFlowBreak(e)) break;
            }
            double reihenFolge = 0d;
            for (int z = von; z < i; z++)
            {
                if (kinder[z] is not UIElement e) { continue; }
                double groesse = waagrecht ? e.DesiredSize.Width : e.DesiredSize.Height;
                double laenge = waagrecht ? e.DesiredSize.Height : e.DesiredSize.Width;
                // Reversed directions count from the far edge. Example: breite 100, reihenFolge
                // 30, groesse 20 gives 50.
                double vonLinks = gerade ? breite - reihenFolge - groesse : reihenFolge;
                e.Arrange(waagrecht
                    ? new Wellavik.UI.Media.Rect(vonLinks, zeilenVon, groesse, laenge)
                    : new Wellavik.UI.Media.Rect(zeilenVon, vonLinks, laenge, groesse));
                reihenFolge += groesse;
            }
            // The next line starts below the largest cross size of this line.
            zeilenVon += zeilenMass;
        }
        return endgroesse;
    }
}
