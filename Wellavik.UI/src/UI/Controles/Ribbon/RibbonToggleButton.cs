using Wellavik.UI.Layout;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine An‑aus‑Kachel im Menüband.
///
/// Damit ein Symbol gesetzt werden kann wie im .NET‑Vorbild, übernimmt die Kachel stattdessen die Eigenschaft <see cref="Icon"/>.
/// </summary>
public class RibbonToggleButton : ToggleButton, IRibbonEintrag
{
    /// <summary>Beschriftung der Kachel.</summary>
    /// <remarks><para>
    /// Dieses Feld ist zum Setzen der Eigenschaft <see cref="Label"/> der <see cref="RibbonToggleButton"/>‑Instanz.
    /// </para></remarks>
    public static readonly WellavikProperty<string> LabelProperty = WellavikProperty.Register<RibbonToggleButton, string>("Label", new PropertyMetadata<string>(null)
    {
        Geaendert = (o, _, _) => ((RibbonToggleButton)o).Baue(),
    });

    /// <summary>Symbol der Kachel.</summary>
    /// <remarks><para>
    /// Dieses Feld ist zum Setzen der Eigenschaft <see cref="Icon"/> der <see cref="RibbonToggleButton"/>‑Instanz.
    /// </para></remarks>
    public static readonly WellavikProperty<object> IconProperty = WellavikProperty.Register<RibbonToggleButton, object>(nameof(Icon), new PropertyMetadata<object>(null)
    {
        Geaendert = (o, _, _) => ((RibbonToggleButton)o).Baue(),
    });

    ///<summary>Erzeugt ein neues Element vom Typ <see cref="RibbonToggleButton"/>.</summary>
    public RibbonToggleButton()
    {
        Baue();
    }

    /// <inheritdoc/>
    public string? KeyTip { get; set; }

    /// <summary>Beschriftung der Kachel.</summary>
    public string Label
    {
        get => GetValue<string>(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>Symbol der Kachel.</summary>
    public object Icon
    {
        get => GetValue<object>(IconProperty);
        set => SetValue(IconProperty, value);
    }

    RibbonItemSize _groesse;

    /// <inheritdoc/>
    public RibbonItemSize ActualSize
    {
        get => _groesse;
        set
        {
            if (_groesse == value)
                return;
            _groesse = value;
            Baue();
        }
    }

    internal void Baue()
    {
        RibbonInhalt.GibFrei(Content);
        Content = null;
        Content = RibbonInhalt.Baue(Icon, Label, _groesse, this);
    }
}

/// <summary>
/// Legt fest, wie eine Kachel des Menübandes angezeigt wird.
/// </summary>
internal static class RibbonInhalt
{
    /// <summary>Gibt das Symbol aus dem alten Inhalt einer Kachel frei, damit die neue es aufnehmen kann.</summary>
    public static void GibFrei(object? alt)
    {
        if (alt is StackPanel kachel)
            kachel.Children.Clear();
        else if (alt is UIElement { VisualParent: ContentPresenter darsteller })
        {
            // Das Symbol steht selbst im Darsteller: sofort frei geben, die Vorlage liefert den Inhalt weiter.
            darsteller.LeereSofort();
            darsteller.ClearValue(ContentPresenter.ContentProperty);
        }
    }

    public static object? Baue(object? icon, string? label, RibbonItemSize groesse, UIElement besitzer)
    {
        if (!string.IsNullOrEmpty(label))
            besitzer.Automation.Name = label;
        return groesse switch
        {
            RibbonItemSize.Large => QuerstehendeKachel(),
            RibbonItemSize.Medium => NebeneinanderKachel(),
            _ => FlacheKachel(),
        };

        StackPanel QuerstehendeKachel() // große Kachel ist alles untereinander
        {
            var b = new StackPanel { MinWidth = 44 };
            if (Symbol(24) is { } s)
                b.Children.Add(s);
            if (label is not null)
                b.Children.Add(new TextBlock
                {
                    Text = label,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 72,
                    TextAlignment = TextAusrichtung.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            return b;
        }

        // mittelgroße Kachel hat das Symbol neben der Beschriftung
        StackPanel NebeneinanderKachel()
        {
            var b = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            if (Symbol(14) is { } s)
                b.Children.Add(s);
            if (label is not null)
                b.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            return b;
        }

        object? FlacheKachel() => (object?)Symbol(14) ?? label;

        UIElement? Symbol(double schrift)
        {
            switch (icon)
            {
                case string s:
                    return new TextBlock { Text = s, FontSize = schrift, HorizontalAlignment = HorizontalAlignment.Center };
                case UIElement u when u.VisualParent is null:
                    return u;
                default:
                    return null;
            }
        }
    }
}
