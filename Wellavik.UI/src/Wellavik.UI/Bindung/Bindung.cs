namespace Wellavik.UI.Bindung;

/// <summary>Richtung der Anbindung.</summary>
public enum BindingMode : byte
{
    /// <summary>Die Quelle wird aufs Ziel gespiegelt.</summary>
    OneWay,

    /// <summary>Quelle und Ziel folgen beide einander.</summary>
    TwoWay,

    /// <summary>Die Quelle wird einmalig aufs Ziel uebernommen.</summary>
    OneTime,

    /// <summary>Das Ziel wird auf die Quelle geschrieben.</summary>
    OneWayToSource
}

/// <summary>Auskunft über eine Bindung.</summary>
internal interface IBindungInfo
{
    /// <summary>Der Anbindungsmodus.</summary>
    BindingMode Modus { get; }

    /// <summary>Ob die Quelle gesetzt ist.</summary>
    bool HatQuelle { get; }

    /// <summary>Der Pfadtext.</summary>
    string PfadText { get; }

    /// <summary>Ob ein Fallback gesetzt ist.</summary>
    bool HatFallback { get; }

    /// <summary>Ob ein Ersatzwert für null gesetzt ist.</summary>
    bool HatTargetNull { get; }

    /// <summary>Ob ein Prüfer gesetzt ist.</summary>
    bool HatValidierung { get; }
}


/// <summary>Schnittstelle derer mit umhängbarem Pfad.</summary>
internal interface IUmhaengbarerPfad
{
    /// <summary>Erzeugt ein neues leeres Abo.</summary>
    IUmhaengbaresAbo NeuesAbo(System.Action geaendert);

    /// <summary>Erzeugt ein neues leeres Restabo.</summary>
    IUmhaengbaresAbo NeuesRestAbo(System.Action geaendert);
}


/// <summary>Schnittstelle des Abonnements.</summary>
internal interface IUmhaengbaresAbo : System.IDisposable
{
    /// <summary>Verdrahtet das Abonnement neu an der Quelle.</summary>
    void Haenge(object quelle);
}


/// <summary>Schnittstelle der Vorfahrenbindung.</summary>
internal interface IVorfahrBindung
{
    /// <summary>Sucht den Partner neu.</summary>
    void SucheNeu();

    /// <summary>Ob die Bindung beendet ist.</summary>
    bool Beendet { get; }
}


/// <summary>Schnittstelle eines Pfades.</summary>
internal interface IPfadText
{
    /// <summary>Der Pfadtext.</summary>
    string PfadText { get; }
}
