namespace Wellavik.UI.Controls;

using Wellavik.UI.Automation;

/// <summary>Zeigt Meldungen als modales Dialogfenster. Die Bibliothek kennt kein besitzendes Fenster; es muss übergeben werden.</summary>
public static class MessageBox
{
    /// <summary>Längste zeigbare Meldung.</summary>
    public const int MaxTextLaenge = 65536;

    /// <summary>Höchstgrenze der Formhöhe.</summary>
    public const double MaxHoehe = 600;

    /// <summary>Zeigt die Meldung als Dialogfenster über dem <paramref name="owner"/> und liefert, was angeklickt wurde, sobald es geschlossen ist.</summary>
    /// <param name="owner">Besitzfenster.</param>
    /// <param name="text">Meldung.</param>
    /// <param name="titel">Titelzeile des Fensters.</param>
    /// <param name="knoepfe">Angezeigte Knöpfe.</param>
    /// <param name="symbol">Symbol vor der Meldung.</param>
    /// <param name="standard">Standardergebnis der Meldung.</param>
    /// <returns>Das Ergebnis, mit dem das Fenster geschlossen wurde.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="owner"/> ist <c>null</c>.</exception>
    /// <exception cref="InvalidOperationException">Besitzer nicht gezeigt oder geschlossen.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Unbekannte Knopfart, Symbolart oder unbekanntes Standardergebnis.</exception>
    public static Task<MessageBoxResult> ZeigeAsync(Window owner, string text, string titel = "",
        MessageBoxButton knoepfe = MessageBoxButton.OK, MessageBoxImage symbol = MessageBoxImage.None,
        MessageBoxResult standard = MessageBoxResult.None)
    {
        ArgumentNullException.ThrowIfNull(owner);
        owner.PruefeZugriff();
        Pruefe(knoepfe, symbol, standard);
        // This runs after the argument checks, so an unknown button set, symbol or result throws
        // ArgumentOutOfRangeException even when the owner is already closed.
        if (!owner.IstOffen || owner.Host is not { } host)
            throw new InvalidOperationException("Der Besitzer der Meldung ist nicht gezeigt oder schon geschlossen.");

        var fenster = new Meldungsfenster(text, titel, knoepfe, symbol, standard);
        fenster.UebernimmVon(owner);
        // The box is owned by the topmost open dialog under the owner, so it appears above a
        // dialog already shown over that window rather than beneath it.
        fenster.Owner = Oberster(owner);
        return Zeige(fenster, host);
    }

    /// <summary>Zeigt die Meldung über einem Host, der nicht von einem Fenster stammt, etwa einem eingebetteten.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="host"/> ist <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Unbekannte Knopfart, Symbolart oder unbekanntes Standardergebnis.</exception>
    public static Task<MessageBoxResult> ZeigeAsync(IFensterHost host, string text, string titel = "",
        MessageBoxButton knoepfe = MessageBoxButton.OK, MessageBoxImage symbol = MessageBoxImage.None,
        MessageBoxResult standard = MessageBoxResult.None)
    {
        ArgumentNullException.ThrowIfNull(host);
        Pruefe(knoepfe, symbol, standard);
        return Zeige(new Meldungsfenster(text, titel, knoepfe, symbol, standard), host);
    }

    private static void Pruefe(MessageBoxButton knoepfe, MessageBoxImage symbol, MessageBoxResult standard)
    {
        if (knoepfe > MessageBoxButton.CancelTryContinue)
            throw new ArgumentOutOfRangeException(nameof(knoepfe), knoepfe, "Unbekannter Knopfsatz.");

        // Each accepted symbol is listed, and any other value throws.
        if (symbol is not (MessageBoxImage.None or MessageBoxImage.Hand or MessageBoxImage.Question
            or MessageBoxImage.Exclamation or MessageBoxImage.Asterisk))
            throw new ArgumentOutOfRangeException(nameof(symbol), symbol, "Unbekanntes Symbol.");

        if (standard is not (MessageBoxResult.None or MessageBoxResult.OK or MessageBoxResult.Cancel
            or MessageBoxResult.Abort or MessageBoxResult.Retry or MessageBoxResult.Ignore
            or MessageBoxResult.Yes or MessageBoxResult.No or MessageBoxResult.TryAgain or MessageBoxResult.Continue))
            throw new ArgumentOutOfRangeException(nameof(standard), standard, "Unbekanntes Ergebnis als Standardknopf.");
    }

    /// <summary>Oberstes offenes Dialogfenster unter <paramref name="besitzer"/>, entlang der jeweils letzten besessenen Dialoge.</summary>
    internal static Window Oberster(Window besitzer)
    {
        var fenster = besitzer;
        // Die Tiefe ist begrenzt, damit ein Zyklus in den Besitzrelationen nicht endlos läuft.
        for (int tiefe = 0; tiefe < 1024; tiefe++)
        {
            Window? kind = null;
            // With several open dialogs, the last open one in OwnedWindows is followed.
            foreach (var eigenes in fenster.OwnedWindows)
                if (eigenes.IstDialog && eigenes.IstOffen)
                    kind = eigenes;
            if (kind is null) break;
            fenster = kind;
        }
        // If the depth limit is reached, the window at that depth is returned.
        return fenster;
    }

    private static Task<MessageBoxResult> Zeige(Meldungsfenster fenster, IFensterHost host)
    {
        fenster.Vermiss();
        // Continuations run asynchronously, so code awaiting the result does not run inside the
        // Closed handler.
        var ergebnis = new TaskCompletionSource<MessageBoxResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before showing, so a close during showing still completes the
        // task. TrySetResult ignores any later Closed event.
        fenster.Closed += (_, _) => ergebnis.TrySetResult(fenster.Ergebnis);

        // Scheitert das Zeigen, wird das Fenster vom Besitzer gelöst und geschlossen.
        try { fenster.ZeigeDialogAsync(host); }
        catch { fenster.Owner = null; fenster.Close(); throw; }

        // This is reached only if showing did not throw.
        fenster.Gezeigt();
        return ergebnis.Task;
    }
}
