using System;
using System.Collections.Generic;
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Innenbau des MDI-Containers: Aktivieren, Sichtbarkeit, Reiterleiste und Fenstermenü.
///     Reiterleiste und Fenstermenü entstehen unter dem <see cref="Lizenzwaechter"/>.</summary>
public partial class MdiClient
{
    /// <summary>
    /// Starts true so the first tab display builds the bar.
    /// </summary>
    private bool _reiterVeraltet = true;
    private readonly List<MdiChildWindow> _vorn = [];

    /// <summary>Das bediente Fenster; es steht oben in der Reihenfolge an Vorne und füllt den
    ///     Reiter.</summary>
    public MdiChildWindow? ActiveMdiChild => _aktiv;

    /// <summary>Die Fenster in Stapelfolge; das vorderste steht am Ende.</summary>
    public IReadOnlyList<MdiChildWindow> ZOrder => _vorn;

    /// <summary>Das aktive Fenster hat gewechselt.</summary>
    public event EventHandler? MdiChildActivate;

    /// <summary>Setzt ein Fenster nach Vorne und macht es zum bedienten — aus dem Menü, über den
    ///     Reiter oder per Taste. Ein fremdes Fenster wirft.</summary>
    public void ActivateMdiChild(MdiChildWindow fenster)
    {
        if (fenster is not null && !ReferenceEquals(fenster.MdiParent, this))
            throw new ArgumentException("Das Fenster gehört nicht zu diesem MdiClient.",
                nameof(fenster));
        // A null window never changes the stacking order; a window already at the end keeps its
        // place.
        bool vorn = fenster is not null && !ReferenceEquals(_vorn[^1], fenster);
        if (vorn)
        {
            // Remove then Add moves the window to the end of the list, which is the front.
            _vorn.Remove(fenster!);
            _vorn.Add(fenster!);
        }
        // When the window is already active, the view is rebuilt only if the order changed, and no
        // event is raised.
        if (ReferenceEquals(_aktiv, fenster))
        {
            if (vorn) Sichtbare();
            return;
        }
        // _aktiv is set before the notifications, the old window is notified before the new one,
        // and the event comes only after the view is rebuilt.
        var zuvor = _aktiv;
        _aktiv = fenster;
        zuvor?.MeldeAktiv(false);
        fenster?.MeldeAktiv(true);
        Sichtbare();
        MdiChildActivate?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Ein Fenster hat seinen Titel geändert: Reiterleiste und Fenstermenü werden neu
    ///     gebaut.</summary>
    internal void TitelGeaendert()
    {
        // In cloud mode the flag stays set, so the tab bar is rebuilt the next time tab mode is
        // shown.
        _reiterVeraltet = true;
        if (Darstellung == MdiDarstellung.Reiter)
            BaueReiter();
        FuelleFenstermenue();
    }

    private void ReiterVeraltet() => _reiterVeraltet = true;

    /// <summary>Stellt die sichtbaren Elemente nach der Darstellung neu zusammen: als Reiter die
    ///     Leiste und das aktive Fenster, als Wolken alle Fenster in Stapelfolge.</summary>
    private void Sichtbare()
    {
        bool reiter = Darstellung == MdiDarstellung.Reiter;
        // Children are removed from the end so the remaining indices stay valid.
        for (int i = VisualChildrenCount - 1; i >= 0; i--)
            RemoveVisualChild(GetVisualChild(i));
        foreach (var f in _vorn)
            f.ImReiter = reiter;
        if (reiter)
        {
            // A full rebuild happens only after title or membership changes; otherwise only the
            // check marks are updated.
            if (_reiterVeraltet || _reiter is null)
                BaueReiter();
            else
                for (int i = 0; i < _reiter.Children.Count && i < MdiChildren.Count; i++)
                    ((ToggleButton)((Layout.Panel)_reiter.Children[i]).Children[0]).IsChecked =
                        ReferenceEquals(MdiChildren[i], _aktiv);
            AddVisualChild(_reiter!);
            if (_aktiv is not null)
                AddVisualChild(_aktiv);
        }
        else
        {
            foreach (var f in _vorn)
                AddVisualChild(f);
        }
        Automation.Rolle = reiter ? AutomationRolle.Registerliste : AutomationRolle.Gruppe;
        InvalidateMeasure();
        FuelleFenstermenue();
    }

    /// <summary>Baut die Reiterleiste neu: je Fenster ein Reiterkopf, der das Fenster bedient,
    ///     daneben ein Schließen-Knopf.</summary>
    private void BaueReiter()
    {
        using var recht = Lizenzwaechter.Innen();
        _reiter ??= new Layout.StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
        _reiterVeraltet = false;
        _reiter.Children.Clear();
        for (int je = 0, n = MdiChildren.Count; je < n; je++)
        {
            var fenster = MdiChildren[je];
            var wahl = new ToggleButton { Content = fenster.Title, IsChecked = ReferenceEquals(fenster, _aktiv),
                Padding = new(10, 4, 4, 4) };
            wahl.Automation.Rolle = AutomationRolle.Registerkarte;
            wahl.Automation.Name = fenster.Title;
            wahl.Click += (_, _) =>
            {
                ActivateMdiChild(fenster);
                // Activating a window that is already active at the front changes nothing, so the
                // tab is set checked again here after the click.
                wahl.IsChecked = true;
            };
            var schluss = new Button
            {
                Content = new PathIcon { Data = Symbole.Schliessen, Width = 8, Height = 8 },
                Padding = new(4),
                Focusable = false,
            };
            schluss.Automation.Name = DockFarben.Name(Standardtext.InhaltSchliessen, fenster.Title);
            schluss.Click += (_, e) =>
            {
                e.Handled = true;
                fenster.Close();
            };
            _reiter.Children.Add(new Layout.StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { wahl, schluss },
            });
        }
    }

    /// <summary>Entfernt die eigenen Einträge aus dem Fenstermenü.</summary>
    private void LeereFenstermenue()
    {
        if (_fenstermenue is null)
            return;
        foreach (var eintrag in _menueEintraege)
            _fenstermenue.Items.Remove(eintrag);
        _menueEintraege.Clear();
    }

    /// <summary>Bestückt das Fenstermenü neu: eine Trennlinie, danach je Fenster ein nummerierter
    ///     Eintrag, höchstens <see cref="MaxMenueFenster"/>; das aktive Fenster ist angehakt.</summary>
    private void FuelleFenstermenue()
    {
        // Clearing first keeps repeated calls from stacking entries; with no windows the menu is
        // left without a separator.
        LeereFenstermenue();
        if (_fenstermenue is null || MdiChildren.Count == 0)
            return;
        using var recht = Lizenzwaechter.Innen();
        var trennung = new Separator();
        _menueEintraege.Add(trennung);
        _fenstermenue.Items.Add(trennung);
        for (int je = 0, n = MdiChildren.Count; je < n && je < MaxMenueFenster; je++)
        {
            var fenster = MdiChildren[je];
            var eintrag = new MenuItem
            {
                Header = "_" + (je + 1) + " " + fenster.Title,
                IsCheckable = true,
                IsChecked = ReferenceEquals(fenster, _aktiv),
            };
            eintrag.Click += (_, _) =>
            {
                // A minimized window is restored before it becomes active.
                if (fenster.WindowState == WindowState.Minimized)
                    fenster.WindowState = WindowState.Normal;
                ActivateMdiChild(fenster);
            };
            _menueEintraege.Add(eintrag);
            _fenstermenue.Items.Add(eintrag);
        }
    }
}
