namespace Wellavik.UI.Controls;

/// <summary>Die schwach gehaltenen Besitzer einer Sammlung.</summary>
internal sealed class BesitzerListe
{
    /// <summary>Deckel der angeschlossenen Besitzer je Sammlung; darüber
    /// bleibt ein weiterer Besitzer ohne Änderungen, statt die Liste wachsen
    /// zu lassen.</summary>
    public const int MaxBesitzer = 256;

    /// <summary>Die schwachen Verweise auf die Besitzer.</summary>
    private readonly List<WeakReference<IKalenderBesitzer>> _liste = [];

    /// <summary>Ob schon gemeldet wurde, daß der Deckel erreicht ist, bis ein Platz
    /// wieder frei wird.</summary>
    private bool _vollGemeldet;

    /// <summary>Bindet den Besitzer an, sofern noch Platz ist; es bleibt genau
    /// ein Verweis je Besitzer. Ist die Liste voll, wird der Besitzer nicht
    /// angeschlossen und der Überlauf einmal gemeldet.</summary>
    public void Anmelden(IKalenderBesitzer besitzer)
    {
        ArgumentNullException.ThrowIfNull(besitzer);
        // Dead references are dropped first, so they neither count toward the cap nor hide a free
        // slot.
        Bereinige();
        foreach (WeakReference<IKalenderBesitzer> verweis in _liste)
        {
            // Identity is by reference. A second call for the same owner changes nothing.
            if (verweis.TryGetTarget(out IKalenderBesitzer? vorhanden) && ReferenceEquals(vorhanden, besitzer))
            {
                return;
            }
        }
        if (_liste.Count < MaxBesitzer)
        {
            _liste.Add(new WeakReference<IKalenderBesitzer>(besitzer));
            // A successful add resets the flag, so a later overflow is reported again. Abmelden
            // never resets it.
            _vollGemeldet = false;
            return;
        }
        // The overflow is reported only once until a later registration succeeds.
        if (!_vollGemeldet)
        {
            _vollGemeldet = true;
            Kalenderregeln.MeldeUeberlauf($"Eine Sammlung von Kalendertagen hat schon {MaxBesitzer} Besitzer; weitere Kalender erhalten ihre Änderungen nicht.");
        }
    }

    /// <summary>Entbindet den Besitzer, dabei auch jeden toten Verweis.</summary>
    public void Abmelden(IKalenderBesitzer besitzer)
    {
        // The loop walks backwards so that RemoveAt does not skip the entry after each one it
        // removes.
        for (int i = _liste.Count - 1; i >= 0; i--)
        {
            if (!_liste[i].TryGetTarget(out IKalenderBesitzer? vorhanden)
                || ReferenceEquals(vorhanden, besitzer))
            {
                _liste.RemoveAt(i);
            }
        }
    }

    /// <summary>Die noch lebenden Besitzer; abgebaute werden auf dem Weg bereinigt.</summary>
    public IKalenderBesitzer[] Lebende()
    {
        Bereinige();
        if (_liste.Count == 0)
        {
            return Array.Empty<IKalenderBesitzer>();
        }
        // A target can still be collected after Bereinige, so the array is trimmed to the entries
        // actually found alive.
        IKalenderBesitzer[] lebende = new IKalenderBesitzer[_liste.Count];
        int anzahl = 0;
        for (int i = 0; i < _liste.Count; i++)
        {
            if (_liste[i].TryGetTarget(out IKalenderBesitzer? besitzer))
            {
                lebende[anzahl++] = besitzer;
            }
        }
        if (anzahl != lebende.Length)
        {
            Array.Resize(ref lebende, anzahl);
        }
        return lebende;
    }

    /// <summary>Die Zahl der Verweise, tote eingeschlossen.</summary>
    public int Anzahl => _liste.Count;

    /// <summary>Nimmt tote Verweise aus der Liste.</summary>
    private void Bereinige()
    {
        for (int i = _liste.Count - 1; i >= 0; i--)
        {
            if (!_liste[i].TryGetTarget(out _))
            {
                _liste.RemoveAt(i);
            }
        }
    }
}
