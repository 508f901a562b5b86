using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

// Der Griff/Pin einer Schiebeleiste (bzw. jedes ziehbaren Bedienelements): meldet ein gestartetes,
// fortlaufendes und endendes Ziehen als Wellavik-Ereignisse (`DragStarted` → `DragDelta` → `DragCompleted`).
// Das Ziehen selbst übernimmt der `Thumb` an seiner eigenen Fläche — gegriffen wird der Pin, nicht der
// Bildausschnitt

namespace Wellavik.UI.Controls;

/// <summary>
/// Griff/Pin eines ziehbaren Bedienelements: meldet Ziehbeginn, Verschiebung und Ziehende als
/// Ereignisse.
///
/// <para>Das Ziehen ist plattformfrei mit reinen Zeigersignalen gebaut
/// (<see cref="Ereignisse.EventManager"/>-Klassenbehandler für Zeiger gedrückt / bewegt / los / Fang verloren,
/// <see cref="UIElement.CapturePointer"/> am Pin, Delta = erreichte Stelle minus Druckstelle).</para></summary>
public class Thumb : Control {

    /// <summary>Das Ziehen hat begonnen.</summary>
    public static readonly RoutedEvent<ZiehArgs> DragStartedEvent =
        EventManager.Register<ZiehArgs>(nameof(DragStarted), RoutingStrategy.Bubble, typeof(Thumb));

    public static readonly RoutedEvent<ZiehArgs> DragDeltaEvent =
        EventManager.Register<ZiehArgs>(nameof(DragDelta), RoutingStrategy.Bubble, typeof(Thumb));

    public static readonly RoutedEvent<ZiehArgs> DragCompletedEvent =
        EventManager.Register<ZiehArgs>(nameof(DragCompleted), RoutingStrategy.Bubble, typeof(Thumb));

    private static readonly WellavikPropertyKey<bool> IsDraggingPropertyKey =
        WellavikProperty.RegisterReadOnly<Thumb, bool>(nameof(IsDragging), null);

    public static readonly WellavikProperty<bool> IsDraggingProperty = IsDraggingPropertyKey.Property;

