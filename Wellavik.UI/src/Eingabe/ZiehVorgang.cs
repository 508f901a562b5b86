/*
 * Tracks one drag that started at an element inside the app. EingabeVerwaltung feeds it pointer
 * moves through Bewege and the release through Lasse; these find the nearest enabled AllowDrop
 * ancestor under the pointer and raise preview and main drag routed events on it. Uebergib can
 * hand the drag to the host's operating-system drag instead, and then the host task supplies the
 * result. Abbrechen, Lasse, a failed hand-over and the host continuation all end in Ende, which
 * runs once, closes the floating image, tells EingabeVerwaltung, and completes Fertig and Beendet.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Eine Ziehbewegung, die von einem Element ausging.
/// </summary>
public sealed class ZiehVorgang
{
    private readonly EingabeVerwaltung _eingabe;
    private readonly OverlayEintrag? _abbild;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code that awaits Fertig from running inline inside
    /// Ende's TrySetResult call, before Beendet has been raised.
    /// </summary>
    private readonly TaskCompletionSource<DragDropEffects> _fertig = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private UIElement? _ziel;
    /// <summary>
    /// Stays NaN until the first Bewege; Lasse compares the release point against it to decide
    /// whether one last Bewege is needed.
    /// </summary>
    private Point _lage = new(double.NaN, double.NaN);
    private ModifierKeys _tasten;

    internal ZiehVorgang(
        EingabeVerwaltung eingabe, UIElement quelle, DataObject daten,
        DragDropEffects erlaubt, uint zeigerId, UIElement? abbild)
    {
        _eingabe = eingabe;
        Quelle = quelle;
        Daten = daten;
        Erlaubt = erlaubt;
        ZeigerId = zeigerId;
        // A floating image is shown only when the source sits under an OverlayEbene; otherwise
        // _abbild stays null and every later image step is skipped.
        if (abbild is not null && quelle is not null)
        {
            OverlayEbene? ebene = OverlayEbene.Von(quelle);
            if (ebene is not null)
            {
                // Hit testing is off on the image and its entry, so the image that follows the
                // pointer is not hit in place of the element beneath it.
                abbild.IsHitTestVisible = false;
                _abbild = new OverlayEintrag(quelle) { Child = abbild, Opacity = 0.7, IsHitTestVisible = false };
                ebene.Oeffne(_abbild);
            }
        }
    }

    /// <summary><c>true</c>, solange die Bewegung nicht beendet ist.</summary>
    public bool Laeuft { get; private set; } = true;

    /// <summary>Das Element, von dem die Bewegung ausgeht.</summary>
    public UIElement Quelle { get; }

    /// <summary>Was fortgetragen wird.</summary>
    public DataObject Daten { get; internal set; }

    /// <summary>Was der Aufrufer zugelassen hat.</summary>
    public DragDropEffects Erlaubt { get; }

    /// <summary>Der Zeiger, der die Bewegung trägt.</summary>
    public uint ZeigerId { get; }

    /// <summary>
    /// <c>true</c>, sobald die Bewegung an das Drag-and-Drop-System des Betriebssystems übergeben wurde.
    /// </summary>
    public bool Draussen { get; private set; }

    /// <summary>Welche Wirkung die Bewegung gerade haben würde.</summary>
    public DragDropEffects Wirkung { get; private set; }

    /// <summary>Was am Ende geschehen ist. Erst wenn <see cref="Fertig"/> abgeschlossen ist.</summary>
    public DragDropEffects Ergebnis { get; private set; }

    /// <summary>Wird abgeschlossen, wenn die Bewegung endet.</summary>
    public Task<DragDropEffects> Fertig => _fertig.Task;

    /// <summary>Wird ausgelöst, wenn die Bewegung endet.</summary>
    public event EventHandler<DragDropEffects>? Beendet;

    /// <summary>
    /// Bricht die Bewegung ab.
    /// </summary>
    public void Abbrechen()
    {
        // Repeated calls do nothing once the drag has ended.
        if (!Laeuft)
        {
            return;
        }
        try
        {
            // The current target gets DragLeave so it can undo its enter feedback; the finally
            // block makes sure Ende runs even if a handler throws.
            if (_ziel is not null)
            {
                Melde(_ziel, UIElement.PreviewDragLeaveEvent, UIElement.DragLeaveEvent);
            }
        }
        finally
        {
            Ende(DragDropEffects.None);
        }
    }

    internal bool Uebergib(IHostZiehen? host)
    {
        // Returning false leaves the drag inside the app. It returns true once the hand-over has
        // been tried, even if the host call then throws.
        if (!Laeuft || Draussen || host is null || !host.KannZiehenHinaus || Quelle is null || !Daten.HatSystemformat)
        {
            return false;
        }
        try
        {
            if (_ziel is not null)
            {
                Melde(_ziel, UIElement.PreviewDragLeaveEvent, UIElement.DragLeaveEvent);
            }
        }
        finally
        {
            // This runs even if a DragLeave handler throws. The target and image are gone before
            // the host takes over, and the cursor is refreshed because Wirkung is now None.
            _ziel = null;
            Wirkung = DragDropEffects.None;
            Draussen = true;
            SchliesseAbbild();
            _eingabe.AktualisiereCursor();
        }
        Task<DragDropEffects> vorgang;
        try
        {
            vorgang = host.ZieheHinausAsync(Daten, Erlaubt);
        }
        catch (Exception e)
        {
            Anwendung.MeldeAusnahme(e);
            Ende(DragDropEffects.None);
            return true;
        }
        // With a captured context, the continuation, and so Ende and the Beendet handlers, runs on
        // that context; without one it runs synchronously on the thread that completed the host
        // task.
        SynchronizationContext? zeitgeber = SynchronizationContext.Current;
        vorgang.ContinueWith(erledigt =>
        {
            // A faulted or canceled host task ends the drag with None. A successful result is
            // narrowed by Auswahl to a single allowed effect.
            DragDropEffects ergebnis = DragDropEffects.None;
            if (erledigt.IsFaulted)
            {
                Anwendung.MeldeAusnahme(erledigt.Exception!.GetBaseException());
            }
            else if (erledigt.IsCompletedSuccessfully)
            {
                ergebnis = erledigt.Result;
            }
            Ende(Auswahl(ergebnis));
        }, CancellationToken.None,
           zeitgeber is null ? TaskContinuationOptions.ExecuteSynchronously : TaskContinuationOptions.None,
           zeitgeber is null ? TaskScheduler.Default : TaskScheduler.FromCurrentSynchronizationContext());
        return true;
    }

    private void SchliesseAbbild()
    {
        if (_abbild is not null && _abbild.IstOffen)
        {
            OverlayEbene? ebene = OverlayEbene.Von(_abbild);
            if (ebene is not null)
            {
                ebene.Schliesse(_abbild);
            }
        }
        // Child is cleared even when the entry is not open, so the entry no longer holds the image
        // element.
        if (_abbild is not null)
        {
            _abbild.Child = null;
        }
    }

    internal void Bewege(Point lage, ModifierKeys tasten)
    {
        if (!Laeuft)
        {
            return;
        }
        _lage = lage;
        _tasten = tasten;
        if (_abbild is not null)
        {
            // The image sits 2 units right of and below the pointer.
            _abbild.Lage = new Point(lage.X + 2, lage.Y + 2);
        }
        UIElement? ziel = ZielBei(lage);
        // When the target changes, the old one gets DragLeave before the new one gets DragEnter.
        // The DragOver below then replaces the effect from DragEnter in the same call.
        if (!ReferenceEquals(ziel, _ziel))
        {
            UIElement? frueher = _ziel;
            _ziel = ziel;
            if (frueher is not null)
            {
                Melde(frueher, UIElement.PreviewDragLeaveEvent, UIElement.DragLeaveEvent);
            }
            if (ziel is not null)
            {
                Wirkung = Melde(ziel, UIElement.PreviewDragEnterEvent, UIElement.DragEnterEvent);
            }
        }
        UIElement? jetzt = _ziel;
        Wirkung = jetzt is not null ? Melde(jetzt, UIElement.PreviewDragOverEvent, UIElement.DragOverEvent) : DragDropEffects.None;
        _eingabe.AktualisiereCursor();
    }

    /// <summary>
    /// Meldet dem Ziel, dass der Zeiger losgelassen wurde.
    /// </summary>
    /// <param name="lage">Wo.</param>
    /// <param name="tasten">Welche Tasten.</param>
    internal void Lasse(Point lage, ModifierKeys tasten)
    {
        if (!Laeuft)
        {
            return;
        }
        DragDropEffects ergebnis = DragDropEffects.None;
        try
        {
            // If the release point differs from the last move, the target and Wirkung are brought
            // up to date first.
            if (lage != _lage)
            {
                Bewege(lage, tasten);
            }
            if (_ziel is { } ziel)
            {
                // Drop is raised only if the last DragOver accepted something; otherwise the
                // target gets DragLeave and the result stays None.
                if (Wirkung != DragDropEffects.None)
                {
                    ergebnis = Melde(ziel, UIElement.PreviewDropEvent, UIElement.DropEvent);
                }
                else
                {
                    Melde(ziel, UIElement.PreviewDragLeaveEvent, UIElement.DragLeaveEvent);
                }
            }
        }
        finally
        {
            Ende(ergebnis);
        }
    }

    /// <summary>
    /// Der Mauszeiger, der zur aktuellen Wirkung passt.
    /// </summary>
    internal Cursor Zeiger => Wirkung != DragDropEffects.None ? Cursors.Arrow : Cursors.No;

    private UIElement? ZielBei(Point lage)
    {
        int tiefe = 0;
        // The walk goes from the hit element up through its visual parents and stops after 1024
        // levels.
        for (Visual? v = _eingabe.TrefferFuerZiehen(lage); v is not null && tiefe < 1024; v = v.VisualParent, tiefe++)
        {
            if (v is UIElement { AllowDrop: true, IsEnabled: true } empfaenger)
            {
                return empfaenger;
            }
        }
        return null;
    }

    private DragDropEffects Melde(UIElement ziel, RoutedEvent<DragEventArgs> vorschau, RoutedEvent<DragEventArgs> haupt)
    {
        // The preview event starts with Vorgabe as its Effects. The main event starts with
        // whatever the preview left, and if the preview was handled, the main event is skipped but
        // the preview's effect still counts.
        var vorschauArgs = new DragEventArgs(vorschau, Daten, Erlaubt, Vorgabe(), _lage, _tasten);
        ziel.RaiseEvent(vorschauArgs);
        DragDropEffects zugesagt = vorschauArgs.Effects;
        var hauptArgs = new DragEventArgs(haupt, Daten, Erlaubt, zugesagt, _lage, _tasten) { Handled = vorschauArgs.Handled };
        if (!vorschauArgs.Handled)
        {
            ziel.RaiseEvent(hauptArgs);
        }
        return Auswahl(hauptArgs.Effects);
    }

    /// <summary>Was gilt, wenn das Ziel nicht von sich aus entscheidet.</summary>
    private DragDropEffects Vorgabe()
    {
        // Control alone gives Copy, Control+Shift gives Link, and Shift alone or no key gives
        // Move. If that wish is not allowed, the first allowed effect is used; for example,
        // Erlaubt = Copy|Link with no key gives Copy.
        DragDropEffects wunsch = (_tasten & (ModifierKeys.Control | ModifierKeys.Shift)) switch
        {
            ModifierKeys.Control => DragDropEffects.Copy,
            ModifierKeys.Control | ModifierKeys.Shift => DragDropEffects.Link,
            _ => DragDropEffects.Move,
        };
        return (wunsch & Erlaubt) != 0 ? wunsch : Erste(Erlaubt);
    }

    /// <summary>
    /// Beschränkt die Wirkung, die das Ziel gesetzt hat, auf eine einzige erlaubte.
    /// </summary>
    /// <param name="gesetzt">Was das Ziel gesetzt hat.</param>
    private DragDropEffects Auswahl(DragDropEffects gesetzt) => Erste(gesetzt & Erlaubt);

    /// <summary>
    /// Picks one effect in the order Move, Copy, Link. For example, Copy|Link gives Copy, and a
    /// value with none of the three gives None.
    /// </summary>
    private static DragDropEffects Erste(DragDropEffects wirkungen) =>
        (wirkungen & DragDropEffects.Move) != 0 ? DragDropEffects.Move :
        (wirkungen & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy :
        wirkungen & DragDropEffects.Link;

    /// <summary>
    /// The Laeuft guard makes Ende run only once. State is cleared before anyone is notified. An
    /// exception from Beendet is swallowed only when MeldeAusnahme returns true.
    /// </summary>
    private void Ende(DragDropEffects ergebnis)
    {
        if (!Laeuft)
        {
            return;
        }
        Laeuft = false;
        Ergebnis = ergebnis;
        Wirkung = DragDropEffects.None;
        _ziel = null;
        SchliesseAbbild();
        _eingabe.ZiehenBeendet(this);
        _fertig.TrySetResult(ergebnis);
        try { Beendet?.Invoke(this, ergebnis); } catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { }
    }
}
