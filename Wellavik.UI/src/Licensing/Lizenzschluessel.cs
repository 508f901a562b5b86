/*
 * Builds and checks license keys made of a header, a payload and a signature. Erzeuge validates a
 * Lizenz, writes it as newline-separated key=value lines, signs the UTF-8 bytes prefixed by
 * Signiert with Ed25519, and base64url-encodes payload and signature. Lies reverses this: it
 * splits the text, decodes both parts with Entschluessle, verifies the signature over the same
 * prefixed bytes, and only then parses the payload with Deute and checks expiry and major version.
 */
using System.Globalization;
using System.Text;

namespace Wellavik.UI.Lizenzierung;

/// <summary>
/// Erzeugung &amp; Pruefung von <c>KUI1.&lt;base64url(inhalt)&gt;.&lt;base64url(signatur)&gt;</c>. Die
/// Signatur deckt den DEKODIERTEN Inhalt ab — nicht den uebertragenen Text; andernfalls waere die
/// Kodierung verhandelbar.
/// </summary>
internal static class Lizenzschluessel
{
    /// <summary>
    /// Serves both as the first dot-separated part of the key and, with a dot, as the prefix
    /// Signiert puts in front of the signed bytes.
    /// </summary>
    private const string Kopf = "KUI1";
    /// <summary>
    /// Caps the raw key text before any splitting or decoding work is done.
    /// </summary>
    public const int MaxLaenge = 16384;
    public const int MaxMerkmale = 256;
    public const int MaxZeilen = 64;
    public const int MaxInhaber = 256;
    public const int MaxKennung = 128;

