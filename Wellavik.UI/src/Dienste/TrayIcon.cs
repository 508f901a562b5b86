#nullable enable
using System;
using System.Collections.Generic;

namespace Wellavik.UI.Dienste;

/// <summary>Ein Taskleistensymbol, das ein Taskleistendienst des jeweiligen Threads zeigt.</summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>Die größte Länge des Hinweistexts.</summary>
    public const int MaxTooltip = 127;

    /// <summary>
    /// This state is per thread, so a symbol made visible on one thread is known only to that
    /// thread's service.
    /// </summary>
    [ThreadStatic] private static List<TrayIcon>? _sichtbare;
    [ThreadStatic] private static ITaskleistendienst? _dienst;

    private Media.BitmapSource? _icon;
    private Wellavik.UI.Controls.ContextMenu? _menu;
    private bool _sichtbar;
    private bool _entsorgt;

    /// <summary>
    /// The list is created lazily because a ThreadStatic field initializer would run on the first
    /// thread only.
    /// </summary>
    private static List<TrayIcon> Sichtbare => _sichtbare ??= [];

    /// <summary>Der Dienst, der sichtbare Symbole dieses Threads annimmt (<c>null</c> ist keiner da).</summary>
    public static ITaskleistendienst? Dienst
    {
        get => _dienst;
        set
        {
            if (ReferenceEquals(_dienst, value)) return;
            var bisher = _dienst; _dienst = value;
            // Iterates over a copy because the service calls may change the visible list. Each
            // symbol is removed from the old service before the new one shows it.
            foreach (var symbol in Sichtbare.ToArray())
            {
                bisher?.Entferne(symbol);
                value?.Zeige(symbol);
            }
        }
    }

    /// <summary>Das Symbol; <c>null</c> ist keines gesetzt.</summary>
    public Media.BitmapSource? Icon
    {
        get => _icon;
        set { if (ReferenceEquals(_icon, value)) return; _icon = value; Geaendert(); }
    }

    /// <summary>Der Hinweistext unter dem Mauszeiger; zu langes gekürzt.</summary>
    public string ToolTipText
    {
        get => _tooltip;
        set
        {
            var neu = value ?? "";
            // Truncation comes before the comparison, so a longer text whose first 127 characters
            // match raises no change.
            if (neu.Length > MaxTooltip) neu = neu[..MaxTooltip];
            if (_tooltip == neu) return;
            _tooltip = neu; Geaendert();
        }
    }

    /// <summary>Das Menü der rechten Maustaste.</summary>
    public Wellavik.UI.Controls.ContextMenu? Menu
    {
        get => _menu;
        set { if (ReferenceEquals(_menu, value)) return; _menu = value; Geaendert(); }
    }

    /// <summary>Ob das Symbol in der Taskleiste sitzt.</summary>
    public bool IsVisible
    {
        get => _sichtbar;
        set
        {
            if (_entsorgt) value = false; // ein entsorgtes Symbol wird nicht mehr sichtbar.
            if (_sichtbar == value) return;
            _sichtbar = value;
            if (value)
            {
                Sichtbare.Add(this);
                _dienst?.Zeige(this);
            }
            else
            {
                _ = Sichtbare.Remove(this);
                _dienst?.Entferne(this);
            }
        }
    }

    /// <summary>Der Linksklick des Anwenders.</summary>
    public event EventHandler? Clicked;

    internal void MeldeKlick()
    {
        // A handler exception is swallowed only when Anwendung.MeldeAusnahme returns true;
        // otherwise it propagates.
        try { Clicked?.Invoke(this, EventArgs.Empty); }
        catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme)) { }
    }

    private void Geaendert()
    {
        // Hidden symbols take changes without notifying anyone. Showing them later hands the
        // service their current state.
        if (_sichtbar) _dienst?.Zeige(this); // derselbe Dienst greift die Änderung auf, ohne das Symbol zu entfernen und neu zu setzen.
    }

    /// <summary>Nimmt das Symbol aus der Taskleiste; danach lässt es sich nicht mehr zeigen.</summary>
    public void Dispose()
    {
        // A second Dispose finds the symbol already hidden and does nothing.
        IsVisible = false;
        _entsorgt = true;
    }

    private string _tooltip = "";
}

/// <summary>Ein Menüeintrag in der Form, die an den Taskleistendienst weitergereicht wird.</summary>
public sealed class NativerMenueeintrag
{
    /// <summary>
    /// Waehle checks the live state of this source, not the snapshot held in IsEnabled.
    /// </summary>
    private readonly Wellavik.UI.Controls.MenuItem? _quelle;
    internal NativerMenueeintrag(int id, Wellavik.UI.Controls.MenuItem? quelle, string text, string anzeige, char? zugriffstaste, string kuerzel,
        bool trenner, bool aktiv, bool abhakbar, bool abgehakt, IReadOnlyList<NativerMenueeintrag> unter)
    { Id = id; _quelle = quelle; Text = text; Anzeige = anzeige; Zugriffstaste = zugriffstaste; Kuerzel = kuerzel; IstTrenner = trenner; IsEnabled = aktiv; IsCheckable = abhakbar; IsChecked = abgehakt; Unter = unter; }

    /// <summary>Die vom Dienst vergebene Kennung.</summary>
    public int Id { get; }
    /// <summary>Der Klartext ohne Zugriffstaste.</summary>
    public string Text { get; }
    /// <summary>Der angezeigte Text.</summary>
    public string Anzeige { get; }
    /// <summary>Die Zugriffstaste, gesondert genannt, damit der Dienst sie nicht aus <see cref="Anzeige"/> herausrechnen muss; <c>null</c> ist keine.</summary>
    public char? Zugriffstaste { get; }
    /// <summary>Das Tastenkürzel.</summary>
    public string Kuerzel { get; }
    /// <summary>Ob der Eintrag einen Trenner ergibt.</summary>
    public bool IstTrenner { get; }
    /// <summary>Ob der Eintrag gewählt werden darf.</summary>
    public bool IsEnabled { get; }
    /// <summary>Ob der Eintrag abhakbar ist.</summary>
    public bool IsCheckable { get; }
    /// <summary>Ob der Eintrag derzeit abgehakt ist.</summary>
    public bool IsChecked { get; }
    /// <summary>Die unter den Eintrag eingehängten Einträge.</summary>
    public IReadOnlyList<NativerMenueeintrag> Unter { get; }

    /// <summary>Betätigt den Eintrag, wenn er aktiv ist und keine Untereinträge hat.</summary>
    public void Waehle()
    { if (_quelle is null || Unter.Count > 0 || _quelle.HasItems || !_quelle.IsEnabled) return; _quelle.Betaetige(false); }
}