    /// <summary>Standardbild: ein <see cref="Border"/>, dessen Hintergrund und Eckradius an die des
    /// Griffs gebunden sind.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<Thumb>((_, k) =>
    {
        var rand = new Border();
        k.Binde(rand, Border.BackgroundProperty, BackgroundProperty);
        k.Binde(rand, Border.CornerRadiusProperty, CornerRadiusProperty);
        return rand;
    });

    /// <summary>Das Ziehen des Griffs hat begonnen.</summary>
    public event RoutedEventHandler<ZiehArgs> DragStarted
    {
        add => AddHandler(DragStartedEvent, value);
        remove => RemoveHandler(DragStartedEvent, value);
    }

    /// <summary>Wird der Pin gezogen: jede Zeigerbewegung über dem Zeigerfang, gemessen ab der Druckstelle.</summary>
    public event RoutedEventHandler<ZiehArgs> DragDelta
    {
        add => AddHandler(DragDeltaEvent, value);
        remove => RemoveHandler(DragDeltaEvent, value);
    }

    /// <summary>Das Ziehen ist beendet: gelöst oder abgebrochen (<see cref="ZiehArgs.Abgebrochen"/>).</summary>
    public event RoutedEventHandler<ZiehArgs> DragCompleted
    {
        add => AddHandler(DragCompletedEvent, value);
        remove => RemoveHandler(DragCompletedEvent, value);
    }

    public bool IsDragging => GetValue(IsDraggingProperty);

    /// <summary>Bricht ein laufendes Ziehen ab: der Zeigerfang wird gelöst (<see cref="ZiehArgs.Abgebrochen"/>
    /// `true`). Ohne laufendes Ziehen wirkungslos.</summary>
    public void CancelDrag()
    {
        // _zeiger doubles as the drag flag, so a second call raises no further DragCompleted.
        if (_zeiger is not { } effektiv)
        {
            return;
        }
        // _zeiger is cleared before the capture is released. If the release raises
        // PointerCaptureLost, FangVerloren finds no matching pointer, so DragCompleted is raised
        // only once.
        _zeiger = null;
        ReleasePointerCapture(effektiv);
        // A cancelled drag always reports a zero delta.
        Beende(0, 0, abgebrochen: true);
    }

    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Zeigerkennung des laufenden Ziehens; `null`, wenn kein Ziehen läuft.</summary>
    private uint? _zeiger;

    /// <summary>Wo das Ziehen begann — Bezugspunkt des Zeigerdeltas.</summary>
    private Point _start;

    /// <summary>Das wiederverwendete <see cref="ZiehArgs"/> der Fortlaufend-Ereignisse.</summary>
    private ZiehArgs? _delta;

    static Thumb()
    {
        // Ein Griff nimmt keinen Tastaturfokus.
        FocusableProperty.OverrideMetadata(typeof(Thumb), false);

        // Ziehen ohne OS-Ziehvorgang: das Drücken hängt den Pin am Zeiger (Fang an dieser Fläche) und
        // meldet den Start; jede Bewegung über dem Fang misst die Strecke ab dem Druck
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Thumb), PointerPressedEvent, (s, e) => ((Thumb)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Thumb), PointerMovedEvent, (s, e) => ((Thumb)s).Bewegt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Thumb), PointerReleasedEvent, (s, e) => ((Thumb)s).Losgelassen(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Thumb), PointerCaptureLostEvent, (s, e) => ((Thumb)s).FangVerloren(e));
    }

    private void Gedrueckt(PointerEventArgs e)
    {
        // Nur die primäre Taste beginnt das Ziehen; ein behandeltes Zeigersignal wird nicht angefasst
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || _zeiger is not null)
        {
            return;
        }
        // The press is consumed even when the capture is refused. In that case no drag starts and
        // IsDragging stays false.
        e.Handled = true;
        if (!CapturePointer(e.ZeigerId))
        {
            return;
        }
        var zeiger = e.ZeigerId;
        var start = e.Position;
        _zeiger = zeiger;
        _start = start;
        // IsDragging turns true before DragStarted, so its handlers already see the drag running.
        SetValue(IsDraggingPropertyKey, true);
        RaiseEvent(new ZiehArgs(DragStartedEvent));
    }

    private void Bewegt(PointerEventArgs e)
    {
        // Moves of other pointers are ignored, and so is any move while no drag runs (_zeiger null
        // never equals an id).
        if (_zeiger != e.ZeigerId)
        {
            return;
        }
        e.Handled = true;
        // Ein nicht endliches Delta ist nicht sinnvoll und wird nicht gemeldet
        var dx = e.Position.X - _start.X;
        var dy = e.Position.Y - _start.Y;
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
        {
            return;
        }
        // One args object is reused for every move, so handlers must not keep it. Handled and
        // Source are reset because the previous raise may have changed them.
        var d = _delta ??= new ZiehArgs(DragDeltaEvent);
        d.DeltaX = dx;
        d.DeltaY = dy;
        d.Handled = false;
        d.Source = this;
        RaiseEvent(d);
    }

    private void Losgelassen(PointerEventArgs e)
    {
        // Releasing a button other than the left one does not end the drag.
        if (_zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links)
        {
            return;
        }
        e.Handled = true;
        var dx = e.Position.X - _start.X;
        var dy = e.Position.Y - _start.Y;
        // _zeiger is cleared before the release for the same reason as in CancelDrag, so a
        // capture-lost signal cannot raise a second DragCompleted.
        _zeiger = null;
        ReleasePointerCapture(e.ZeigerId);
        // Non-finite final deltas are reported as 0, so the completion is still raised.
        Beende(double.IsFinite(dx) ? dx : 0, double.IsFinite(dy) ? dy : 0, abgebrochen: false);
    }

    /// <summary>Der Fang ging verloren, ohne dass der Zeiger los ist: das Ziehen ist abgebrochen.</summary>
    private void FangVerloren(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId)
        {
            return;
        }
        // The capture is already gone, so only the state is cleared. A lost capture counts as a
        // cancel with zero delta.
        _zeiger = null;
        Beende(0, 0, abgebrochen: true);
    }

    /// <summary>Hebt das Ziehen auf und meldet das Ende.</summary>
    private void Beende(double dx, double dy, bool abgebrochen)
    {
        // IsDragging turns false before DragCompleted, so its handlers see the drag as over.
        SetValue(IsDraggingPropertyKey, false);
        RaiseEvent(new ZiehArgs(DragCompletedEvent) {DeltaX = dx, DeltaY = dy, Abgebrochen = abgebrochen});
    }
}