    /// <summary>Erzeugt den Schluessel (Herstellerseite). <paramref name="geheim"/> ist der private Schluessel.</summary>
    public static string Erzeuge(Lizenz lizenz, ReadOnlySpan<byte> geheim)
    {
        ArgumentNullException.ThrowIfNull(lizenz);
        // Line breaks are rejected because the payload is line-based: a newline in the holder
        // would end the field and start a line Deute reads as a field of its own.
        if (string.IsNullOrWhiteSpace(lizenz.Inhaber) || lizenz.Inhaber.Length > MaxInhaber
            || lizenz.Inhaber.Contains('\n') || lizenz.Inhaber.Contains('\r'))
        {
            throw new ArgumentException("Der Inhaber fehlt oder ist zu lang.", nameof(lizenz));
        }
        // Valid names contain no comma, so the comma join below splits back into the same list in
        // Deute.
        if (lizenz.Merkmale.Count is 0 or > MaxMerkmale || !lizenz.Merkmale.All(Merkmal.IstGueltig))
        {
            throw new ArgumentException("Die Merkmale fehlen oder sind ungültig.", nameof(lizenz));
        }
        // A null Kennung skips this check; an empty one passes and is left out of the payload
        // below.
        if (lizenz.Kennung is { } kennungText && (kennungText.Length > MaxKennung
            || kennungText.Contains('\n') || kennungText.Contains('\r')))
        {
            throw new ArgumentException("Die Kennung ist zu lang.", nameof(lizenz));
        }

        var inhalt = new StringBuilder();
        // The holder is trimmed here, while the length check above ran on the untrimmed text.
        inhalt.Append("inhaber=").Append(lizenz.Inhaber.Trim()).Append('\n');
        inhalt.Append("merkmale=").Append(string.Join(',', lizenz.Merkmale)).Append('\n');
        // Invariant yyyy-MM-dd is the exact format Datum accepts when reading.
        inhalt.Append("ausgestellt=").Append(lizenz.Ausgestellt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n');
        if (lizenz.Bis is { } bis)
        {
            inhalt.Append("bis=").Append(bis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n');
        }
        if (lizenz.Hauptversion is { } version)
        {
            inhalt.Append("version=").Append(version.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        if (lizenz.Kennung is { Length: > 0 } kennung)
        {
            inhalt.Append("kennung=").Append(kennung).Append('\n');
        }

        // These bytes are what gets signed; Lies verifies the decoded bytes, not the base64 text.
        var text = Encoding.UTF8.GetBytes(inhalt.ToString());
        var signatur = Ed25519.Signiere(geheim, Signiert(text));
        return $"{Kopf}.{Base64Url(text)}.{Base64Url(signatur)}";
    }

    /// <summary>Prueft einen Schluessel. Schluesselfehler und Signaturfehler bleiben getrennt.</summary>
    public static Lizenzpruefung Lies(string? text, ReadOnlySpan<byte> oeffentlich, DateOnly heute,
                                      int hauptversion, out Lizenz? lizenz)
    {
        lizenz = null;
        // Null or oversized input is reported as Format before any parsing.
        if (text is null || text.Length > MaxLaenge)
        {
            return Lizenzpruefung.Format;
        }
        // Exactly three parts are needed; a text with only one dot yields two parts and Format.
        var teile = text.Trim().Split('.');
        if (teile.Length != 3 || teile[0] != Kopf)
        {
            return Lizenzpruefung.Format;
        }
        // An empty payload or a signature of the wrong length counts as a format error, so
        // Signatur is reserved for well-formed keys whose signature fails.
        if (Entschluessle(teile[1]) is not { Length: > 0 } inhalt
            || Entschluessle(teile[2]) is not { Length: Ed25519.GroesseSignatur } signatur)
        {
            return Lizenzpruefung.Format;
        }
        // Verification comes before Deute, so unsigned content is never interpreted.
        if (!Ed25519.Pruefe(oeffentlich, Signiert(inhalt), signatur))
        {
            return Lizenzpruefung.Signatur;
        }
        if (Deute(inhalt) is not { } daten)
        {
            // Signatur gilt, Inhalt nicht verstehbar: das DARF nicht als Ablauf erscheinen.
            return Lizenzpruefung.Format;
        }
        // The end date is inclusive: on that day the key is still valid, the next day gives
        // Abgelaufen.
        if (daten.Bis is { } bis && heute > bis)
        {
            return Lizenzpruefung.Abgelaufen;
        }
        // A key with version=3 is accepted for major version 3 and refused with Version for 4.
        if (daten.Hauptversion is { } erlaubt && hauptversion > erlaubt)
        {
            return Lizenzpruefung.Version;
        }
        // The out parameter is set only on success; every other return leaves the null from the
        // start.
        lizenz = daten;
        return Lizenzpruefung.Gueltig;
    }

    // --- Signaturbytes -------------------------------------------------------

    private static byte[] Signiert(byte[] inhalt)
    {
        // Copies the prefix and payload into a new array so both sides sign exactly the same
        // bytes.
        var kopf = "KUI1."u8.ToArray();
        var daten = new byte[kopf.Length + inhalt.Length];
        kopf.CopyTo(daten, 0);
        inhalt.CopyTo(daten, kopf.Length);
        return daten;
    }

    // --- Deutung -------------------------------------------------------------

    private static Lizenz? Deute(byte[] inhalt)
    {
        string text;
        try
        {
            // With throwing enabled, invalid UTF-8 raises an exception and yields null instead of
            // replacement characters.
            text = new UTF8Encoding(false, true).GetString(inhalt);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }

        string? inhaber = null;
        string? kennung = null;
        List<string>? merkmale = null;
        DateOnly? ausgestellt = null;
        DateOnly? bis = null;
        int? version = null;

        var zeilen = text.Split('\n');
        // A payload ending in a newline splits into one more part than it has lines, so 64 lines
        // give 65 parts and still pass.
        if (zeilen.Length > MaxZeilen + 1)
        {
            return null;
        }
        foreach (var zeile in zeilen)
        {
            // Removing a trailing carriage return lets CRLF line endings parse like LF.
            var satz = zeile.TrimEnd('\r');
            if (satz.Length == 0)
            {
                continue;
            }
            var trenner = satz.IndexOf('=');
            // No '=' gives -1 and an empty key gives 0; both reject the whole payload.
            if (trenner <= 0)
            {
                return null;
            }
            var schluessel = satz[..trenner];
            // Only the first '=' separates, so a value may itself contain '='.
            var wert = satz[(trenner + 1)..];

            // A repeated key overwrites the value read earlier.
            switch (schluessel)
            {
                case "inhaber":
                    if (wert.Trim() is not { Length: > 0 and <= MaxInhaber } angesetzt)
                    {
                        return null;
                    }
                    inhaber = angesetzt;
                    break;
                case "merkmale":
                    // Entries are trimmed and empty ones dropped, so "A, ,B" becomes A and B.
                    var reihe = wert.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (reihe.Length is 0 or > MaxMerkmale)
                    {
                        return null;
                    }
                    foreach (var m in reihe)
                    {
                        if (!Merkmal.IstGueltig(m))
                        {
                            return null;
                        }
                    }
                    merkmale = reihe.ToList();
                    break;
                case "ausgestellt":
                    if (Datum(wert) is not { } seit)
                    {
                        return null;
                    }
                    ausgestellt = seit;
                    break;
                case "bis":
                    if (Datum(wert) is not { } letztesDatum)
                    {
                        return null;
                    }
                    bis = letztesDatum;
                    break;
                case "version":
                    // NumberStyles.None allows no sign or whitespace, so "-1" or " 3" fail, and
                    // values must lie between 0 and 10000.
                    if (!int.TryParse(wert, NumberStyles.None, CultureInfo.InvariantCulture, out var erlaubt)
                        || erlaubt is < 0 or > 10_000)
                    {
                        return null;
                    }
                    version = erlaubt;
                    break;
                case "kennung":
                    // An empty value is accepted and stored as an empty Kennung.
                    if (wert.Length > MaxKennung)
                    {
                        return null;
                    }
                    kennung = wert;
                    break;
                // Unknown keys are still covered by the signature, they are just not read.
                default:
                    // Unbekannte Felder werden uebergangen; der Schluessel wird deshalb nicht abgelehnt.
                    break;
            }
        }

        // Holder, features and issue date are required; the end date, version and Kennung stay
        // optional.
        return inhaber is null || merkmale is null || ausgestellt is null
            ? null
            : new Lizenz(inhaber, merkmale, ausgestellt.Value, bis, version, kennung);
    }

    private static DateOnly? Datum(string wert) =>
        DateOnly.TryParseExact(wert, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var heute)
            ? heute
            : null;

    // --- base64url ----------------------------------------------------------

    private static string Base64Url(byte[] daten) =>
        Convert.ToBase64String(daten).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[]? Entschluessle(string text)
    {
        // Only the URL-safe alphabet is allowed; '=', '+' and '/' are rejected.
        if (text.Length == 0 || text.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
        {
            return null;
        }
        var umgestellt = text.Replace('-', '+').Replace('_', '/');
        // A length with remainder 1 can never be valid base64; the appended "!" forces a
        // FormatException and so null, while remainder 2 gets "==" and remainder 3 gets "=".
        umgestellt += (umgestellt.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            0 => "",
            _ => "!",
        };
        try
        {
            return Convert.FromBase64String(umgestellt);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
