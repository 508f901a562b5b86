using Wellavik.UI.Controls;
using Wellavik.UI.Lizenzierung;
using Xunit;

namespace Wellavik.UI.Tests;

/// <summary>Die Lizenzprüfung. Die Tests signieren mit einem eigenen Schlüsselpaar und geben dessen
/// öffentliche Hälfte nur über <see cref="WellavikLizenz.Setze"/> weiter.</summary>
public class LizenzTests
{
  private const string Andocken = "Steuerelemente.Andocken.DockManager";

  [Fact]
  public void Registriere_lehnt_kaputten_falsch_signierten_und_abgelaufenen_Schluessel_ab()
  {
    byte[] geheim = Ed25519.NeuerGeheimerSchluessel();
    WellavikLizenz.Setze(WellavikAusgabe.Lizenziert, Ed25519.OeffentlicherSchluessel(geheim));
    try
    {
      DateOnly heute = DateOnly.FromDateTime(DateTime.UtcNow);
      var lizenz = new Lizenz("Prüfer", ["Steuerelemente.Andocken"], heute.AddDays(-30));

      Assert.Equal(Lizenzpruefung.Format, WellavikLizenz.Registriere("KUI1.kein.schluessel!"));
      Assert.Equal(Lizenzpruefung.Signatur,
        WellavikLizenz.Registriere(Lizenzschluessel.Erzeuge(lizenz, Ed25519.NeuerGeheimerSchluessel())));
      Assert.Equal(Lizenzpruefung.Abgelaufen,
        WellavikLizenz.Registriere(Lizenzschluessel.Erzeuge(lizenz with { Bis = heute.AddDays(-1) }, geheim)));
      Assert.Empty(WellavikLizenz.Lizenzen);

      Assert.Equal(Lizenzpruefung.Gueltig, WellavikLizenz.Registriere(Lizenzschluessel.Erzeuge(lizenz, geheim)));
      Assert.Single(WellavikLizenz.Lizenzen);
    }
    finally
    {
      WellavikLizenz.Zuruecksetzen();
    }
  }

  [Fact]
  public void Freie_Ausgabe_prueft_kein_Element()
  {
    var gemeldet = new List<string>();
    Action<string> melde = gemeldet.Add;
    WellavikLizenz.Fehlt += melde;
    try
    {
      foreach ((string _, Type? typ) in Lizenzkatalog.Alle)
      {
        if (typ is not null) Assert.Null(Lizenzwaechter.Pruefe(typ));
      }
      _ = new DockManager();
      Assert.Empty(gemeldet);
    }
    finally
    {
      WellavikLizenz.Fehlt -= melde;
    }
  }

  [Fact]
  public void Lizenzierte_Ausgabe_meldet_fehlendes_Merkmal_einmal_und_wirft_bei_Ausnahme()
  {
    var gemeldet = new List<string>();
    Action<string> melde = gemeldet.Add;
    byte[] geheim = Ed25519.NeuerGeheimerSchluessel();
    WellavikLizenz.Setze(WellavikAusgabe.Lizenziert, Ed25519.OeffentlicherSchluessel(geheim));
    WellavikLizenz.Fehlt += melde;
    try
    {
      _ = new DockManager();
      _ = new DockManager();
      Assert.Equal([Andocken], gemeldet);

      WellavikLizenz.Verhalten = Lizenzverhalten.Ausnahme;
      Assert.Equal(Andocken, Assert.Throws<LizenzException>(() => new DockManager()).Merkmal);

      var lizenz = new Lizenz("Prüfer", ["Steuerelemente.Andocken"], DateOnly.FromDateTime(DateTime.UtcNow));
      Assert.Equal(Lizenzpruefung.Gueltig, WellavikLizenz.Registriere(Lizenzschluessel.Erzeuge(lizenz, geheim)));
      _ = new DockManager();
    }
    finally
    {
      WellavikLizenz.Fehlt -= melde;
      WellavikLizenz.Zuruecksetzen();
    }
  }
}
