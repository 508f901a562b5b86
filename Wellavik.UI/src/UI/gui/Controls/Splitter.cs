using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using System;
using System.ComponentModel;


namespace Wellavik.UI.Controls;

/// <summary>Die Auswertung einer Teilerbewegung.</summary>
public sealed class SplitterEventArgs : EventArgs
{
    public SplitterEventArgs(double splitPosition) => SplitPosition = splitPosition;

    /// <summary>Die auf die Grenzen begrenzte Größe des Nachbarbereichs.</summary>
    public double SplitPosition { get; }
}

/// <summary>Ein Teiler in einem <see cref="DockPanel"/>, der die Größe des vor ihm an derselben Seite angedockten Bereichs verstellt.</summary>
/// <remarks>
///   <para>
///     <see cref="Dock"/> benennt die Seite, an der der Teiler steht. Verstellt wird das nächste sichtbare
///     Geschwister davor mit derselben <see cref="Dock"/>-Richtung; ist dieses selbst ein Teiler, wird nichts verstellt.
///     Gezogen wird mit Zeiger oder Pfeiltasten, Escape bricht ein laufendes Ziehen ab.
///   </para>
/// </remarks>
[DefaultEvent(nameof(SplitterMoved))]
public class Splitter : Thumb
{
    // ---- Eigenschaften ----

    /// <summary>Die Breite des Teilers.</summary>
    public static readonly WellavikProperty<double> SplitterWidthProperty =
    WellavikProperty.Register<Splitter, double>(nameof(SplitterWidth), new PropertyMetadata<double>(3)
    {
        Validierung = w => double.IsFinite(w) && w >= 0 && w <= 1000,
        Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
    });
        /// <summary>Die Mindestgröße des verstellten Bereichs.</summary>
public static readonly WellavikProperty<double> MinSizeProperty =
    WellavikProperty.Register<Splitter, double>(nameof(MinSize), new PropertyMetadata<double>(25)
    {
        Validierung = m => double.IsFinite(m) && m >= 0,
    })
;
    /// <summary>Der Platz, der dem füllenden letzten Kind mindestens bleibt.</summary>
public static readonly WellavikProperty<double> MinExtraProperty = 
    WellavikProperty.Register<Splitter, double>(nameof(MinExtra), new PropertyMetadata<double>(25)
    {
        Validierung = m => double.IsFinite(m) && m >= 0
}) 
    ;
    /// <summary>Die Schrittweite einer Pfeiltaste.</summary>
    public static readonly WellavikProperty<double> KeyboardIncrementProperty =
        WellavikProperty.Register<Splitter, double>(nameof(KeyboardIncrement), new PropertyMetadata<double>(10)
        {
            Validierung = s => double.IsFinite(s) && s > 0
        });
    

    private double _startGroesse;
    private FrameworkElement? _gezogen;


    static Splitter()
    {
        UIElement.FocusableProperty.OverrideMetadata(typeof(Splitter), true);
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(Splitter), DragStartedEvent,
            (object s, ZiehArgs _) => ((Splitter)s).ZiehenBeginnt(), false);
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(Splitter), DragDeltaEvent,
            (object s, ZiehArgs e) => ((Splitter)s).Gezogen(e), false);
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(Splitter), DragCompletedEvent,
            (object s, ZiehArgs e) => ((Splitter)s).ZiehenEnde(e), false);
        EventManager.RegisterClassHandler<Wellavik.UI.Eingabe.KeyEventArgs>(typeof(Splitter), UIElement.KeyDownEvent,
            (object s, Wellavik.UI.Eingabe.KeyEventArgs e) => ((Splitter)s).Taste(e), false);
        EventManager.RegisterClassHandler<Wellavik.UI.Eingabe.PointerEventArgs>(typeof(Splitter), UIElement.PointerEnteredEvent,
            (object s, Wellavik.UI.Eingabe.PointerEventArgs _) => ((Splitter)s).ZeigeZeiger(), false);
    }

    public Splitter()
    {
        Automation.Rolle = AutomationRolle.Teiler;
        Automation.Aktionen = AutomationAktionen.WertSetzen;
    }


     #region Eigenschaften
     /// <summary>Die Breite des Teilers.</summary>
