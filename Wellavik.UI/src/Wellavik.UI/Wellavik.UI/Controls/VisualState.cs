using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Die Eintragung eines Zustands: Welche Eigenschaft, auf welchen Wert. Das
    /// <b>Belegen</b> nimmt <see cref="VisualStateManager"/> beim Betreten des
    /// Zustands vor, das Zurückstellen beim Verlassen.
    /// </summary>
    public abstract class VisualStateSetter
    {
        private protected VisualStateSetter(string targetName, WellavikProperty property)
        {
            ArgumentNullException.ThrowIfNull(property);

            if (property.IsReadOnly)
            {
                throw new ArgumentException($"{property} ist nur lesbar.", nameof(property));
            }

            TargetName = targetName ?? "";
            Property = property;
        }

        /// <summary>
        /// Der Name des Elements, auf das die Eintragung zielt.
        /// </summary>
        /// <value>
        /// Leer zielt auf die Wurzel, die die Zustandsgruppen trägt.
        /// </value>
        public string TargetName { get; }
        /// <summary>
        /// Die Eigenschaft, die gesetzt wird.
        /// </summary>
        /// <value>
        /// Nur eine schreibbare Eigenschaft: Eine nur lesbare wird beim Anlegen
        /// abgelehnt.
        /// </value>
        public WellavikProperty Property { get; }

        /// <summary>
        /// Setzt den Wert der Eintragung auf <paramref name="ziel"/>.
        /// </summary>
        /// <param name="ziel">Das Zielelement.</param>
        internal abstract void Setze(WellavikObject ziel);

        /// <summary>
        /// Verlässt den Zustand: Die Eigenschaft kommt auf den Stand vor dem Setzen zurück.
        /// </summary>
        /// <param name="ziel">Das Zielelement.</param>
        internal abstract void Zurueck(WellavikObject ziel);
    }

    /// <summary>
    /// Die Eintragung eines Zustands: Welche <see cref="Eigenschaft"/>, auf welchen
    /// <see cref="Value"/>. Der Wert wird beim Anlegen mit der Validierung der
    /// Eigenschaft geprüft.
    /// </summary>
    public sealed class VisualStateSetter<T> : VisualStateSetter
    {
        readonly ConditionalWeakTable<WellavikObject, Vorher> _vorher = [];

        /// <summary>
        /// Legt die Eintragung an.
        /// </summary>
        /// <param name="targetName">Name des Zielelements; <see langword="null"/> wird zu <c>""</c>.</param>
        /// <param name="property">Die zu setzende Eigenschaft.</param>
        /// <param name="value">Der zu setzende Wert.</param>
        /// <exception cref="ArgumentNullException"><paramref name="property"/> ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException">Die Eigenschaft ist nur lesbar, oder der Wert ist für sie ungültig.</exception>
        public VisualStateSetter(string targetName, WellavikProperty<T> property, T value)
            : base(targetName, property)
        {
            // Mit der Validierung der Eigenschaft abgeglichen: Die Zuweisung
            // schlüge sonst erst beim ersten Wechsel in diesen Zustand fehl.
            if (property.Metadata.Validierung is { } validierung && !validierung(value))
            {
                throw new ArgumentException($"Der Wert „{value}“ ist für {property} ungültig.", nameof(value));
            }

            Eigenschaft = property;
            Value = value;
        }

        /// <summary>
        /// Die zu setzende Eigenschaft.
        /// </summary>
        public WellavikProperty<T> Eigenschaft { get; }
        /// <summary>
        /// Wert in der Eintragung.
        /// </summary>
        public T Value { get; }

        internal override void Setze(WellavikObject ziel)
        {
            // Erst merken, dann eintragen: Nur ein lokal gesetzter Wert wird
            // beim Verlassen zurückgeschrieben, sonst wird der Wert gelöscht.
            _vorher.TryAdd(ziel, ziel.TryReadLocalValue(Eigenschaft, out T hatte)
                ? new(true, hatte)
                : new(false, default!));

            ziel.SetValue(Eigenschaft, Value);
        }

        internal override void Zurueck(WellavikObject ziel)
        {
            if (!_vorher.TryGetValue(ziel, out Vorher? vorher))
            {
                return;
            }

            _vorher.Remove(ziel);

            if (vorher.Hatte)
            {
                ziel.SetValue(Eigenschaft, vorher.Wert);
            }
            else
            {
                // Vorher kein lokaler Wert: löschen, damit wieder der
                // vorherige Wert der Eigenschaft gilt.
                ziel.ClearValue(Eigenschaft);
            }
        }

        /// <summary>
        /// Der Stand der Eigenschaft vor dem Setzen.
        /// </summary>
        /// <param name="Hatte">
        /// <see langword="true"/>, wenn ein lokaler Wert gesetzt war.
        /// </param>
        /// <param name="Wert">
        /// Der lokale Wert vor dem Setzen.
        /// </param>
        private sealed record Vorher(bool Hatte, T Wert);
    }

    /// <summary>
    /// Ein Zustand einer <see cref="VisualStateGroup"/>: ein Name und die
    /// Eintragungen (<see cref="Setters"/>), die in ihm gelten.
    /// </summary>
    [ContentProperty(nameof(Setters))]
    public sealed class VisualState
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// Die Eintragungen, die in diesem Zustand gelten.
        /// </summary>
        public Collection<VisualStateSetter> Setters { get; } = [];
    }

    /// <summary>
    /// Die Meldung des Zustandswechsels einer <see cref="VisualStateGroup"/>
    /// (<see cref="VisualStateGroup.CurrentStateChanged"/>).
    /// </summary>
    public sealed class VisualStateChangedEventArgs : EventArgs
    {
        public VisualStateChangedEventArgs(VisualState? oldState, VisualState? newState, Control control)
        {
            OldState = oldState;
            NewState = newState;
            Control = control;
        }

        public VisualState? OldState { get; }

        public VisualState? NewState { get; }

        public Control Control { get; }
    }

    /// <summary>
    /// Eine Gruppe einander ausschließender Zustände; je Gruppe gilt höchstens
    /// ein Zustand zugleich.
    /// </summary>
    [ContentProperty(nameof(States))]
    public sealed class VisualStateGroup
    {
        public string Name { get; set; } = "";

        /// <summary>
        /// Der gerade geltende Zustand — <see langword="null"/>, bevor einer betreten ist.
        /// </summary>
        public VisualState? CurrentState { get; internal set; }

        /// <summary>
        /// Die Zustände der Gruppe.
        /// </summary>
        public Collection<VisualState> States { get; } = [];

        /// <summary>
        /// Wird <b>je Gruppe</b> ausgelöst, wenn sich ihr Zustand ändert.
        /// </summary>
        public event EventHandler<VisualStateChangedEventArgs>? CurrentStateChanged;

        /// <summary>
        /// Löst <see cref="CurrentStateChanged"/> aus.
        /// </summary>
        /// <param name="alt">Der vorherige Zustand.</param>
        /// <param name="neu">Der neue Zustand.</param>
        /// <param name="control">Die betroffene Steuerung.</param>
        internal void Melde(VisualState? alt, VisualState? neu, Control control)
        {
            CurrentStateChanged?.Invoke(this, new VisualStateChangedEventArgs(alt, neu, control));
        }
    }

    /// <summary>
    /// Alle <see cref="VisualStateGroup">Zustandsgruppe</see>n eines <see cref="FrameworkElement"/>
    /// (Anfügung <see cref="VisualStateManager.VisualStateGroupsProperty"/>).
    /// </summary>
    public sealed class VisualStateGroupCollection : Collection<VisualStateGroup>
    {
    }

    /// <summary>
    /// Schaltet die Zustände einer Steuerung nach ihren Eigenschaften um
    /// (aktiviert, gedrückt, Zeiger darüber, fokussiert).
    /// </summary>
    /// <remarks>
    /// Die Gruppen sitzen an der Vorlagenwurzel der Steuerung oder, bei einer
    /// <see cref="ContentControl"/>, an ihrem Inhalt.
    /// </remarks>
    public static class VisualStateManager
    {
        /// <summary>
        /// Die angefügten Zustandsgruppen eines Elements.
        /// </summary>
        public static readonly WellavikProperty<VisualStateGroupCollection?> VisualStateGroupsProperty =
            WellavikProperty.RegisterAttached<Control, VisualStateGroupCollection?>(
                "VisualStateGroups",
                new PropertyMetadata<VisualStateGroupCollection?>(null));

        public static VisualStateGroupCollection GetVisualStateGroups(FrameworkElement element)
        {
            ArgumentNullException.ThrowIfNull(element);

            if (element.GetValue(VisualStateGroupsProperty) is { } vorhandene)
            {
                return vorhandene;
            }

            VisualStateGroupCollection neue = [];
            element.SetValue(VisualStateGroupsProperty, neue);
            return neue;
        }

        /// <summary>
        /// Wechselt in der Gruppe, die den Zustand <paramref name="stateName"/> enthält, in diesen Zustand.
        /// </summary>
        /// <param name="control">Die Steuerung.</param>
        /// <param name="stateName">Name des Zustands.</param>
        /// <param name="useTransitions">Wird nicht ausgewertet.</param>
        /// <returns><see langword="true"/>, wenn der Zustand gefunden wurde.</returns>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            ArgumentNullException.ThrowIfNull(control);

            if (string.IsNullOrEmpty(stateName)
                || Wurzel(control) is not { } wurzel
                || wurzel.GetValue(VisualStateGroupsProperty) is not { } gruppen)
            {
                return false;
            }

            foreach (VisualStateGroup gruppe in gruppen)
            {
                foreach (VisualState ziel in gruppe.States)
                {
                    if (ziel.Name != stateName)
                    {
                        continue;
                    }

                    VisualState? alt = gruppe.CurrentState;
                    if (ReferenceEquals(alt, ziel))
                    {
                        return true;
                    }

                    if (alt is not null)
                    {
                        foreach (VisualStateSetter setter in alt.Setters)
                        {
                            if (Ziel(control, wurzel, setter.TargetName) is { } zielElement)
                            {
                                setter.Zurueck(zielElement);
                            }
                        }
                    }

                    foreach (VisualStateSetter setter in ziel.Setters)
                    {
                        // Nicht auffindbare Ziele werden übersprungen.
                        if (Ziel(control, wurzel, setter.TargetName) is { } zielElement)
                        {
                            setter.Setze(zielElement);
                        }
                    }

                    gruppe.CurrentState = ziel;
                    gruppe.Melde(alt, ziel, control);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Liefert das Element, das die Zustandsgruppen trägt: die Vorlagenwurzel,
        /// sonst den Inhalt einer <see cref="ContentControl"/>; sonst <see langword="null"/>.
        /// </summary>
        static FrameworkElement? Wurzel(Control control)
        {
            if (control.Vorlagenwurzel is FrameworkElement vorlagenwurzel
                && vorlagenwurzel.GetValue(VisualStateGroupsProperty) is not null)
            {
                return vorlagenwurzel;
            }

            return control is ContentControl { Content: FrameworkElement wurzel }
                    && wurzel.GetValue(VisualStateGroupsProperty) is not null
                ? wurzel
                : null;
        }

        /// <summary>
        /// Findet das Ziel einer Eintragung: Ohne <see cref="VisualStateSetter.TargetName">Namen</see> ist es die Wurzel selbst.
        /// </summary>
        static WellavikObject? Ziel(Control control, FrameworkElement wurzel, string name)
        {
            return name.Length == 0
                ? wurzel
                : (WellavikObject?)control.Vorlagenteil(name) ?? wurzel.FindName(name);
        }

        static readonly ConditionalWeakTable<Control, List<IDisposable>> Abos = [];

        /// <summary>
        /// Knüpft die Zustände an die Eigenschaften der Steuerung, sobald ihre Vorlage
        /// geladen ist. Gibt es keine Gruppen, geschieht nichts.
        /// </summary>
        internal static void NachVorlage(Control control)
        {
            Loese(control);
            if (Wurzel(control)?.GetValue(VisualStateGroupsProperty) is not { Count: > 0 })
            {
                return;
            }

            List<IDisposable> abonnements =
            [
                control.Abonniere(UIElement.IsEnabledProperty, () => Allgemein(control)),
                control.Abonniere(UIElement.IsPointerOverProperty, () => Allgemein(control)),
                control.Abonniere(UIElement.IsFocusedProperty, () => Fokus(control)),
            ];

            if (control is ButtonBase)
            {
                abonnements.Add(control.Abonniere(ButtonBase.IsPressedProperty, () => Allgemein(control)));
            }

            Abos.AddOrUpdate(control, abonnements);
            Allgemein(control);
            Fokus(control);
        }

        /// <summary>
        /// Löst die Verknüpfungen mit der Steuerung.
        /// </summary>
        /// <param name="control">Die Steuerung.</param>
        internal static void Loese(Control control)
        {
            if (!Abos.TryGetValue(control, out List<IDisposable>? bestehende))
            {
                return;
            }

            foreach (IDisposable abo in bestehende)
            {
                abo.Dispose();
            }

            Abos.Remove(control);
        }

        /// <summary>
        /// Wechselt in den allgemeinen Zustand: deaktiviert, gedrückt, Zeiger darüber oder normal.
        /// </summary>
        /// <param name="control">Die Steuerung.</param>
        static void Allgemein(Control control)
        {
            string zustand = !control.IsEnabled
                ? "Disabled"
                : control is ButtonBase { IsPressed: true }
                    ? "Pressed"
                    : control.IsPointerOver ? "PointerOver" : "Normal";

            if (!GoToState(control, zustand, true) && zustand == "PointerOver")
            {
                // Vorlagen, die noch den alten Zustandsnamen nutzen.
                GoToState(control, "MouseOver", true);
            }
        }

        /// <summary>
        /// Wechselt in den Fokuszustand.
        /// </summary>
        /// <param name="control">Die Steuerung.</param>
        static void Fokus(Control control) => GoToState(control, control.IsFocused ? "Focused" : "Unfocused", true);
    }
}
