using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Fenster im Fenster (MDI).
///
///     Zwei Darstellungen, umschaltbar über <see cref="Darstellung"/>: als Wolken (freie
///     Fenster mit Titelleiste, ziehbar und skalierbar — das sind die <see cref="MdiChildWindow"/>s
///     selbst) und als Reiter (immer nur ein Fenster sichtbar, darüber eine Leiste mit Reiterkopf
///     und Schließen-Knopf je Fenster).
///
///     Der Container steht auch ohne Lizenz; das Bauen der Reiterleiste und das Führen im
///     Fenstermenü laufen unter dem Lizenzwächter und liegen im Innenbau.</summary>
public partial class MdiClient : Control
{
    public static readonly WellavikProperty<MdiDarstellung> DarstellungProperty =
        WellavikProperty.Register<MdiClient, MdiDarstellung>("Darstellung",
            new(MdiDarstellung.Reiter)
            {
                Validierung = d => d is MdiDarstellung.Reiter or MdiDarstellung.Fenster,
                Geaendert = (o, _, _) => ((MdiClient)o).Sichtbare(),
            });

    /// <summary>Höchstzahl der im Fenstermenü nummerierten Fenster.</summary>
    public const int MaxMenueFenster = 9;

    /// <summary>Versatz beim Staffeln neuer und kaskadierter Fenster.</summary>
    public const double Staffel = 24d;

    /// <summary>Maß eines minimierten Fensters in der Wolke.</summary>
    public const double SymbolBreite = 160d;

    public const double SymbolHoehe = 30d;

    private Layout.StackPanel? _reiter;
    private MenuItem? _fenstermenue;
    private readonly List<object> _menueEintraege = [];
    private MdiChildWindow? _aktiv;
    private int _gestaffelt;

