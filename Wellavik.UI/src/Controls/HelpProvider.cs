using System;
using System.Collections.Generic;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Event arguments of <see cref="HelpProvider.HelpRequested"/>; set <see cref="Handled"/> for custom help display.</summary>
/// <remarks>
/// Simplified compared to WinForms <c>HelpEventArgs</c>: no position is passed; <see cref="Handled"/> signals the custom help display.
/// </remarks>
public sealed class HelpEventArgs(UIElement element, string? helpString, string? keyword, string? helpNamespace) : EventArgs
{
    /// <summary>The control for which help is requested (WinForms <c>Component</c>).</summary>
    public UIElement Element { get; } = element;

    /// <summary>The help text assigned to the control.</summary>
    public string? HelpString { get; } = helpString;

    /// <summary>The help keyword assigned to the control.</summary>
    public string? Keyword { get; } = keyword;

    /// <summary>The help namespace of the provider.</summary>
    public string? HelpNamespace { get; } = helpNamespace;

    /// <summary>Whether the event was handled; otherwise the standard help text is displayed.</summary>
    /// <remarks>Handled suppresses the standard help text.</remarks>
    public bool Handled { get; set; }
}

/// <summary>
/// Provides context-sensitive help for controls, analogous to WinForms <c>HelpProvider</c>.
/// Alternative to <see cref="ToolTipService"/>: per control, a help text and keyword can be assigned,
/// which are displayed with <c>F1</c> as a floating hint under the focused control (without text, only the event is raised).
/// </summary>
public sealed class HelpProvider
{
    private readonly Dictionary<UIElement, (string? Text, string? Stichwort, bool Zeigen)> _hilfe = [];
    private OverlayEintrag? _hinweis;

    /// <summary>
    /// Namespace of a help file (WinForms <c>HelpNamespace</c>).
    /// </summary>
    /// <remarks>
    /// The provider only holds the value. It is passed on in <see cref="HelpRequested"/>.
    /// </remarks>
    public string? HelpNamespace { get; set; }

    /// <summary>
    /// Occurs when help is requested for a control (e.g., <c>F1</c>) for which help is enabled —
    /// before the standard help text is displayed.
    /// </summary>
    public event EventHandler<HelpEventArgs>? HelpRequested;

    /// <summary>Content of the help hint currently shown, if any.</summary>
    public UIElement? ShownHelp => _hinweis is { IstOffen: true } ? _hinweis.Child : null;

    /// <summary>Help text assigned to the control, if any (WinForms <c>GetHelpString</c>).</summary>
    public string? GetHelpString(UIElement element) =>
        _hilfe.TryGetValue(element, out var h) ? h.Text : null;

    /// <summary>Assigns a help text to the control (WinForms <c>SetHelpString</c>).</summary>
    public void SetHelpString(UIElement element, string? text)
    {
        ArgumentNullException.ThrowIfNull(element);

        var alt = _hilfe.GetValueOrDefault(element, (null, null, true));

        // Accessibility Hilfetext: associated help text (nicht überschreiben, wenn von außen gesetzt).
        if (alt.Text is { Length: > 0 } t && element.Automation.Hilfetext == t)
        {
            element.Automation.Hilfetext = "";
        }

        Melde(element, alt with
        {
            Text = text,

            // A first help text switches the help display on; otherwise the flag stays.
            Zeigen = alt.Text is null && text is not null || alt.Zeigen,
        });

        if (text is { Length: > 0 } && element.Automation.Hilfetext.Length == 0)
        {
            element.Automation.Hilfetext = text;
        }
    }

    /// <summary>Help keyword assigned to the control, if any (WinForms <c>GetHelpKeyword</c>).</summary>
    public string? GetHelpKeyword(UIElement element) =>
        _hilfe.TryGetValue(element, out var h) ? h.Stichwort : null;

    /// <summary>Assigns a help keyword to the control (WinForms <c>SetHelpKeyword</c>).</summary>
    public void SetHelpKeyword(UIElement element, string? stichwort)
    {
        ArgumentNullException.ThrowIfNull(element);
        var h = _hilfe.GetValueOrDefault(element, (null, null, true));
        Melde(element, h with { Stichwort = stichwort });
    }

    /// <summary>Whether help should be shown for the control with help text (WinForms <c>GetShowHelp</c>).</summary>
    public bool GetShowHelp(UIElement element) =>
        _hilfe.TryGetValue(element, out var h) && h.Zeigen;

    /// <summary>Controls whether help is shown for the control (WinForms <c>SetShowHelp</c>).</summary>
    public void SetShowHelp(UIElement element, bool zeigen)
    {
        ArgumentNullException.ThrowIfNull(element);
        var h = _hilfe.GetValueOrDefault(element, (null, null, true));
        Melde(element, h with { Zeigen = zeigen });
    }

    // A registered control listens for F1 (attached once, regardless of how often its settings change).
    private void Melde(UIElement element, (string? Text, string? Stichwort, bool Zeigen) neu)
    {
        if (!_hilfe.ContainsKey(element))
        {
            element.AddHandler(UIElement.KeyDownEvent, (object? s, KeyEventArgs e) => Taste((UIElement)s!, e));
        }

        _hilfe[element] = neu;
    }

    private void Taste(UIElement element, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.F1 || e.Modifikatoren != ModifierKeys.None
            || !_hilfe.TryGetValue(element, out var h) || !h.Zeigen)
        {
            return;
        }

        e.Handled = true;

        // WinForms order: the event arrives before the standard help text.
        var args = new HelpEventArgs(element, h.Text, h.Stichwort, HelpNamespace);
        HelpRequested?.Invoke(element, args);
        if (args.Handled || string.IsNullOrEmpty(h.Text))
        {
            return;
        }

        // Replace possibly still open hint.
        if (_hinweis is { IstOffen: true } alt)
        {
            (alt.VisualParent as OverlayEbene)?.Schliesse(alt);
        }

        if (OverlayEbene.Von(element) is not { } ebene)
        {
            return;
        }

        // Floating hint (closes with Escape and on outside clicks).
        Point pos = element.LokalZuWurzel.Transform(new Point(0, element.Bounds.Height + 4));
        _hinweis = new OverlayEintrag(element)
        {
            LeichtSchliessbar = true,
            Lage = pos,
            Child = new Border
            {
                Padding = new Thickness(8, 4, 8, 4),
                BorderThickness = new Thickness(1),
                Background = (element as FrameworkElement)?.FindResource<Brush>(ThemeFarben.QuickInfoFlaeche),
                BorderBrush = (element as FrameworkElement)?.FindResource<Brush>(ThemeFarben.QuickInfoRand),
                Child = new TextBlock { Text = h.Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
            },
        };
        ebene.Oeffne(_hinweis);
    }
}