public double SplitterWidth 
{ get => GetValue<double>(SplitterWidthProperty); 
set => SetValue(SplitterWidthProperty, value); }

        /// <summary>Die Mindestgröße des verstellten Bereichs.</summary>
public double MinSize 
{ get => GetValue<double>(MinSizeProperty); 
set => SetValue(MinSizeProperty, value); }

        /// <summary>Der Platz, der dem füllenden letzten Kind mindestens bleibt.</summary>
public double MinExtra 
{ get => GetValue<double>(MinExtraProperty); 
set => SetValue(MinExtraProperty, value); }

        /// <summary>Die Schrittweite einer Pfeiltaste.</summary>
public double KeyboardIncrement 
{ get => GetValue<double>(KeyboardIncrementProperty); 
set => SetValue(KeyboardIncrementProperty, value); }
        
        /// <summary>Die Seite des <see cref="DockPanel"/>, an der der Teiler steht.</summary>
 public Dock Dock 
 { get => DockPanel.GetDock(this); 
 set => DockPanel.SetDock(this,value); }

        /// <summary>Ob der Teiler links oder rechts steht und damit Breiten verstellt.</summary>
public bool IsVertical 
{ 
    get 
    {
        Dock dock = Dock;
        return dock == Dock.Left || dock == Dock.Right;
    } }

        /// <summary>Die Größe des verstellten Bereichs, oder -1 ohne solchen Bereich.</summary>
 public double SplitPosition 
 { 
    get 
    {
        FrameworkElement? element = Nachbar();
        return element is null ? -1 : Groesse(element);
    }
    set
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException("value", value,
                "Die Grösse muss endlich sein.");
        }
        FrameworkElement? element = Nachbar();
        if (element is not null)
        {
            Setze(element, value, melden: true);
        }
    } }
