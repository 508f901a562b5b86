using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using System.Runtime.CompilerServices;

namespace Wellavik.UI.Controls;

/// <summary>
/// Haengt der Oberflaeche ihren Hilfetext an.
/// </summary>
/// <remarks>
///   <para>
/// Die angehaengte Eigenschaft ToolTip traegt den Inhalt des Tooltips. Ist er
/// ein Text, wird er zugleich als Hilfetext in die Automation-Daten des
/// Elements uebernommen, sofern dort kein anderswo gesetzter Text steht.
///   </para>
///   <para>
/// Die Zeigergesten beobachtet je Ueberlagerungsebene ein Dienst. Er haengt an
/// den Preview-Ereignissen der Fensterwurzel, auch an schon behandelten.
///   </para>
/// </remarks>
public static class ToolTipService
{
    private static readonly ConditionalWeakTable<OverlayEbene, Dienst> Dienste =
        new ConditionalWeakTable<OverlayEbene, Dienst>();

    public static readonly WellavikProperty<object> ToolTipProperty =
        WellavikProperty.RegisterAttached<ToolTip, object>("ToolTip",
            new PropertyMetadata<object>(null) { Geaendert = HilfetextNachfuehren });

    public static readonly WellavikProperty<int> InitialShowDelayProperty = Dauer("InitialShowDelay", 400);

    public static readonly WellavikProperty<int> ShowDurationProperty = Dauer("ShowDuration", 5000);

    public static readonly WellavikProperty<int> BetweenShowDelayProperty = Dauer("BetweenShowDelay", 100);

