using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Fläche, die an einer <see cref="Kante"/> ihres Platzes in Stufen herausfährt (<see cref="Zustand"/>): verborgen,
/// eingeklappt auf <see cref="EingeklapptMass"/>, zur Hälfte oder ganz. Der Inhalt liegt im herausgefahrenen Teil.
/// </summary>
public class Sheet : ContentControl
{
    /// <summary>Wie weit eine eingeklappte Fläche herausschaut.</summary>
    public const double EingeklapptMass = 48;

    public static readonly WellavikProperty<SheetKante> KanteProperty =
        WellavikProperty.Register<Sheet, SheetKante>(nameof(Kante), new PropertyMetadata<SheetKante>(SheetKante.Unten)
        {
            Validierung = static k => k <= SheetKante.Links,
            Geaendert = static (o, _, _) => ((UIElement)o).InvalidateArrange()
        });

    public static readonly WellavikProperty<SheetZustand> ZustandProperty =
        WellavikProperty.Register<Sheet, SheetZustand>(nameof(Zustand), new PropertyMetadata<SheetZustand>(SheetZustand.Verborgen)
        {
            Validierung = static z => z <= SheetZustand.Ganz,
            Geaendert = static (o, _, _) => ((UIElement)o).InvalidateArrange()
        });

    /// <summary>Die Kante, an der die Fläche herausfährt.</summary>
    public SheetKante Kante { get => GetValue(KanteProperty); set => SetValue(KanteProperty, value); }

    /// <summary>Wie weit die Fläche herausgefahren ist.</summary>
    public SheetZustand Zustand { get => GetValue(ZustandProperty); set => SetValue(ZustandProperty, value); }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        bool unten = Kante == SheetKante.Unten;
        double ganz = unten ? endgroesse.Height : endgroesse.Width;
        double mass = Zustand switch
        {
            SheetZustand.Eingeklappt => Math.Min(EingeklapptMass, ganz),
            SheetZustand.Halb => ganz / 2,
            SheetZustand.Ganz => ganz,
            _ => 0,
        };
        Rect lage = Kante switch
        {
            SheetKante.Unten => new Rect(0, endgroesse.Height - mass, endgroesse.Width, mass),
            SheetKante.Rechts => new Rect(endgroesse.Width - mass, 0, mass, endgroesse.Height),
            _ => new Rect(0, 0, mass, endgroesse.Height),
        };
        Vorlagenwurzel?.Arrange(lage);
        return endgroesse;
    }
}

/// <summary>Ein <see cref="Sheet"/> am unteren Rand.</summary>
public class BottomSheet : Sheet
{
}

/// <summary>Ein <see cref="Sheet"/> am rechten Rand.</summary>
public class SideSheet : Sheet
{
    static SideSheet()
    {
        KanteProperty.OverrideMetadata(typeof(SideSheet), SheetKante.Rechts);
    }
}
