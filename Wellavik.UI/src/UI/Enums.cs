namespace Wellavik.UI
{
    /// <summary>
    /// Die Leserichtung der Anwendung.
    /// </summary>
    public enum Anwendungsrichtung : byte
    {
        Automatisch = 0,
        LeftToRight = 1,
        RightToLeft = 2,
    }

    /// <summary>
    /// Die Designsprache, nach der die Steuerelemente aussehen.
    /// </summary>
    public enum Designsprache : byte
    {
        Eigen = 0,
        Fluent = 1,
        Adwaita = 2,
        Breeze = 3,
        MacOS = 4,
        Material = 5,
        IOS = 6,
        HoherKontrast = 7,
    }

    public enum FlowDirection : byte
    {
        LeftToRight = 0,
        RightToLeft = 1,
        MatchParent = 2,
    }

    public enum HorizontalAlignment : byte
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Stretch = 3,
    }

    public enum RightToLeft : byte
    {
        No = 0,
        Yes = 1,
        Inherit = 2,
    }

    public enum VerticalAlignment : byte
    {
        Top = 0,
        Center = 1,
        Bottom = 2,
        Stretch = 3,
    }

    public enum Visibility : byte
    {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2,
    }

    /// <summary>
    /// Die Stufen, auf denen ein Eigenschaftswert gesetzt sein kann, von der schwächsten zur stärksten.
    /// </summary>
    public enum Vorrang : byte
    {
        Geerbt = 1,
        Theme = 2,
        Style = 3,
        Trigger = 4,
        Animation = 5,
        Lokal = 6,

        // Die Namen, unter denen die Steuerelemente dieselben Stufen setzen.
        Vorgabe = Theme, Standard = Theme, Klassenvorgabe = Theme, System = Theme, Feststellung = Theme, Festlegung = Theme,
        Stil = Style, Implizit = Style, Vorlage = Style,
        Geste = Animation,
        Benutzer = Lokal, RangObenHoechste = Lokal,
    }
}