    static ToolTipService()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel), UIElement.PreviewPointerMovedEvent,
            (s, e) => { Von(s)?.Bewegt(e); }, true);

        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel), UIElement.PreviewPointerPressedEvent,
            (s, _) => { Von(s)?.Verberge(); }, true);

        EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(Fensterwurzel),
            UIElement.PreviewPointerWheelChangedEvent, (s, _) => { Von(s)?.Verberge(); }, true);

        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Fensterwurzel), UIElement.PreviewKeyDownEvent,
            (s, _) => { Von(s)?.Verberge(); }, true);

        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(UIElement), UIElement.PointerExitedEvent,
            (s, _) => { Verlassen((UIElement)s); }, true);
    }

    /// <summary>
    /// Der angehaengte Tooltip-Inhalt des Elements.
    /// </summary>
    public static object? GetToolTip(UIElement element)
    {
        return Lies(element, ToolTipProperty);
    }

    public static void SetToolTip(UIElement element, object? wert)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ToolTipProperty, wert);
    }

    public static int GetInitialShowDelay(UIElement element) => Lies(element, InitialShowDelayProperty);

    public static void SetInitialShowDelay(UIElement element, int ms) => Setze(element, InitialShowDelayProperty, ms);

    public static int GetShowDuration(UIElement element) => Lies(element, ShowDurationProperty);

    public static void SetShowDuration(UIElement element, int ms) => Setze(element, ShowDurationProperty, ms);

    public static int GetBetweenShowDelay(UIElement element) => Lies(element, BetweenShowDelayProperty);

    public static void SetBetweenShowDelay(UIElement element, int ms) =>
        Setze(element, BetweenShowDelayProperty, ms);

    /// <summary>
    /// Der Tooltip, den der Dienst der Ueberlagerungsebene des Elements gerade
    /// zeigt; null, wo keiner offen ist oder die Ebene keinen Dienst hat.
    /// </summary>
    public static ToolTip? Offen(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return OverlayEbene.Von(element) is { } ebene && Dienste.TryGetValue(ebene, out Dienst? dienst) ? dienst.Gezeigt : null;
    }

    private static T Lies<T>(UIElement element, WellavikProperty<T> eigenschaft)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(eigenschaft);
    }

    private static void Setze(UIElement element, WellavikProperty<int> eigenschaft, int wert)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(eigenschaft, wert);
    }

    private static WellavikProperty<int> Dauer(string name, int standard)
    {
        return WellavikProperty.RegisterAttached<ToolTip, int>(name,
            new PropertyMetadata<int>(standard) { Validierung = w => w >= 0 && w <= 60000 });
    }

    /// <summary>
    /// Fuehrt den Hilfetext der Automation-Daten nach: den neuen Text der
    /// angehaengten Eigenschaft oder, wo der kein Text ist, einen leeren. Nur
    /// wo der Hilfetext leer ist oder noch dem alten Wert entspricht.
    /// </summary>
    private static void HilfetextNachfuehren(WellavikObject o, object? alt, object? neu)
    {
        if (o is not UIElement element)
        {
            return;
        }

        AutomationDaten daten = element.Automation;
        if (daten.Hilfetext.Length > 0 && !Equals(daten.Hilfetext, alt as string))
        {
            return; // Anderswo gesetzt
        }

        daten.Hilfetext = (neu as string) ?? "";
    }

    /// <summary>
    /// Der Dienst, der die Ueberlagerungsebene einer Fensterwurzel beobachtet;
    /// <see langword="null"/>, wenn der Absender keine Fensterwurzel ist.
    /// </summary>
    private static Dienst? Von(object? fensterwurzel)
    {
        return fensterwurzel is Fensterwurzel f
            ? Dienste.GetValue(f.Overlay, e => new Dienst(e))
            : null;
    }

    /// <summary>
    /// Meldet dem Dienst der Ebene, dass der Zeiger ein Element mit Tooltip
    /// verlassen hat.
    /// </summary>
    private static void Verlassen(UIElement element)
    {
        if (element.GetValue(ToolTipProperty) == null
            || OverlayEbene.Von(element) is not { } ebene)
        {
            return;
        }

        if (Dienste.TryGetValue(ebene, out Dienst? dienst))
        {
            dienst.Verlassen(element);
        }
    }

    /// <summary>
    /// Zeigt auf seiner Ueberlagerungsebene den Tooltip des vom Zeiger
    /// getroffenen Elements: nach der Initialverzoegerung und fuer die
    /// Anzeigedauer. Folgt ein Tooltip innerhalb der Zwischenverzoegerung auf
    /// den vorigen, erscheint er ohne Verzoegerung. Traegt das getroffene
    /// Element keinen, gilt der des naechsten Vorfahren.
    /// </summary>
    private sealed class Dienst : ITaktTeilnehmer
    {
        private readonly OverlayEbene _ebene;
        private readonly ToolTip _standard = new ToolTip();
        private UIElement? _besitzer;
        private ToolTipEintrag? _eintrag;
        private ToolTip? _gezeigt;
        private bool _wartet;
        private bool _laeuft;
        private long _seit;
        private long _zeit;
        private long _ende;
        private Point _zeiger;

        public Dienst(OverlayEbene ebene)
        {
            _ende = long.MinValue / 2; // Der erste Tooltip folgt auf keinen vorigen
            _ebene = ebene;
        }

        /// <summary>Der Tooltip, den der Dienst gerade anzeigt.</summary>
        public ToolTip? Gezeigt => _gezeigt;

        /// <summary>Die Zeigerbewegung der Ebene; vom Fensterwurzel-Handler gerufen.</summary>
        public void Bewegt(PointerEventArgs e)
        {
            if (e.ZeigerArt == ZeigerArt.Touch)
            {
                return; // Beruehrung zeigt keinen Tooltip
            }

            _zeiger = e.Position;
            _zeit = e.Zeit;
            UIElement? neu = Finde(e.Source as Visual);
            if (ReferenceEquals(neu, _besitzer))
            {
                return;
            }

            Verberge();
            _besitzer = neu;
            if (neu == null)
            {
                return;
            }

            _wartet = true;
            _seit = e.Zeit - ToolTipService.GetBetweenShowDelay(neu) > _ende ? e.Zeit : long.MinValue / 2;
            Melde(neu);
        }

        /// <summary>Verbirgt den Tooltip, wenn der Zeiger seinen Besitzer verlaesst.</summary>
        public void Verlassen(UIElement element)
        {
            if (!ReferenceEquals(element, _besitzer))
            {
                return; // Nicht der aktuelle Besitzer
            }

            Verberge();
            _besitzer = null;
        }

        public void Verberge()
        {
            _wartet = false;
            if (_gezeigt == null)
            {
                return;
            }

            _gezeigt = null;
            _ende = _zeit;
            if (_eintrag is { IstOffen: true })
            {
                _ebene.Schliesse(_eintrag);
            }
        }

        public bool Takt(long zeit)
        {
            _zeit = zeit;
            UIElement? besitzer = _besitzer;
            if (besitzer == null || OverlayEbene.Von(besitzer) != _ebene)
            {
                Verberge();
                _besitzer = null;
            }
            else if (_wartet && zeit - _seit >= ToolTipService.GetInitialShowDelay(besitzer))
            {
                Zeige(besitzer, zeit);
            }
            else if (_gezeigt != null && zeit - _seit >= ToolTipService.GetShowDuration(besitzer))
            {
                Verberge();
            }

            _laeuft = _wartet || _gezeigt != null;
            return _laeuft;
        }

        /// <summary>
        /// Meldet den Dienst bei der Eingabeverwaltung des Besitzers fuer den
        /// Takt an, sofern er nicht schon laeuft.
        /// </summary>
        private void Melde(UIElement besitzer)
        {
            if (_laeuft)
            {
                return;
            }

            _laeuft = true;
            EingabeVerwaltung.Von(besitzer)?.MeldeAnimation(this);
        }

        private void Zeige(UIElement besitzer, long zeit)
        {
            _wartet = false;
            object? daten = besitzer.GetValue(ToolTipService.ToolTipProperty);
            ToolTip zeigbar;
            if (daten is ToolTip eigenes)
            {
                zeigbar = eigenes;
            }
            else
            {
                zeigbar = _standard;
                zeigbar.Content = daten;
            }

            if (zeigbar.VisualParent != null && !ReferenceEquals(zeigbar.VisualParent, _eintrag))
            {
                return; // Andernorts geoeffnet
            }

            if (_eintrag != null && !ReferenceEquals(_eintrag.Besitzer, besitzer))
            {
                // Der alte Eintrag gibt den Tooltip frei
                _eintrag.Child = null;
            }

            if (_eintrag == null || !ReferenceEquals(_eintrag.Besitzer, besitzer))
            {
                _eintrag = new ToolTipEintrag(besitzer);
            }

            _eintrag.Zeiger = _zeiger;
            _eintrag.Child = zeigbar;
            try
            {
                _ebene.Oeffne(_eintrag);
            }
            catch (InvalidOperationException e) when (Anwendung.MeldeAusnahme(e))
            {
                return; // Gemeldet; es wird nichts gezeigt
            }

            _gezeigt = zeigbar;
            _seit = zeit;
        }

        /// <summary>Von innen nach aussen, mit Notbremse gegen Schleifen.</summary>
        private static UIElement? Finde(Visual? v)
        {
            for (int i = 0; v != null && i < WellavikObject.MaxBaumTiefe; v = v.VisualParent, i++)
            {
                if (v is UIElement element && element.GetValue(ToolTipService.ToolTipProperty) != null)
                {
                    return element;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Liegt unter dem Zeiger; passt er dort nicht mehr ins Fenster, darueber.
    /// Bei Rechts-nach-links-Fluss endet er am Zeiger, wo links Platz ist.
    /// </summary>
    private sealed class ToolTipEintrag : OverlayEintrag
    {
        public ToolTipEintrag(UIElement besitzer) : base(besitzer)
        {
        }

        public Point Zeiger { get; set; }

        protected override Point Platziere(Size fenster, Size kind)
        {
            double y = Zeiger.Y + 20;
            if (y + kind.Height > fenster.Height)
            {
                y = Zeiger.Y - kind.Height - 4;
            }

            double x = Besitzer is FrameworkElement fe && fe.FlowDirection == FlowDirection.RightToLeft
                       && Zeiger.X - kind.Width >= 0
                ? Zeiger.X - kind.Width
                : Zeiger.X;

            return new Point(x, y);
        }

        protected override void OnBesitzerVerloren()
        {
            // Ohne Besitzer gibt der Eintrag den Tooltip frei.
            Child = null;
            base.OnBesitzerVerloren();
        }
    }
}
