/*
 * Contracts through which controls reach host services: file pickers, printing, tray icons, the
 * menu bar, a colour picker, and embedded native web and media views. Boolean Kann and Hat
 * properties sit beside the members they name, and most actions are async and take an optional
 * CancellationToken. Embedded views come from IHostSystemansichten.Erzeuge, chosen by
 * Systemansichtsart, and are placed through SetzeLage. Both view interfaces are disposable.
 */
using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Dienste;

/// <summary>Dateiauswahl des Hosts.</summary>
public interface IDateiauswahl
{
    bool KannOeffnen { get; }
    bool KannSpeichern { get; }
    bool KannOrdnerWaehlen { get; }
    Task<IReadOnlyList<Datei>> OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch = default);
    Task<Datei> SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch = default);
    /// <summary>
    /// Returns a list, so one call can yield several folders.
    /// </summary>
    Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch = default);
}

/// <summary>Druckdienst des Hosts.</summary>
public interface IDruckdienst
{
    bool KannDrucken { get; }
    Task<bool> DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch = default);
}

/// <summary>Erzeugt eingebettete Systemansichten des Hosts.</summary>
public interface IHostSystemansichten
{
    /// <summary>
    /// Returns only the shared ISystemansicht type, so using web or media members needs a cast to
    /// IWebAnsicht or IMedienAnsicht.
    /// </summary>
    ISystemansicht Erzeuge(Systemansichtsart art);
}

/// <summary>Eingebettete Systemansicht zur Medienwiedergabe.</summary>
public interface IMedienAnsicht : ISystemansicht, IDisposable
{
    void Oeffne(Uri quelle);
    void Spiele();
    void Pausiere();
    void Stoppe();
    bool Spielt { get; }
    TimeSpan Position { get; set; }
    /// <summary>
    /// Nullable, so the contract lets a view report no duration at all.
    /// </summary>
    TimeSpan? Dauer { get; }
    /// <summary>
    /// Set-only like the four properties below it, so volume, mute, tempo, loop and fill cannot be
    /// read back through this contract.
    /// </summary>
    double Lautstaerke { set; }
    bool Stumm { set; }
    double Tempo { set; }
    bool Schleife { set; }
    Medienfuellung Fuellung { set; }
    void Pruefe();
    event Action Geoeffnet;
    event Action Ende;
    event Action<string> Fehler;
}

/// <summary>Menüleiste des Hosts.</summary>
public interface IMenueleiste
{
    bool HatSystemleiste { get; }
    void SetzeMenue(Menu menue);
}

/// <summary>Farbpipette des Hosts.</summary>
public interface IPipette
{
    bool KannWaehlen { get; }
    Task<Color?> WaehleAsync(CancellationToken abbruch = default);
}

/// <summary>Eingebettete Ansicht des Betriebssystems.</summary>
public interface ISystemansicht : IDisposable
{
    /// <summary>
    /// Takes the full placement, a separate visible rectangle and a flag to show or hide the view.
    /// </summary>
    void SetzeLage(Rect lage, Rect sichtbar, bool zeigen);
}

/// <summary>Symbole im Infobereich der Taskleiste.</summary>
public interface ITaskleistendienst
{
    bool KannSymbole { get; }
    void Zeige(TrayIcon symbol);
    void Entferne(TrayIcon symbol);
}

/// <summary>Eingebettete Systemansicht für Webinhalte.</summary>
public interface IWebAnsicht : ISystemansicht, IDisposable
{
    Uri Adresse { get; }
    string Titel { get; }
    bool KannZurueck { get; }
    bool KannVor { get; }
    void Navigiere(Uri ziel);
    void ZeigeHtml(string html);
    void Zurueck();
    void Vor();
    void Neuladen();
    void Stopp();
    Task<string> FuehreSkriptAus(string skript);
    void SendeNachricht(string nachricht);
    event Action<WebNavigationArgs> Navigiert;
    event Action<Uri, bool> Geladen;
    event Action<string> NachrichtEmpfangen;
}

/// <summary>Füllung des Bildes einer Medienansicht.</summary>
public enum Medienfuellung : byte
{
    Uniform,
    UniformToFill,
    Fill,
    None,
}

/// <summary>Art einer eingebetteten Systemansicht.</summary>
public enum Systemansichtsart : byte
{
    Web,
    Medien,
}
