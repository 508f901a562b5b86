using Wellavik.UI.Ereignisse;
using Wellavik.UI.Imaging;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using System;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Tipp, Doppeltipp, Wischen und Manipulieren. Die Zeiger werden an der Fensterwurzel
/// verfolgt, die Ereignisse am jeweiligen Element ausgelöst.
/// </summary>
public static class Gesten
{
    /// <summary>Vom Ort des Drückens aus gezählte Verschiebung, ab der eine Geste aussetzt.</summary>
    public const double Schwelle = 8.0;
    /// <summary>Höchste Zeit in Millisekunden zwischen den Tipps eines Doppeltipps und für einen Tipp mit dem Finger.</summary>
    public const int DoppelZeit = 500;
    /// <summary>Zweiter Tipp innerhalb von <see cref="DoppelZeit"/> und so vielen reinen Einheiten.</summary>
    public const double DoppelWeg = 16;
    /// <summary>Geringstes Tempo in Einheiten pro Sekunde, von dem an <see cref="UIElement.GewischtEvent"/> ausgelöst wird.</summary>
    public const double WischTempo = 500;
    /// <summary>Geringstes lineares Tempo für den Auslauf; darunter gilt die Geste als beendet.</summary>
    public const double MindestTempo = 20;
    /// <summary>Winkelauslauf in Grad pro Sekunde, ab dem die Geste weiterläuft.</summary>
    public const double MindestDrehTempo = 5;
    /// <summary>Maßstabsauslauf (<c>ln s / Sekunde</c>), ab dem sie weiterläuft.</summary>
    public const double MindestSkalierTempo = 0.02;
    /// <summary>Abklingrate des Auslaufs pro Sekunde, wenn keine andere Reibung angegeben ist.</summary>
    public const double Reibung = 4;
    /// <summary>Oberste Geschwindigkeit in reinen Einheiten pro Sekunde.</summary>
    public const double MaxTempo = 20000;
    private const double MaxDrehTempo = 36000, MaxSkalierTempo = 50;
    /// <summary>Mit so langem Stillstand gilt das letzte Ereignis als bereits in Ruhe.</summary>
    private const long MaxStillstand = 100;
    /// <summary>So viele Takte in Folge ohne verstrichene Zeit werden hingenommen.</summary>
    private const int MaxLeereTakte = 16;
    private static readonly WellavikProperty<Verfolgung?> VerfolgungProperty =
        WellavikProperty.RegisterAttached<Fensterwurzel, Verfolgung?>("Gestenverfolgung", null)!;