#endregion

    /// <summary>Der Teiler wird bewegt.</summary>
    public event EventHandler<SplitterEventArgs>? SplitterMoving;

    /// <summary>Die Teilerbewegung ist abgeschlossen.</summary>
    public event EventHandler<SplitterEventArgs>? SplitterMoved;


    /// <summary>Sucht den Bereich, den der Teiler verstellt.</summary>
    internal FrameworkElement? Nachbar()
    {
        if (VisualParent is not DockPanel dp)
        {
            return null;
        }
        int index = dp.Children.IndexOf(this);
        for (int i = index - 1; i >= 0; i--)
        {
            UIElement? kind = dp.Children[i];
            if (kind is FrameworkElement element && kind.Visibility != Visibility.Collapsed && !ReferenceEquals(element, this) && DockPanel.GetDock(element) == Dock)
            {
                if (element is Splitter)
                {
                    return null;
                }
                return element;
            }
        }
        return null;
    }


    /// <summary>Die eingestellte Größe des Bereichs, ersatzweise seine angeordnete.</summary>
    private double Groesse(FrameworkElement n)
    {
        double wert = IsVertical ? n.Width : n.Height;
        return double.IsNaN(wert) ? (IsVertical ? n.Bounds.Width : n.Bounds.Height) : wert;
    }

    /// <summary>Die kleinste und größte zulässige Größe des Bereichs.</summary>
    internal (double Min, double Max) Grenzen(FrameworkElement n)
    {
        double hinzu = double.PositiveInfinity;
        if (VisualParent is DockPanel dp && dp.LastChildFill && dp.Children.Count > 0)
        {
            UIElement? letzte = dp.Children[dp.Children.Count - 1];
            if (letzte is not null && !ReferenceEquals(letzte, this) && !ReferenceEquals(letzte, n))
            {
                hinzu = IsVertical ? letzte.Bounds.Width : letzte.Bounds.Height;
            }
        }
        double max = Math.Max(MinSize, Groesse(n) + hinzu - MinExtra);
        return (MinSize, max);
    }

    /// <summary>Setzt die Größe des Bereichs innerhalb der Grenzen und meldet die Bewegung auf Wunsch.</summary>
    private void Setze(FrameworkElement n, double wert, bool melden)
    {
        (double min, double max) = Grenzen(n);
        double neu = Math.Clamp(wert, min, max);
        if (melden)
        {
            SplitterMoving?.Invoke(this, new SplitterEventArgs(neu));
        }
        if (IsVertical)
        {
            n.Width = neu;
        }
        else
        {
            n.Height = neu;
        }
        if (melden)
        {
            SplitterMoved?.Invoke(this, new SplitterEventArgs(neu));
        }
    }

    private void ZeigeZeiger()
    {
        Cursor = IsVertical ? Wellavik.UI.Eingabe.Cursors.SizeWE : Wellavik.UI.Eingabe.Cursors.SizeNS;
    }

    private void ZiehenBeginnt()
    {
        _gezogen = Nachbar();
        if (_gezogen is { } n)
        {
            _startGroesse = Groesse(n);
        }
        Focus();
    }

        private void Gezogen(ZiehArgs e)
    {
        if (_gezogen is not { } n)
        {
            return;
        }
        (double min, double max) = Grenzen(n);
        double neu = Math.Clamp(Neu(e), min, max);
        SplitterMoving?.Invoke(this, new SplitterEventArgs(neu));
        if (IsVertical)
        {
            n.Width = neu;
        }
        else
        {
            n.Height = neu;
        }
    }

    private void ZiehenEnde(ZiehArgs e)
    {
        if (_gezogen is not { } n)
        {
            return;
        }
        _gezogen = null;
        if (e.Abgebrochen)
        {
            if (IsVertical)
            {
                n.Width = _startGroesse;
            }
            else
            {
                n.Height = _startGroesse;
            }
            return;
        }
        SplitterMoved?.Invoke(this, new SplitterEventArgs(Groesse(n)));
    }

    private double Neu(ZiehArgs e)
    {
        return _startGroesse + Dock switch
        {
            Dock.Left => e.DeltaX,
            Dock.Right => -e.DeltaX,
            Dock.Top => e.DeltaY,
            _ => -e.DeltaY,
        };
    }

    /// <summary>Verstellt den Bereich mit den Pfeiltasten; Escape bricht ein laufendes Ziehen ab.</summary>
    private void Taste(Wellavik.UI.Eingabe.KeyEventArgs e)
    {
        if (e.Handled || Nachbar() is not { } n)
        {
            return;
        }
        if (e.Key == Wellavik.UI.Eingabe.Key.Escape && IsDragging)
        {
            e.Handled = true;
            CancelDrag();
            return;
        }
        int richtung = Dock switch
        {
            Dock.Left => e.Key == Wellavik.UI.Eingabe.Key.Left ? -1 : e.Key == Wellavik.UI.Eingabe.Key.Right ? 1 : 0,
            Dock.Right => e.Key == Wellavik.UI.Eingabe.Key.Left ? 1 : e.Key == Wellavik.UI.Eingabe.Key.Right ? -1 : 0,
            Dock.Top => e.Key == Wellavik.UI.Eingabe.Key.Up ? -1 : e.Key == Wellavik.UI.Eingabe.Key.Down ? 1 : 0,
            Dock.Bottom => e.Key == Wellavik.UI.Eingabe.Key.Up ? 1 : e.Key == Wellavik.UI.Eingabe.Key.Down ? -1 : 0,
            _ => 0,
        };
        if (richtung == 0)
        {
            return;
        }
        e.Handled = true;
        Setze(n, Groesse(n) + richtung * KeyboardIncrement, melden: true);
    }

    /// <summary>Der Teiler beansprucht quer zur Schnittfuge nur seine eigene Breite.</summary>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        _ = base.MeasureOverride(verfuegbar);
        return IsVertical
            ? new Size(SplitterWidth, 0)
            : new Size(0, SplitterWidth);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new SplitterAutomationPeer(this);
}
