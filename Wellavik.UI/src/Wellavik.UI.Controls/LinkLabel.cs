using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Ein Textblock, in dem ein Teilbereich als Hyperlink dargestellt und angeklickt wird. Alles andere steht unverändert daneben.
    /// </summary>
    [ContentProperty(nameof(Text))]
    [DefaultEvent(nameof(LinkClicked))]
    public class LinkLabel : Control
    {
        /// <summary>
        /// Die höchstens möglichen Links.
        /// </summary>
        public const int MaxLinks = 1000;

        /// <summary>
        /// Der dargestellt Text.
        /// </summary>
        public static readonly WellavikProperty<string> TextProperty = WellavikProperty.Register<LinkLabel, string>(nameof(Text),
            new PropertyMetadata<string>("")
            {
                Begrenzung = (WellavikObject _, string w) => w ?? "",
                Geaendert = (WellavikObject o, string _, string _) => ((LinkLabel)o).Neu()
            });

        /// <summary>
        /// Wann ein Link unterstrichen wird.
        /// </summary>
        public static readonly WellavikProperty<LinkBehavior> LinkBehaviorProperty = WellavikProperty.Register<LinkLabel, LinkBehavior>(nameof(LinkBehavior),
            new PropertyMetadata<LinkBehavior>(LinkBehavior.SystemDefault)
            {
                Validierung = w => w is >= LinkBehavior.SystemDefault and <= LinkBehavior.NeverUnderline,
                Geaendert = (WellavikObject o, LinkBehavior _, LinkBehavior _) => ((LinkLabel)o).Darstellung()
            });

        /// <summary>
        /// Gewöhnliche Linkfarbe.
        /// </summary>
        public static readonly WellavikProperty<Brush?> LinkColorProperty = FarbEigenschaft(nameof(LinkColor));

        /// <summary>
        /// Linkfarbe im Anklicken.
        /// </summary>
        public static readonly WellavikProperty<Brush?> ActiveLinkColorProperty = FarbEigenschaft(nameof(ActiveLinkColor));

        /// <summary>
        /// Linkfarbe nach dem Besuch.
        /// </summary>
        public static readonly WellavikProperty<Brush?> VisitedLinkColorProperty = FarbEigenschaft(nameof(VisitedLinkColor));

        /// <summary>
        /// Linkfarbe im Zustand <see cref="IControl.IsEnabled"/> = <see langword="false"/>.
        /// </summary>
        public static readonly WellavikProperty<Brush?> DisabledLinkColorProperty = FarbEigenschaft(nameof(DisabledLinkColor));

        /// <summary>
        /// Der ungestaltete Linkblock.
        /// </summary>
        private static readonly ControlTemplate Standard = ControlTemplate.Fuer<LinkLabel>((LinkLabel _, VorlagenKontext k) =>
        {
            TextBlock text = k.Teil("PART_Text", new TextBlock { TextWrapping = TextWrapping.Wrap });
            k.Binde(text, FrameworkElement.MarginProperty, PaddingProperty);
            return text;
        });

        /// <summary>
        /// Die Links für die der Textbereich gestaltet wird.
        /// </summary>
        private readonly LinkCollection _links;

        /// <summary>
        /// Der Textblock aus der Vorlage, in dem die Links aufgebaut werden.
        /// </summary>
        private TextBlock? _text;

        /// <summary>
        /// Legt fest dass der Block nicht auf den Eingabefokus hofft.
        /// </summary>
        static LinkLabel()
        {
            FocusableProperty.OverrideMetadata(typeof(LinkLabel), false);
        }

        /// <summary>
        /// Aktuell angelegte Links mit den Zweigen in der Reihenfolge wie sie im Text stehen.
        /// </summary>
        private readonly List<(Link Link, Hyperlink Hyperlink, Run Run)> _hyperlinks = [];

        /// <summary>
        /// Vorhandene Hyperlinks im <see cref="Baue"/>.
        /// </summary>
        private readonly Dictionary<Link, (Hyperlink Hyperlink, Run Run)> _vorhandene = [];

        /// <summary>
        /// Die sortierten Zuordnungen im <see cref="Baue"/>.
        /// </summary>
        private readonly List<Abschnitt> _ordnung = [];

        /// <summary>
        /// Ob der Aufbau fehlt und im Messen getan werden soll.
        /// </summary>
        private bool _ungueltig = true;

        public LinkLabel()
        {
            _links = new LinkCollection(this);
        }

        /// <summary>
        /// Wird ausgelöst wenn auf einen Link geklickt wurde.
        /// </summary>
        public event EventHandler<LinkLabelLinkClickedEventArgs>? LinkClicked;

        /// <summary>
        /// Der dargestellt Text.
        /// </summary>
        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Die Links wie sie gestaltet werden.
        /// </summary>
        public LinkCollection Links => _links;

        /// <summary>
        /// Der gestaltete Teilbereich als Zeichenanfang und -länge.
        /// </summary>
        /// <remarks>
        /// Gelesen wird der erste Link; beim Setzen werden alle Links durch einen einzigen ersetzt.
        /// </remarks>
        public LinkArea LinkArea
        {
            get => Links.Count is > 0 ? new LinkArea(Links[0].Start, Links[0].Length) : default;
            set
            {
                if (value.Start < 0)
                    throw new ArgumentOutOfRangeException(nameof(value), "Der Anfang des Bereichs darf nicht negativ sein.");
                if (value.Length < 0)
                    throw new ArgumentOutOfRangeException(nameof(value), "Die Länge des Bereichs darf nicht negativ sein.");

                Links.Clear();
                if (value.IsEmpty == false)
                    Links.Add(value.Start, value.Length);
            }
        }

        /// <summary>
        /// Ob der erste Link als besucht gilt.
        /// </summary>
        public bool LinkVisited
        {
            get => Links.Count > 0 && Links[0].Visited;
            set
            { if (Links.Count > 0) Links[0].Visited = value; }
        }

        /// <summary>
        /// Wann ein Link unterstrichen wird.
        /// </summary>
        public LinkBehavior LinkBehavior
        {
            get => GetValue(LinkBehaviorProperty);
            set => SetValue(LinkBehaviorProperty, value);
        }

        /// <summary>
        /// Gewöhnliche Linkfarbe.
        /// </summary>
        public Brush? LinkColor
        {
            get => GetValue(LinkColorProperty);
            set => SetValue(LinkColorProperty, value);
        }

        /// <summary>
        /// Linkfarbe im Anklicken.
        /// </summary>
        public Brush? ActiveLinkColor
        {
            get => GetValue(ActiveLinkColorProperty);
            set => SetValue(ActiveLinkColorProperty, value);
        }

        /// <summary>
        /// Linkfarbe nach dem Besuch.
        /// </summary>
        public Brush? VisitedLinkColor
        {
            get => GetValue(VisitedLinkColorProperty);
            set => SetValue(VisitedLinkColorProperty, value);
        }

        /// <summary>
        /// Linkfarbe im Zustand <see cref="IControl.IsEnabled"/> = <see langword="false"/>.
        /// </summary>
        public Brush? DisabledLinkColor
        {
            get => GetValue(DisabledLinkColorProperty);
            set => SetValue(DisabledLinkColorProperty, value);
        }

        /// <summary>
        /// Die gestaltete Darstellung.
        /// </summary>
        protected override ControlTemplate StandardVorlage => Standard;

        /// <summary>
        /// Die Farbeigenschaften legen bloß die Darstellung neu an.
        /// </summary>
        private static WellavikProperty<Brush?> FarbEigenschaft(string name)
        {
            return WellavikProperty.Register<LinkLabel, Brush?>(name,
                new PropertyMetadata<Brush?>(null)
                {
                    Geaendert = (WellavikObject o, Brush? _, Brush? _) => ((LinkLabel)o).Darstellung()
                });
        }

        /// <summary>
        /// Holt den Textblock aus der Vorlage und verlangt einen neuen Aufbau.
        /// </summary>
        protected override void OnApplyTemplate()
        {
            _hyperlinks.Clear();
            _vorhandene.Clear();
            _text = GetTemplateChild<TextBlock>("PART_Text", required: true);
            _ungueltig = true;
        }

        /// <summary>
        /// Gibt es den Aufbau noch nicht wird er im Messen getan - dort wird der Text gemessen.
        /// </summary>
        protected override Size MeasureOverride(Size verfuegbar)
        {
            ApplyTemplate();

            if (_ungueltig && _text != null)
                Baue();

            return base.MeasureOverride(verfuegbar);
        }

        /// <summary>
        /// Der Aufbau fehlt; ohnehin abgemessen werden muss.
        /// </summary>
        private void Neu()
        {
            _ungueltig = true;
            InvalidateMeasure();
        }

        /// <summary>
        /// Die Gestaltung aller Zweige neu legen.
        /// </summary>
        private void Darstellung()
        {
            for (int i = 0; i < _hyperlinks.Count; i++)
                Gestalte(_hyperlinks[i].Hyperlink);
        }

        /// <summary>
        /// Die Farben und die Unterstreichung des einen Zweigs nach der Gestaltung des Blocks.
        /// </summary>
        private void Gestalte(Hyperlink h)
            => h.SetzeDarstellung(LinkColor, ActiveLinkColor, VisitedLinkColor, DisabledLinkColor,
                LinkBehavior is LinkBehavior.SystemDefault ? null : LinkBehavior);

        /// <summary>
        /// Einen geänderten Link, also seinen Besucht-Zustand oder Gültigkeit, an den Zweigen nachziehen.
        /// </summary>
        private void LinkZustand(Link link)
        {
            for (int i = 0; i < _hyperlinks.Count; i++)
                if (ReferenceEquals(_hyperlinks[i].Link, link))
                {
                    _hyperlinks[i].Hyperlink.Besucht = link.Visited;
                    _hyperlinks[i].Hyperlink.IsEnabled = link.Enabled;
                    return;
                }
        }

        /// <summary>
        /// Den Text mit Hyperlinks an allen angegebenen Bereichen aufbauen. Bleibt ein Zweig anderswo erhalten wird er nur verschoben.
        /// </summary>
        private void Baue()
        {
            _ungueltig = false;
            _vorhandene.Clear();

            // Die vorhandenen Zweige behalten damit sie an der Textstelle wiederverwendet statt neu angelegt werden.
            for (int i = 0; i < _hyperlinks.Count; i++)
                _vorhandene[_hyperlinks[i].Link] = (_hyperlinks[i].Hyperlink, _hyperlinks[i].Run);
            _hyperlinks.Clear();

            InlineCollection eigene = _text!.Inlines;
            eigene.Clear();

            string text = Text;
            int anz = text.Length;

            // Ohne Text bleibt der Block leer.
            if (anz == 0)
            {
                _vorhandene.Clear();
                return;
            }

            // Die Bereiche auf die Textlänge kürzen und nach ihrem Anfang ordnen.
            _ordnung.Clear();
            for (int i = 0; i < _links.Count; i++)
            {
                Link link = _links[i];
                int ab = Math.Min(link.Start, anz);
                int endE = (int)Math.Min((long)link.Start + link.Length, anz);
                if (endE > ab)
                    _ordnung.Add(new Abschnitt(ab, endE, i));
            }

            _ordnung.Sort(static (a, b) => a.Start == b.Start ? a.Index.CompareTo(b.Index) : a.Start.CompareTo(b.Start));

            int pos = 0;
            for (int i = 0; i < _ordnung.Count; i++)
            {
                Abschnitt abschn = _ordnung[i];
                int start = Math.Max(abschn.Start, pos);

                if (abschn.Ende <= start)
                    continue;

                if (start > pos)
                    eigene.Add(new Run(text.Substring(pos, start - pos)));

                Link link = _links[abschn.Index];
                string anzeige = text.Substring(start, abschn.Ende - start);
                Hyperlink hyperlink;
                Run line;
                if (_vorhandene.Remove(link, out (Hyperlink Hyperlink, Run Run) vorhanden))
                {
                    (hyperlink, line) = vorhanden;
                    if (string.Equals(line.Text, anzeige, StringComparison.Ordinal) == false)
                        line.Text = anzeige;
                    hyperlink.IsEnabled = link.Enabled;
                    hyperlink.Besucht = link.Visited;
                }
                else
                {
                    line = new Run(anzeige);
                    hyperlink = new Hyperlink(line) { IsEnabled = link.Enabled, Besucht = link.Visited };
                    hyperlink.Click += new Ausloeser(this, link).Klick;
                }
                Gestalte(hyperlink);
                eigene.Add(hyperlink);
                _hyperlinks.Add((link, hyperlink, line));

                pos = abschn.Ende;
            }

            if (pos < anz)
                eigene.Add(new Run(text.Substring(pos)));

            // Zweige von Links die es nicht mehr gibt werden verworfen.
            _vorhandene.Clear();
        }

        /// <summary>
        /// Den Handleraufruf mit den Ereignisargumenten machen.
        /// </summary>
        private void Melde(Link link)
        {
            EventHandler<LinkLabelLinkClickedEventArgs>? h = LinkClicked;
            if (h == null)
                return;

            LinkLabelLinkClickedEventArgs args = new(link, ZeigerTasten.Links);

            Delegate[] iL = h.GetInvocationList();
            for (int i = 0; i < iL.Length; i++)
                try { ((EventHandler<LinkLabelLinkClickedEventArgs>)iL[i]).Invoke(this, args); }
                catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) { }
        }

        /// <summary>
        /// Ein auf den Text gekürzter Zeichenbereich und der Index des Links zu dem er gehört.
        /// </summary>
        private readonly record struct Abschnitt(int Start, int Ende, int Index);

        /// <summary>
        /// Leitet den Klick eines Zweigs als Meldung seines Links an das <see cref="LinkLabel"/> weiter.
        /// </summary>
        private sealed class Ausloeser
        {
            /// <summary>
            /// Das meldende <see cref="LinkLabel"/>.
            /// </summary>
            private readonly LinkLabel _etikett;

            /// <summary>
            /// Der Link zum Zweig.
            /// </summary>
            private readonly Link _link;

            public Ausloeser(LinkLabel etikett, Link link)
            {
                _etikett = etikett;
                _link = link;
            }

            public void Klick(object? sender, RoutedEventArgs e)
                => _etikett.Melde(_link);
        }

        /// <summary>
        /// Beschreibt einen einzelnen Link: wo er im Textbereich des <see cref="LinkLabel"/> liegt, ob er angeklickt werden kann und wie er aussieht.
        /// </summary>
        public sealed class Link
        {
            /// <summary>
            /// Der besitzende <see cref="LinkLabel"/>. Aufzubauend wenn der Link wechselt.
            /// </summary>
            internal LinkLabel? _besitzer;

            /// <summary>
            /// Der erste Buchstabe des Zeichenbereichs.
            /// </summary>
            private int _start;

            /// <summary>
            /// Die Länge des Zeichenbereichs.
            /// </summary>
            private int _length;

            /// <summary>
            /// Ob ein anklickbarer Text verwendet werden kann.
            /// </summary>
            private bool _enabled = true;

            /// <summary>
            /// Ob das Ziel als besucht anzusehen ist.
            /// </summary>
            private bool _visited;

            /// <summary>
            /// Der Name des Links.
            /// </summary>
            private string _name = "";

            public Link()
            {
            }

            public Link(int start, int length)
                : this(start, length, null)
            {
            }

            public Link(int start, int length, object? linkData)
            {
                Start = start;
                Length = length;
                LinkData = linkData;
            }

            /// <summary>
            /// Der erste Buchstabe des Zeichenbereichs.
            /// </summary>
            /// <exception cref="ArgumentOutOfRangeException">Der Anfang ist negativ.</exception>
            public int Start
            {
                get => _start;
                set
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException(nameof(value), value, "Der Anfang eines Links darf nicht negativ sein.");

                    if (_start == value)
                        return;

                    _start = value;
                    _besitzer?.Neu();
                }
            }

            /// <summary>
            /// Die Länge des Zeichenbereichs.
            /// </summary>
            /// <exception cref="ArgumentOutOfRangeException">Die Länge ist negativ.</exception>
            public int Length
            {
                get => _length;
                set
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException(nameof(value), value, "Die Länge eines Links darf nicht negativ sein.");

                    if (_length == value)
                        return;

                    _length = value;
                    _besitzer?.Neu();
                }
            }

            /// <summary>
            /// Jedes beliebige Objekt das dem Programm für die Eingabe oder Übergabe an den Aufrufer dient.
            /// </summary>
            public object? LinkData { get; set; }

            /// <summary>
            /// Ob ein anklickbarer Text verwendet werden kann.
            /// </summary>
            public bool Enabled
            {
                get => _enabled;
                set
                {
                    if (_enabled == value)
                        return;

                    _enabled = value;
                    _besitzer?.LinkZustand(this);
                }
            }

            /// <summary>
            /// Ob das Ziel als besucht anzusehen ist.
            /// </summary>
            public bool Visited
            {
                get => _visited;
                set
                {
                    if (_visited == value)
                        return;

                    _visited = value;
                    _besitzer?.LinkZustand(this);
                }
            }

            /// <summary>
            /// Der Name des Links.
            /// </summary>
            public string Name
            {
                get => _name;
                set => _name = value ?? "";
            }

            /// <summary>
            /// Ob sich die Zeichenbereiche zweier Links überlappen.
            /// </summary>
            internal static bool Ueberlappt(Link a, Link b)
                => a._length > 0 && b._length > 0 && a._start < (long)b._start + b._length && b._start < (long)a._start + a._length;
        }

        /// <summary>
        /// Die geordnete Liste der Links.
        /// </summary>
        public sealed class LinkCollection : IList<Link>
        {
            /// <summary>
            /// Das <see cref="LinkLabel"/> für das die Liste verwaltet wird.
            /// </summary>
            private readonly LinkLabel _etikett;

            /// <summary>
            /// Die in der Liste eingestellten Links.
            /// </summary>
            private readonly List<Link> _liste = [];

            internal LinkCollection(LinkLabel etikett) => _etikett = etikett;

            public int Count => _liste.Count;

            public bool IsReadOnly => false;

            /// <summary>
            /// Den Link am angegebenen Platz anzeigen bzw. einstellen.
            /// </summary>
            public Link this[int index]
            {
                get => _liste[index];
                set
                {
                    ArgumentNullException.ThrowIfNull(value, nameof(value));

                    Link alter = _liste[index];
                    if (ReferenceEquals(alter, value))
                        return;

                    // Der ersetzte Link zählt bei der Prüfung auf Überlappung nicht mit.
                    Pruefe(value, alter);
                    _liste[index] = value;
                    alter._besitzer = null;
                    value._besitzer = _etikett;
                    _etikett.Neu();
                }
            }

            /// <summary>
            /// Eine neue Link mit den angegebenen Anfängen und der Länge der Liste hinzufügen.
            /// </summary>
            public Link Add(int start, int length)
                => Add(start, length, null);

            /// <summary>
            /// Eine neue Link mit den angegebenen Anfängen, Länge und Linkdaten der Liste hinzufügen.
            /// </summary>
            public Link Add(int start, int length, object? linkData)
            {
                Link link = new(start, length, linkData);
                Add(link);
                return link;
            }

            /// <summary>
            /// Einen bestehenden <see cref="Link"/> in der Liste hinzufügen.
            /// </summary>
            /// <param name="item">Der hinzufügende <see cref="Link"/>.</param>
            public void Add(Link item)
                => Insert(_liste.Count, item);

            /// <summary>
            /// Einen bestehenden <see cref="Link"/> am angegebenen index einfügen.
            /// Der <see cref="Link"/> am index wird nach hinten geschoben.
            /// </summary>
            /// <param name="index">Der Index an dem der <see cref="Link"/> eingefügt werden soll.</param>
            /// <param name="item">Der einzufügende <see cref="Link"/></param>
            public void Insert(int index, Link item)
            {
                ArgumentNullException.ThrowIfNull(item, nameof(item));
                if ((uint)index > (uint)_liste.Count)
                    throw new ArgumentOutOfRangeException(nameof(index));

                Pruefe(item, null);
                _liste.Insert(index, item);
                item._besitzer = _etikett;
                _etikett.Neu();
            }

            /// <summary>
            /// Entfernt einen bestehenden <see cref="Link"/> aus der Liste und löst seinen Besitzer.
            /// </summary>
            /// <param name="item">Der aus der Liste zu entfernende <see cref="Link"/>.</param>
            public bool Remove(Link item)
            {
                int index = item is null ? -1 : _liste.IndexOf(item);
                if (index < 0)
                    return false;

                RemoveAt(index);
                return true;
            }

            /// <summary>
            /// Entfernt den an der angegebenen Position befindlichen <see cref="Link"/> aus der Liste und löst seinen Besitzer.
            /// </summary>
            /// <param name="index">Die Position des zu entfernenden <see cref="Link"/>.</param>
            public void RemoveAt(int index)
            {
                Link link = _liste[index];
                _liste.RemoveAt(index);
                link._besitzer = null;
                _etikett.Neu();
            }

            /// <summary>
            /// Entfernt alle Elemente aus der Auflistung und löst ihre Besitzer.
            /// </summary>
            public void Clear()
            {
                if (_liste.Count == 0)
                    return;

                for (int i = 0; i < _liste.Count; i++)
                    _liste[i]._besitzer = null;

                _liste.Clear();
                _etikett.Neu();
            }

            /// <summary>
            /// Kontrolliert ob ein <see cref="Link"/> in dieser Liste ist.
            /// </summary>
            public bool Contains(Link item) => item != null && _liste.Contains(item);

            /// <summary>
            /// Bestimmt die Position eines <see cref="Link"/> in der Liste.
            /// </summary>
            public int IndexOf(Link item) => item is null ? -1 : _liste.IndexOf(item);

            /// <summary>
            /// Kopiert gesamte Liste in ein kompatibles Array ab dem angegebenen Index.
            /// </summary>
            /// <param name="array">Das Zielarray für die Kopien.</param>
            /// <param name="arrayIndex">Der Index ab dem kopiert werden soll.</param>
            public void CopyTo(Link[] array, int arrayIndex) => _liste.CopyTo(array, arrayIndex);

            /// <summary>
            /// Gibt eine neue Enumeration der Liste zurück.
            /// </summary>
            public List<Link>.Enumerator GetEnumerator() => _liste.GetEnumerator();

            IEnumerator<Link> IEnumerable<Link>.GetEnumerator() => _liste.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => _liste.GetEnumerator();

            /// <summary>
            /// Prüft ob der Link alle Voraussetzungen hat um eingestellt zu werden.
            /// </summary>
            private void Pruefe(Link link, Link? ersetzt)
            {
                if (link._besitzer != null)
                    throw new ArgumentException("Der Link gehört schon zu einem LinkLabel; ein Link kann nur in einer Sammlung stehen.", nameof(link));

                if (ersetzt == null && _liste.Count >= MaxLinks)
                    throw new InvalidOperationException($"Ein LinkLabel hat höchstens {MaxLinks} Links.");

                for (int i = 0; i < _liste.Count; i++)
                {
                    Link vorhanden = _liste[i];
                    if (ReferenceEquals(vorhanden, ersetzt) == false && Link.Ueberlappt(link, vorhanden))
                        throw new InvalidOperationException($"Der Bereich ({link.Start}, {link.Length}) überlappt einen anderen Link ({vorhanden.Start}, {vorhanden.Length}).");
                }
            }
        }
    }
}