    static MdiClient()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(MdiClient), PointerMovedEvent,
            (s, e) => ((MdiClient)s).ZeigerBewegt(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(MdiClient), PointerReleasedEvent,
            (s, e) => ((MdiClient)s).ZeigerLosgelassen(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(MdiClient), PointerCaptureLostEvent,
            (s, _) => ((MdiClient)s)._zug = null, true);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(MdiClient), KeyDownEvent,
            (s, e) => ((MdiClient)s).Taste(e), false);
    }

    public MdiClient()
    {
        MdiChildren = new MdiChildCollection(this);
        ClipToBounds = true;
        Sichtbare();
    }

    /// <summary>Die eingehängten Fenster in der Reihenfolge ihres Einhängens.</summary>
    public MdiChildCollection MdiChildren { get; }

    public MdiDarstellung Darstellung
    {
        get => GetValue(DarstellungProperty);
        set => SetValue(DarstellungProperty, value);
    }

    /// <summary>Das Menü, an das das Fenstermenü angehängt wird: eine Trennlinie, danach je
    ///     Fenster ein nummerierter, angehakter Eintrag. Wechselt das Menü, werden die Einträge
    ///     aus dem alten entfernt.</summary>
    public MenuItem? WindowListMenuItem
    {
        get => _fenstermenue;
        set
        {
            if (ReferenceEquals(_fenstermenue, value))
                return;
            LeereFenstermenue();
            _fenstermenue = value;
            FuelleFenstermenue();
        }
    }

    /// <summary>Die Reiterleiste der Darstellung <see cref="MdiDarstellung.Reiter"/> — je Fenster
    ///     ein Reiterkopf und ein Schließen-Knopf; in der Darstellung als Wolken null.</summary>
    public Panel? Reiterleiste =>
        Darstellung == MdiDarstellung.Reiter ? _reiter : null;

    /// <summary>Ordnet die nicht minimierten Fenster an: kaskadiert, unter- oder nebeneinander.
    ///     Die Zeilen der minimierten Fenster bleiben frei.</summary>
    public void LayoutMdi(MdiLayout art)
    {
        if (art > MdiLayout.ArrangeIcons)
            throw new ArgumentOutOfRangeException(nameof(art));
        var flaeche = new Size(Bounds.Width,
            Bounds.Height - Symbolzeilen(Bounds.Width) * SymbolHoehe);
        var offen = MdiChildren.Where(f => f.WindowState != WindowState.Minimized).ToList();
        int n = offen.Count;
        for (int i = 0; i < n && art != MdiLayout.ArrangeIcons; i++)
        {
            var f = offen[i];
            f.WindowState = WindowState.Normal;
            var r = art switch
            {
                MdiLayout.TileHorizontal =>
                    new Rect(0, i * flaeche.Height / n, flaeche.Width, flaeche.Height / n),
                MdiLayout.TileVertical =>
                    new Rect(i * flaeche.Width / n, 0, flaeche.Width / n, flaeche.Height),
                _ => new Rect(i * Staffel, i * Staffel,
                    Math.Max(120, flaeche.Width - (n - 1) * Staffel),
                    Math.Max(60, flaeche.Height - (n - 1) * Staffel)),
            };
            (f.Left, f.Top, f.Width, f.Height) = (r.X, r.Y, r.Width, r.Height);
        }
        InvalidateArrange();
    }

    /// <summary>Zeilen, die die minimierten Fenster bei dieser Breite belegen.</summary>
    private int Symbolzeilen(double breite)
    {
        int symbole = MdiChildren.Count(f => f.WindowState == WindowState.Minimized);
        int je = Math.Max(1, (int)(breite / SymbolBreite));
        return (symbole + je - 1) / je;
    }

    /// <summary>Strg+F4 schließt das aktive Fenster; Strg+Tab oder Strg+F6 wechselt zum nächsten,
    ///     mit Umschalt zum vorigen.</summary>
    private void Taste(KeyEventArgs e)
    {
        if (e.Handled || _aktiv is not { } aktiv || (e.Modifikatoren & ModifierKeys.Control) == 0)
            return;
        bool umschalt = (e.Modifikatoren & ModifierKeys.Shift) != 0;
        if (e.Key == Key.F4 && !umschalt)
        {
            e.Handled = true;
            aktiv.Close();
            return;
        }
        if (e.Key is not (Key.Tab or Key.F6) || MdiChildren.Count < 2)
            return;
        e.Handled = true;
        int i = MdiChildren.IndexOf(aktiv);
        var naechstes = MdiChildren[(i + (umschalt ? MdiChildren.Count - 1 : 1)) % MdiChildren.Count];
        ActivateMdiChild(naechstes);
        FokusHilfe.ErsterFokussierbarer(naechstes)?.Focus();
    }

    /// <summary>Hängt ein Fenster ein; ein Fenster ohne Lage wird gestaffelt platziert. Es wird
    ///     das aktive.</summary>
    internal void Eingehaengt(MdiChildWindow fenster)
    {
        fenster.MdiParent = this;
        if (double.IsNaN(fenster.Left) && double.IsNaN(fenster.Top))
        {
            fenster.Left = fenster.Top = Staffel * (_gestaffelt % 8);
            _gestaffelt++;
        }
        _vorn.Add(fenster);
        ReiterVeraltet();
        var zuvor = _aktiv;
        _aktiv = fenster;
        zuvor?.MeldeAktiv(false);
        fenster.MeldeAktiv(true);
        Sichtbare();
        MdiChildActivate?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Hängt ein Fenster aus; war es das aktive, rückt das oberste verbleibende Fenster
    ///     nach.</summary>
    internal void Ausgehaengt(MdiChildWindow fenster)
    {
        if (_zug is { } z && ReferenceEquals(z.fenster, fenster))
            _zug = null;
        _vorn.Remove(fenster);
        ReiterVeraltet();
        fenster.ImReiter = false;
        fenster.MdiParent = null;
        if (!ReferenceEquals(_aktiv, fenster))
            Sichtbare();
        else
        {
            fenster.MeldeAktiv(false);
            _aktiv = null;
            if (_vorn.Count > 0)
                ActivateMdiChild(_vorn[^1]);
            else
            {
                Sichtbare();
                MdiChildActivate?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Maß, Lage und Darstellung des Fensters haben sich geändert.</summary>
    internal void KindZustandGeaendert(MdiChildWindow fenster) => InvalidateMeasure();

    /// <summary>Beginnt an Titelleiste oder Kante ein Ziehen: das Fenster folgt der Maus, bis sie
    ///     loslässt.</summary>
    internal void BeginneZug(MdiChildWindow fenster, MdiChildWindow.Kanten kanten,
        PointerEventArgs e)
    {
        if (_zug is not null || !CapturePointer(e.ZeigerId))
            return;
        _zug = (fenster, kanten, e.ZeigerId, e.PositionIn(this), fenster.RestoreBounds);
    }

    private (MdiChildWindow fenster, MdiChildWindow.Kanten kanten, uint zeiger, Point start,
        Rect ausgang)? _zug;

    // Die Zeigerereignisse hängen am Container, nicht am Fenster: er fängt den Zeiger beim
    // Beginn eines Zugs (BeginneZug), die Handhabungen der Fenster laufen also hier.
    private void ZeigerBewegt(PointerEventArgs e)
    {
        if (_zug is not { } z || e.ZeigerId != z.zeiger)
            return;
        e.Handled = true;
        var p = e.PositionIn(this);
        var r = MdiChildWindow.Gezogen(z.ausgang, z.kanten, p.X - z.start.X, p.Y - z.start.Y);
        z.fenster.Left = r.X;
        z.fenster.Top = r.Y;
        if (z.kanten != MdiChildWindow.Kanten.Keine)
        {
            z.fenster.Width = r.Width;
            z.fenster.Height = r.Height;
        }
    }

    private void ZeigerLosgelassen(PointerEventArgs e)
    {
        if (_zug is not { } z || e.ZeigerId != z.zeiger)
            return;
        e.Handled = true;
        _zug = null;
        ReleasePointerCapture(e.ZeigerId);
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        if (Darstellung == MdiDarstellung.Reiter && _reiter is { } reiter)
        {
            reiter.Measure(new Size(verfuegbar.Width, double.PositiveInfinity));
            double leiste = reiter.DesiredSize.Height;
            _aktiv?.Measure(new Size(verfuegbar.Width, Math.Max(0, verfuegbar.Height - leiste)));
            return new Size(Math.Max(reiter.DesiredSize.Width, _aktiv?.DesiredSize.Width ?? 0),
                leiste + (_aktiv?.DesiredSize.Height ?? 0));
        }
        double rechts = 0, unten = 0;
        foreach (var f in _vorn)
        {
            var r = f.RestoreBounds;
            f.Measure(new Size(r.Width, r.Height));
            if (f.WindowState == WindowState.Normal)
            {
                rechts = Math.Max(rechts, r.Right);
                unten = Math.Max(unten, r.Bottom);
            }
        }
        // Bei unbegrenztem Platz zählt der Bedarf, sonst höchstens der verfügbare Platz.
        static double Begrenzt(double bedarf, double verfuegbar) =>
            !double.IsFinite(verfuegbar) ? bedarf : Math.Min(bedarf, verfuegbar);
        return new Size(Begrenzt(rechts, verfuegbar.Width), Begrenzt(unten, verfuegbar.Height));
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        if (Darstellung == MdiDarstellung.Reiter && _reiter is { } reiter)
        {
            double leiste = reiter.DesiredSize.Height;
            reiter.Arrange(new Rect(0, 0, endgroesse.Width, leiste));
            _aktiv?.Arrange(new Rect(0, leiste, endgroesse.Width,
                Math.Max(0, endgroesse.Height - leiste)));
            return endgroesse;
        }
        int i = 0, je = Math.Max(1, (int)(endgroesse.Width / SymbolBreite));
        foreach (var f in MdiChildren)
        {
            if (f.WindowState == WindowState.Minimized)
            {
                double y = endgroesse.Height - ((i / je) + 1) * SymbolHoehe;
                f.Arrange(new Rect((i % je) * SymbolBreite, y, SymbolBreite, SymbolHoehe));
                i++;
            }
            else if (f.WindowState == WindowState.Maximized)
                f.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
            else
            {
                f.Arrange(f.RestoreBounds);
            }
        }
        return endgroesse;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Ohne eigenen Hintergrund gilt die Farbe der Andockleiste aus dem Thema.
        if ((Background ?? this.FindResource<Brush>(ThemeFarben.AndockLeiste)) is { } mb)
            dc.DrawRectangle(mb, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
    }
}

/// <summary>Die Sammlung der eingehängten Fenster. Einfügen, Ersetzen und Entfernen hängt die
///     Fenster beim zugehörigen <see cref="MdiClient"/> ein oder aus.</summary>
public sealed class MdiChildCollection : Collection<MdiChildWindow>
{
    private readonly MdiClient _client;

    internal MdiChildCollection(MdiClient client) => _client = client;

    protected override void InsertItem(int index, MdiChildWindow item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.MdiParent is not null)
            throw new InvalidOperationException("Das Fenster gehört schon zu einem MdiClient.");
        base.InsertItem(index, item);
        _client.Eingehaengt(item);
    }

    protected override void SetItem(int index, MdiChildWindow item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.MdiParent is not null)
            throw new InvalidOperationException("Das Fenster gehört schon zu einem MdiClient.");
        var zuvor = this[index];
        base.SetItem(index, item);
        _client.Ausgehaengt(zuvor);
        _client.Eingehaengt(item);
    }

    protected override void RemoveItem(int index)
    {
        var zuvor = this[index];
        base.RemoveItem(index);
        _client.Ausgehaengt(zuvor);
    }

    protected override void ClearItems()
    {
        var alle = this.ToArray();
        base.ClearItems();
        foreach (var f in alle)
            _client.Ausgehaengt(f);
    }
}