    static Gesten()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel),
            UIElement.PreviewPointerPressedEvent,
            (s, e) => Hole((Fensterwurzel)s, e).Gedrueckt(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel),
            UIElement.PreviewPointerMovedEvent,
            (s, e) => ((Fensterwurzel)s).GetValue(VerfolgungProperty)?.Bewegt(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel),
            UIElement.PreviewPointerReleasedEvent,
            (s, e) => ((Fensterwurzel)s).GetValue(VerfolgungProperty)?.Losgelassen(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel),
            UIElement.PointerReleasedEvent,
            (s, e) => ((Fensterwurzel)s).GetValue(VerfolgungProperty)?.Abgeschlossen(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(UIElement),
            UIElement.PointerCaptureLostEvent,
            (s, e) => FangVerloren((UIElement)s, e), true);
    }

    internal static void Aktiviere() { }

    /// <summary>Hält die laufende Manipulation von <paramref name="element"/> diesen Zeiger?</summary>
    internal static bool Manipuliert(UIElement element, uint zeigerId)
        => EingabeVerwaltung.Von(element)?.Wurzel is Fensterwurzel w
            && w.GetValue(VerfolgungProperty)?.HaeltFinger(element, zeigerId) == true;

    /// <summary>Rechnet eine Verschiebung <paramref name="weg"/> aus Wurzeleinheiten in lokale Einheiten von <paramref name="element"/> um.</summary>
    public static Media.Point WegIn(Media.Point weg, Visual element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var rueck = element.LokalZuWurzel;
        return new Media.Matrix(rueck.M11, rueck.M12, rueck.M21, rueck.M22, 0, 0).TryInvert(out var inv)
            ? inv.Transform(weg) : weg;
    }

    /// <summary>Bildet einen Wurzelort in den lokalen Rahmen von <paramref name="element"/> ab.</summary>
    internal static Media.Point InElement(Media.Point wurzel, Visual element)
    {
        ArgumentNullException.ThrowIfNull(element);
        Media.Matrix kette = Media.Matrix.Identity;
        int tiefe = 0;
        for (Visual? v = element; v != null && tiefe < WellavikObject.MaxBaumTiefe; v = v.VisualParent, tiefe++)
            kette *= v.LokalZuEltern;
        return kette.TryInvert(out var inv) ? inv.Transform(wurzel) : new Media.Point(double.NaN, double.NaN);
    }

    private static Verfolgung Hole(Fensterwurzel wurzel, PointerEventArgs e)
    {
        Verfolgung? verfolgung = wurzel.GetValue(VerfolgungProperty);
        if (verfolgung is null)
            wurzel.SetValue(VerfolgungProperty, verfolgung = new Verfolgung(wurzel));
        return verfolgung;
    }

    private static void FangVerloren(UIElement element, PointerEventArgs e)
    {
        if (EingabeVerwaltung.Von(element)?.Wurzel is Fensterwurzel w)
            w.GetValue(VerfolgungProperty)?.FangVerloren(element, e.ZeigerId);
    }

    /// <summary>
    /// Die Zeiger eines Fensters. Höchstens zwei Finger am selben Ziel bilden eine
    /// Manipulation; weitere Zeiger werden nur für Tipp und Wischen verfolgt.
    /// Den Auslauf treibt der Takt (<see cref="ITaktTeilnehmer"/>).
    /// </summary>
    private sealed class Verfolgung(Fensterwurzel wurzel) : ITaktTeilnehmer
    {
        private readonly Fensterwurzel _wurzel = wurzel;
        private readonly Kontakt[] _kontakte = new Kontakt[MaxLeereTakte];
        private TappedEventArgs? _tippArgs;
        private GewischtEventArgs? _wischArgs;
        private ManipulationDeltaEventArgs? _deltaArgs;
        // Der letzte Tipp, Vergleich für den Doppeltipp.
        private UIElement? _tippQuelle;
        private Media.Point _tippLage;
        private long _tippZeit;

        // --- verfolgte Manipulation ---
        private UIElement? _ziel;
        private EingabeVerwaltung? _eingabe;
        private ManipulationModes _modi;
        private ZeigerArt _art;
        private int _anzahl;
        private uint _f1, _f2;
        private bool _laeuft, _traege;

        /// <summary>
        /// Mitte, Abstand und Winkel der Finger beim Start und beim letzten Schritt. Beim
        /// einzelnen Finger ist die Mitte sein Ort, Abstand und Winkel sind Null.
        /// </summary>
        private Media.Point _startMitte, _refMitte;
        private double _startAbstand, _startWinkel, _refAbstand, _refWinkel;
        private Media.Point _sumT;
        private double _sumS = 1, _sumR;
        private Media.Point _v;
        private double _vw, _vs;
        /// <summary>Reibung des Auslaufs, vom Wurf übergeben; ohne ihn gilt <see cref="Reibung"/>.</summary>
        private double _reibung = Gesten.Reibung;
        private long _letzteZeit;
        private long? _taktZeit;
        /// <summary>Takte in Folge ohne verstrichene Zeit.</summary>
        private int _leereTakte;

        // ------------------------------------------------------------------ Zeiger

        public void Gedrueckt(PointerEventArgs e)
        {
            if (e.GeaenderteTaste != ZeigerTasten.Links) return;
            UIElement? quelle = AlsElement(e.Source);
            int p = Platz(e.ZeigerId);
            if (p >= 0)
                _kontakte[p] = new Kontakt
                {
                    Belegt = true,
                    Id = e.ZeigerId,
                    Art = e.ZeigerArt,
                    Quelle = quelle,
                    Start = e.Position,
                    Lage = e.Position,
                    StartZeit = e.Zeit,
                    Zeit = e.Zeit,
                };
            if (quelle is null || EingabeVerwaltung.Von(_wurzel) is not { } eg)
                return;
            // Ein Druck auf das auslaufende Ziel beendet den Auslauf.
            if (_traege && Enthaelt(quelle, _ziel)) Abschluss(true);
            if (_ziel is null || _traege)
            {
                if (_traege) return; // ein anderes Ziel läuft noch aus
                UIElement? kandidat = Kandidat(quelle, e.ZeigerArt);
                if (kandidat is null) return;
                _ziel = kandidat; _eingabe = eg; _modi = kandidat.ManipulationMode;
                _art = e.ZeigerArt; _anzahl = 1; _f1 = e.ZeigerId;
                _laeuft = false; _sumT = default; _sumS = 1; _sumR = 0;
                _v = default; _vw = 0; _vs = 0; _letzteZeit = e.Zeit;
                Bezug(start: true);
                return;
            }
            if (_anzahl != 1 || e.ZeigerArt == ZeigerArt.Maus || _art == ZeigerArt.Maus) return;
            if (!Enthaelt(quelle, _ziel) || e.ZeigerId == _f1) return;
            _f2 = e.ZeigerId; _anzahl = 2;
            if (_laeuft && !_ziel.CapturePointer(e.ZeigerId))
            {
                _anzahl = 1; return;
            }
            if (_laeuft && p >= 0) _kontakte[p].Manipuliert = true;
            Bezug(start: !_laeuft);
        }

        public void Bewegt(PointerEventArgs e)
        {
            int i = Finde(e.ZeigerId);
            if (i >= 0)
            {
                ref Kontakt c = ref _kontakte[i];
                double dx = e.Position.X - c.Start.X, dy = e.Position.Y - c.Start.Y;
                double w2 = dx * dx + dy * dy;
                if (w2 > c.MaxWeg2) c.MaxWeg2 = w2;
                long dt = e.Zeit - c.Zeit;
                if (dt > 0)
                {
                    c.Tempo = new Media.Point(Begrenze((e.Position.X - c.Lage.X) * 1000 / dt, MaxTempo),
                        Begrenze((e.Position.Y - c.Lage.Y) * 1000 / dt, MaxTempo));
                    c.Zeit = e.Zeit;
                }
                c.Lage = e.Position;
            }
            if (_ziel is null || _traege || (e.ZeigerId != _f1 && (_anzahl < 2 || e.ZeigerId != _f2))) return;
            if (!Gueltig()) { Abbruch(); return; }
            (Media.Point mitte, double abstand, double winkel) = Lage();
            if (double.IsFinite(mitte.X) is false || double.IsFinite(mitte.Y) is false) return;
            if (!_laeuft)
            {
                // Schiebt ein ScrollViewer, der den Zeiger gefangen hat, schon selbst, gibt die Geste auf.
                if ((_eingabe?.Fang(e.ZeigerId) as ScrollViewer)?.SchiebtFinger(e.ZeigerId) == true)
                {
                    Vergiss();
                    return;
                }
                if (!Anspruch(mitte, abstand, winkel)) return;
                // Ein innerer, aktiver ScrollViewer hat Vorrang.
                if (InnererUebernimmt(e)) return;
                if (!Starte(e)) return;
            }
            Schritt(mitte, abstand, winkel, e.Zeit, traege: false);
            e.Handled = true;
        }

        public void Losgelassen(PointerEventArgs e)
        {
            if (_ziel is null || _traege || (e.ZeigerId != _f1 && (_anzahl < 2 || e.ZeigerId != _f2)))
                return;
            if (!_laeuft)
            {
                if (e.ZeigerId == _f1 && _anzahl == 1) { Vergiss(); return; }
                NimmFinger(e.ZeigerId);
                return;
            }
            // Das Loslassen gehört der laufenden Manipulation.
            e.Handled = true;
            if (_anzahl == 2) { NimmFinger(e.ZeigerId); return; }
            if (e.Zeit - _letzteZeit > MaxStillstand) // zuletzt stand der Finger
            {
                _v = default; _vw = 0; _vs = 0;
            }
            var t = Maskiert(new ManipulationVelocities(_v, _vw, _vs));
            if (!Schnell(t)) { Abschluss(false); return; }
            var anlauf = new ManipulationInertiaStartingEventArgs(UIElement.ManipulationInertiaStartingEvent)
            {
                Position = _refMitte,
                Cumulative = Summe(),
                ZeigerArt = _art,
                Velocities = t
            };
            UIElement ziel = _ziel;
            ziel.RaiseEvent(anlauf);
            // Ein Handler kann die Geste schon abgebrochen haben; dann gilt nichts aus ihm.
            if (_ziel != ziel || _traege) return;
            t = Maskiert(anlauf.Velocities);
            double reibung = double.IsFinite(anlauf.Reibung) ? Math.Clamp(anlauf.Reibung, 0.1, 100) : Gesten.Reibung;
            if (!Schnell(t) || !Gueltig()) { Abschluss(false); return; }
            _v = t.Linear; _vw = t.Angular; _vs = t.Scale; _reibung = reibung;
            long? anfang = e.Zeit;
            _traege = true; _taktZeit = anfang; _leereTakte = 0; _anzahl = 0;
            _eingabe!.MeldeAnimation(this);
        }

        public void Abgeschlossen(PointerEventArgs e)
        {
            int i = Finde(e.ZeigerId);
            if (i < 0) return;
            Kontakt c = _kontakte[i];
            _kontakte[i] = default;
            if (e.GeaenderteTaste != ZeigerTasten.Links || c.Manipuliert
                || c.Quelle is not { } quelle || EingabeVerwaltung.Von(quelle) != EingabeVerwaltung.Von(_wurzel))
                return;
            // Nie über die Schwelle hinaus: ein Tipp, mit dem Finger nur, wenn er kurz war.
            // Sonst ein Wischen, sofern das Loslassen nicht schon behandelt ist.
            if (c.MaxWeg2 <= Gesten.Schwelle * Gesten.Schwelle)
            {
                if (c.Art != ZeigerArt.Maus && e.Zeit - c.StartZeit >= Gesten.DoppelZeit) return;
                Tippen(quelle, c, e.Zeit);
                return;
            }
            if (e.Handled || c.Art == ZeigerArt.Maus) return;
            // Stand der Zeiger zuletzt still, gilt kein Tempo.
            Media.Point tempo = e.Zeit - c.Zeit <= MaxStillstand ? c.Tempo : default;
            if (tempo.X * tempo.X + tempo.Y * tempo.Y < Gesten.WischTempo * Gesten.WischTempo)
                return;
            double dx = e.Position.X - c.Start.X, dy = e.Position.Y - c.Start.Y;
            if (!double.IsFinite(dx) || !double.IsFinite(dy)) return;
            var richtung = Math.Abs(dx) >= Math.Abs(dy)
                ? (dx < 0 ? WischRichtung.Links : WischRichtung.Rechts)
                : (dy < 0 ? WischRichtung.Oben : WischRichtung.Unten);
            var args = Wiederverwendet(ref _wischArgs, () => new GewischtEventArgs(UIElement.GewischtEvent));
            args.Richtung = richtung; args.Tempo = tempo; args.Start = c.Start; args.ZeigerArt = c.Art;
            Loese(quelle, args);
        }

        /// <summary>
        /// Der Zeigerfang ging dem Ziel verloren, während die Manipulation lief; sie wird
        /// mit <see cref="Abschluss"/> beendet.
        /// </summary>
        public void FangVerloren(UIElement element, uint id)
        {
            if (_laeuft && !_traege && element == _ziel
                && (id == _f1 || (_anzahl == 2 && id == _f2)))
                Abschluss(false);
        }

        /// <summary>Hält die laufende Manipulation an <paramref name="element"/> diesen Finger?</summary>
        public bool HaeltFinger(UIElement element, uint id)
            => _laeuft && !_traege && element == _ziel && (id == _f1 || (_anzahl == 2 && id == _f2));

        // -------------------------------------------------------------- Takt (Auslauf)

        public bool Takt(long zeit)
        {
            if (!_traege || _taktZeit is not { } letzter) return false;
            if (!Gueltig()) { Abschluss(true); return _traege; }
            double dt = Math.Clamp((zeit - letzter) / 1000.0, 0, 0.1);
            if (dt == 0)
            {
                // Takte ohne verstrichene Zeit werden einige Male hingenommen; folgen zu viele
                // davon, endet der Auslauf.
                if (++_leereTakte <= MaxLeereTakte) return true;
                Abschluss(true);
                return _traege;
            }
            _leereTakte = 0;
            _taktZeit = zeit;
            var mitte = new Media.Point(_refMitte.X + _v.X * dt, _refMitte.Y + _v.Y * dt);
            double s = Math.Exp(_vs * dt);
            UIElement ziel = _ziel!;
            Schritt(mitte, _refAbstand * s, _refWinkel + _vw * dt, zeit, traege: true);
            // Ein Handler kann den Auslauf beendet oder eine neue Geste begonnen haben;
            // nur dieselbe, noch auslaufende fährt fort.
            if (!_traege || _ziel != ziel) return _traege;
            double d = Math.Exp(-_reibung * dt);
            _v = new Media.Point(_v.X * d, _v.Y * d);
            _vw *= d;
            _vs *= d;
            if (Schnell(new ManipulationVelocities(_v, _vw, _vs))) return true;
            Abschluss(true);
            return _traege;
        }

        // -------------------------------------------------------------- hilfsmittel

        /// <summary>
        /// Das erste Element von der Quelle aufwärts, dessen <c>ManipulationMode</c> nicht
        /// ausgeschaltet ist. Ist es gesperrt oder lässt es die Maus nicht zu, gibt es keinen Kandidaten.
        /// </summary>
        private static UIElement? Kandidat(UIElement quelle, ZeigerArt art)
        {
            int tiefe = 0;
            for (Visual? v = quelle; v != null && tiefe < WellavikObject.MaxBaumTiefe; v = v.RoutenEltern, tiefe++)
            {
                if (v is not UIElement el) continue;
                ManipulationModes m = el.ManipulationMode;
                if (m == ManipulationModes.None) continue;
                return el.IsEnabled && (art != ZeigerArt.Maus || (m & ManipulationModes.Maus) != 0) ? el : null;
            }
            return null;
        }

        /// <summary>Liegt die Quelle am Ziel oder an einem Nachfahr (Tipp, zweiter Finger, Abbruch)?</summary>
        private static bool Enthaelt(UIElement quelle, UIElement ziel)
        {
            int tiefe = 0;
            for (Visual? v = quelle; v != null && tiefe < WellavikObject.MaxBaumTiefe; v = v.RoutenEltern, tiefe++)
                if (v == ziel) return true;
            return false;
        }

        private static UIElement? AlsElement(object? quelle)
        {
            int tiefe = 0;
            for (Visual? v = quelle as Visual; v != null && tiefe < WellavikObject.MaxBaumTiefe; v = v.RoutenEltern, tiefe++)
                if (v is UIElement el) return el;
            return null;
        }

        /// <summary>Ziel noch vorhanden, von der Verwaltung gefuehrt, aktiviert und manipulierbar?</summary>
        private bool Gueltig()
            => _ziel is { } z && _eingabe is not null && EingabeVerwaltung.Von(z) == _eingabe
               && z.IsEnabled && z.ManipulationMode != ManipulationModes.None;

        /// <summary>
        /// Darf die Geste jetzt beginnen? Erst wenn sie wirklich etwas zu sagen hat: eine
        /// zugesprochene Verschiebung oder eine Maßstabs-/Drehaenderung, die deutlich ueber
        /// den Fingerversatz am Ausgangspunkt hinausgeht.
        /// </summary>
        private bool Anspruch(Media.Point mitte, double abstand, double winkel)
        {
            double tx = mitte.X - _startMitte.X, ty = mitte.Y - _startMitte.Y;
            bool zugesprochen = (_modi & (ManipulationModes.TranslateX | ManipulationModes.TranslateY)) switch
            {
                var m when m == (ManipulationModes.TranslateX | ManipulationModes.TranslateY) => tx * tx + ty * ty > Gesten.Schwelle * Gesten.Schwelle,
                ManipulationModes.TranslateX => Math.Abs(tx) > Gesten.Schwelle && Math.Abs(tx) >= Math.Abs(ty),
                ManipulationModes.TranslateY => Math.Abs(ty) > Gesten.Schwelle && Math.Abs(ty) >= Math.Abs(tx),
                _ => false
            };
            // Mit einem Finger zählt nur die Verschiebung.
            if (zugesprochen || _anzahl < 2) return zugesprochen;
            if ((_modi & ManipulationModes.Scale) != 0 && Math.Abs(abstand - _startAbstand) > Gesten.Schwelle)
                return true;
            return (_modi & ManipulationModes.Rotate) != 0
                   && Math.Abs(Winkeldifferenz(winkel, _startWinkel)) * Math.PI / 180 * abstand / 2 > Gesten.Schwelle;
        }

        /// <summary>
        /// Liegt zwischen der Quelle des Zeigers und dem Ziel ein <see cref="ScrollViewer"/>,
        /// der den Finger schon schiebt oder fängt? Dann bleibt die Geste ihm fern.
        /// </summary>
        private bool InnererUebernimmt(PointerEventArgs e)
        {
            int i = Finde(e.ZeigerId);
            int tiefe = 0;
            for (Visual? v = i >= 0 ? _kontakte[i].Quelle : null;
                 v != null && v != _ziel && tiefe < WellavikObject.MaxBaumTiefe;
                 v = v.RoutenEltern, tiefe++)
                if (v is ScrollViewer sv && sv.SchiebtOderFaengtFinger(e)) return true;
            return false;
        }

        /// <summary>
        /// Fängt die Finger am Ziel und meldet den Beginn. Schlägt der Fang fehl, wird die
        /// Geste abgebrochen und nichts angefangen.
        /// </summary>
        private bool Starte(PointerEventArgs e)
        {
            UIElement ziel = _ziel!;
            if (!ziel.CapturePointer(_f1) || (_anzahl == 2 && !ziel.CapturePointer(_f2)))
            {
                Abbruch();
                return false;
            }
            // Der Fang kann die Geste schon beendet haben.
            if (_ziel != ziel) return false;
            _laeuft = true;
            Markiere(_f1);
            if (_anzahl == 2) Markiere(_f2);
            var beginn = new ManipulationStartedEventArgs(UIElement.ManipulationStartedEvent)
            {
                Position = _startMitte,
                ZeigerArt = _art
            };
            ziel.RaiseEvent(beginn);
            // Ein Handler kann den Abschluss verlangen.
            if (beginn.AbschlussGewuenscht && _ziel == ziel) Abschluss(false);
            if (_ziel != ziel || !_laeuft) return false;
            _letzteZeit = e.Zeit;
            return true;
        }

        /// <summary>
        /// Meldet Verschiebung, Maßstab und Drehung seit dem letzten Bezug und führt Summe
        /// und Tempo nach.
        /// </summary>
        private void Schritt(Media.Point mitte, double abstand, double winkel, long zeit, bool traege)
        {
            UIElement ziel = _ziel!;
            double tx = (_modi & ManipulationModes.TranslateX) != 0 ? mitte.X - _refMitte.X : 0;
            double ty = (_modi & ManipulationModes.TranslateY) != 0 ? mitte.Y - _refMitte.Y : 0;
            double s = (traege || _anzahl == 2) && (_modi & ManipulationModes.Scale) != 0 && _refAbstand > 0
                ? abstand / _refAbstand : 1;
            double r = (traege || _anzahl == 2) && (_modi & ManipulationModes.Rotate) != 0
                ? Winkeldifferenz(winkel, _refWinkel) : 0;
            if (!double.IsFinite(s) || s <= 0) s = 1;
            if (double.IsFinite(r) is false) r = 0;
            _refMitte = mitte; _refAbstand = abstand; _refWinkel = winkel;
            if (tx == 0 && ty == 0 && s == 1 && r == 0) return;
            _sumT = new Media.Point(_sumT.X + tx, _sumT.Y + ty);
            _sumS = Math.Clamp(_sumS * s, 1e-6, 1e6);
            _sumR += r;
            if (!traege)
            {
                long dt = zeit - _letzteZeit;
                if (dt > 0)
                {
                    _v = new Media.Point(Begrenze(tx * 1000 / dt, MaxTempo), Begrenze(ty * 1000 / dt, MaxTempo));
                    _vw = Begrenze(r * 1000 / dt, MaxDrehTempo);
                    _vs = Begrenze(Math.Log(s) * 1000 / dt, MaxSkalierTempo);
                    _letzteZeit = zeit;
                }
            }
            var args = Wiederverwendet(ref _deltaArgs, () => new ManipulationDeltaEventArgs(UIElement.ManipulationDeltaEvent));
            args.Position = mitte;
            args.Delta = new ManipulationDelta(new Media.Point(tx, ty), s, r);
            args.Cumulative = Summe();
            args.Velocities = new ManipulationVelocities(_v, _vw, _vs);
            args.IsInertial = traege;
            args.ZeigerArt = _art;
            args.AbschlussGewuenscht = false;
            try
            {
                ziel.RaiseEvent(args);
                // Ein Handler kann den Abschluss verlangen.
                if (args.AbschlussGewuenscht && _ziel == ziel && _laeuft) Abschluss(traege);
            }
            finally { args.Source = null; }
        }

        private void Tippen(UIElement quelle, in Kontakt c, long zeit)
        {
            // Ein Doppeltipp besteht aus zwei Tipps auf dieselbe Quelle, nah beieinander und
            // kurz nacheinander; danach beginnt der Vergleich von vorn.
            double dx = c.Start.X - _tippLage.X, dy = c.Start.Y - _tippLage.Y;
            bool doppelt = quelle == _tippQuelle && c.StartZeit - _tippZeit <= DoppelZeit
                && dx * dx + dy * dy <= DoppelWeg * DoppelWeg;
            (_tippQuelle, _tippLage, _tippZeit) = doppelt ? (null, default, 0L) : (quelle, c.Start, zeit);
            var args = Wiederverwendet(ref _tippArgs, () => new TappedEventArgs(UIElement.TappedEvent));
            args.Position = c.Start;
            args.ZeigerArt = c.Art;
            args.RoutedEvent = doppelt ? UIElement.DoubleTappedEvent : UIElement.TappedEvent;
            Loese(quelle, args);
        }

        /// <summary>
        /// Löst das Ereignis an der Quelle aus und gibt danach die Quelle des
        /// wiederverwendeten Arguments frei.
        /// </summary>
        private static void Loese(UIElement quelle, RoutedEventArgs args)
        {
            try { quelle.RaiseEvent(args); }
            finally { args.Source = null; }
        }

        /// <summary>
        /// Gibt das vorrätige Argument zurück; ist es noch in Gebrauch (Quelle gesetzt),
        /// ein neues.
        /// </summary>
        private static T Wiederverwendet<T>(ref T? vorrat, Func<T> neu) where T : RoutedEventArgs
        {
            T args = vorrat ?? (vorrat = neu());
            if (args.Source is not null) args = neu();
            args.Handled = false;
            return args;
        }

        /// <summary>
        /// Beendet die Geste: vergisst ihren Zustand, gibt die Fänge frei und meldet, falls
        /// sie lief, den Abschluss am Ziel.
        /// </summary>
        private void Abschluss(bool traege)
        {
            if (_ziel is not { } ziel) return;
            var args = new ManipulationCompletedEventArgs(UIElement.ManipulationCompletedEvent)
            {
                Position = _refMitte,
                Cumulative = Summe(),
                Velocities = new ManipulationVelocities(_v, _vw, _vs),
                IsInertial = traege,
                ZeigerArt = _art
            };
            bool laufend = _laeuft;
            uint f1 = _f1, f2 = _f2;
            int anzahl = _anzahl;
            Vergiss();
            if (!laufend) return;
            if (anzahl >= 1 && ziel.HasPointerCapture(f1)) ziel.ReleasePointerCapture(f1);
            if (anzahl == 2 && ziel.HasPointerCapture(f2)) ziel.ReleasePointerCapture(f2);
            ziel.RaiseEvent(args);
        }

        /// <summary>Bricht die Geste ab; ein Auslauf endet dabei als träge.</summary>
        private void Abbruch() => Abschluss(_traege);

        private void Vergiss()
        {
            if (_traege) _eingabe?.EntferneTaktTeilnehmer(this);
            _ziel = null; _eingabe = null;
            _anzahl = 0; _laeuft = false; _traege = false; _taktZeit = null;
            _v = default; _vw = 0; _vs = 0; _reibung = Gesten.Reibung;
        }

        private void NimmFinger(uint id)
        {
            if (_anzahl == 2 && id == _f2) _anzahl = 1;
            else if (_anzahl == 2 && id == _f1) { _f1 = _f2; _anzahl = 1; }
            else return;
            Bezug(start: !_laeuft);
        }

        private void Markiere(uint id)
        {
            int i = Finde(id);
            if (i >= 0) _kontakte[i].Manipuliert = true;
        }

        private void Bezug(bool start)
        {
            (Media.Point mitte, double abstand, double winkel) = Lage();
            _refMitte = mitte;
            _refAbstand = abstand;
            _refWinkel = winkel;
            if (start)
            {
                _startMitte = mitte;
                _startAbstand = abstand;
                _startWinkel = winkel;
            }
        }

        /// <summary>Mittelpunkt, Abstand und Winkel der Finger; beim Einzelfinger ohne Drehung.</summary>
        private (Media.Point mitte, double abstand, double winkel) Lage()
        {
            int p1 = Finde(_f1);
            Media.Point a = p1 >= 0 ? _kontakte[p1].Lage : _refMitte;
            if (_anzahl < 2) return (a, 0, 0);
            int p2 = Finde(_f2);
            Media.Point b = p2 >= 0 ? _kontakte[p2].Lage : a;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return (
                new Media.Point((a.X + b.X) / 2, (a.Y + b.Y) / 2),
                Math.Sqrt(dx * dx + dy * dy),
                Math.Atan2(dy, dx) * 180 / Math.PI
            );
        }

        /// <summary>Die bisher gemeldeten Änderungen zusammen.</summary>
        private ManipulationDelta Summe() => new(_sumT, _sumS, _sumR);

        /// <summary>
        /// Das Tempo, soweit die Modi den Auslauf zulassen, endlich und begrenzt.
        /// </summary>
        private ManipulationVelocities Maskiert(ManipulationVelocities t)
        {
            bool aus = (_modi & ManipulationModes.TranslateInertia) == 0;
            double lx = !aus && (_modi & ManipulationModes.TranslateX) != 0 ? Endlich(t.Linear.X) : 0;
            double ly = !aus && (_modi & ManipulationModes.TranslateY) != 0 ? Endlich(t.Linear.Y) : 0;
            double w = (_modi & (ManipulationModes.Rotate | ManipulationModes.RotateInertia))
                       == (ManipulationModes.Rotate | ManipulationModes.RotateInertia) ? Endlich(t.Angular) : 0;
            double sv = (_modi & (ManipulationModes.Scale | ManipulationModes.ScaleInertia))
                        == (ManipulationModes.Scale | ManipulationModes.ScaleInertia) ? Endlich(t.Scale) : 0;
            return new ManipulationVelocities(
                new Media.Point(Begrenze(lx, MaxTempo), Begrenze(ly, MaxTempo)),
                Begrenze(w, MaxDrehTempo), Begrenze(sv, MaxSkalierTempo));
        }

        /// <summary>Tempo reicht, um den Auslauf noch weiterlaufen zu lassen.</summary>
        private static bool Schnell(ManipulationVelocities t)
            => Math.Max(Math.Abs(t.Linear.X), Math.Abs(t.Linear.Y)) >= MindestTempo
               || Math.Abs(t.Angular) >= MindestDrehTempo
               || Math.Abs(t.Scale) >= MindestSkalierTempo;

        private static double Endlich(double w) => double.IsFinite(w) ? w : 0;

        private static double Begrenze(double w, double max)
            => double.IsNaN(w) ? 0 : Math.Clamp(w, -max, max);

        private static double Winkeldifferenz(double a, double b)
        {
            double d = (a - b) % 360;
            if (d > 180) d -= 360;
            else if (d <= -180) d += 360;
            return d;
        }

        private int Finde(uint id)
        {
            for (int i = 0; i < _kontakte.Length; i++)
                if (_kontakte[i].Belegt && _kontakte[i].Id == id) return i;
            return -1;
        }

        /// <summary>Vorhandener Platz desselben Zeigers, sonst der erste freie, sonst −1.</summary>
        private int Platz(uint id)
        {
            int frei = -1;
            for (int i = 0; i < _kontakte.Length; i++)
            {
                if (_kontakte[i].Belegt && _kontakte[i].Id == id) return i;
                if (!_kontakte[i].Belegt && frei < 0) frei = i;
            }
            return frei;
        }
    }

    /// <summary>Ein Zeiger vom Druecken bis zum Loesen.</summary>
    private struct Kontakt
    {
        public bool Belegt;
        public uint Id;
        public ZeigerArt Art;
        /// <summary>Element unter dem Zeiger beim Drücken.</summary>
        public UIElement? Quelle;
        public Media.Point Start, Lage, Tempo;
        public long StartZeit, Zeit;
        /// <summary>Größtes Verschieben vom Ort des Drückens aus in <c>unit²</c>.</summary>
        public double MaxWeg2;
        /// <summary>War der Zeiger einmal in der Manipulation? Dann beschliesst sie das Loslassen.</summary>
        public bool Manipuliert;
    }
}
