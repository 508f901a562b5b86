using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Kopf eines <see cref="DockTabGroup"/>-Reiters: gewählte/hovernde Fläche, Titel und – nur in
/// Dokument-Gruppen – der eigene Schließen-Knopf. Mittelklick schließt den Inhalt, Linksklick
/// wählt ihn und beginnt über den <see cref="DockManager"/> das Ziehen.
/// </summary>
public sealed class DockTabHeader : ButtonBase
{
  public static readonly WellavikProperty<bool> IsSelectedProperty =
    WellavikProperty.Register<DockTabHeader, bool>(nameof(IsSelected));

  /// <summary>
  /// Fully transparent (alpha 0). All headers share it as both the unselected background and the
  /// unselected border.
  /// </summary>
  private static readonly SolidColorBrush Durchsichtig = new(Color.FromArgb(0, 0, 0, 0));

  private Button? _zu;
  private TextBlock? _text;

  internal DockTabHeader(DockTabGroup gruppe, DockContent inhalt)
  {
    Gruppe = gruppe;
    Inhalt = inhalt;
    Automation.Rolle = AutomationRolle.Registerkarte;
  }

  internal DockTabGroup Gruppe { get; }

  public DockContent Inhalt { get; }

  public bool IsSelected
  {
    get => GetValue(IsSelectedProperty);
    internal set => SetValue(IsSelectedProperty, value);
  }

  /// <summary>
  /// Der Schließen-Knopf des Kopfs; nur in Dokument-Gruppen und nur bei schließbarem Inhalt
  /// sichtbar.
  /// </summary>
  public Button? CloseButton => _zu;

  private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DockTabHeader>((_, k) =>
  {
    var zu = k.Teil("PART_Schliessen", new DockSymbolKnopf(Symbole.Schliessen, "Schliessen")
    {
      Padding = new(4), Margin = new(6, 0, 0, 0)
    });
    DockPanel.SetDock(zu, Dock.Right);
    var text = k.Teil("PART_Text", new TextBlock { VerticalAlignment = VerticalAlignment.Center });

    // Gewählter Reiter bekommt eine weitere, klar abgehobene Fläche; hovernd eine ganz dezente.
    var rand = new Border
    {
      Padding = new(10, 4, 6, 4),
      Child = new DockPanel { Children = { zu, text } }
    };
    // If the theme lacks AndockReiterGewaehlt, a selected tab falls back to Flaeche. The value is
    // recomputed whenever IsSelected or IsPointerOver changes.
    k.Binde(rand, Border.BackgroundProperty, _ => _ is DockTabHeader { IsSelected: true }
                                                     ? _.FindResource<Brush>(ThemeFarben.AndockReiterGewaehlt)
                                                       ?? _.FindResource<Brush>(ThemeFarben.Flaeche)
                                           : _.IsPointerOver
                                             ? _.FindResource<Brush>(ThemeFarben.FlaecheUeber)
                                             : Durchsichtig,
          null, IsSelectedProperty, IsPointerOverProperty);

    // Gewählter Reiter trägt einen betonten Rand in der Akzentfarbe; sonst keinen.
    k.Binde(rand, Border.BorderBrushProperty, _ => _ is DockTabHeader { IsSelected: true }
                                                     ? _.FindResource<Brush>(ThemeFarben.Akzent)
                                                     : Durchsichtig,
          null, IsSelectedProperty);

    // Reiter einer Dokument-Gruppe tragen die Linie oben, alle anderen unten.
    k.Binde(rand, Border.BorderThicknessProperty, _ =>
    {
      // Falls back to 2.0 if the theme has no value. A document group then gets Thickness(0, 2, 0,
      // 0) and any other group gets Thickness(0, 0, 0, 2).
      var linie = _.FindResource(ThemeMasse.AndockLinie, 2.0);
      return _ is DockTabHeader { Gruppe.IsDocumentGroup: false }
               ? new Thickness(0, 0, 0, linie)
               : new Thickness(0, linie, 0, 0);
    });

    // Only document-group tabs get the theme's radius. Every other tab keeps the default, square
    // corners.
    k.Binde(rand, Border.CornerRadiusProperty, _ =>
            _ is DockTabHeader { Gruppe.IsDocumentGroup: true }
              ? _.FindResource(ThemeMasse.AndockReiterRadius, default(CornerRadius))
              : default);

    return rand;
  });

  protected override ControlTemplate StandardVorlage => Standard;

  protected override AutomationPeer OnCreateAutomationPeer() => new DockTabHeaderAutomationPeer(this);

  static DockTabHeader()
  {
    // Click fires on the press rather than on release, so OnClick and its selection run as soon as
    // the button goes down.
    ClickModeProperty.OverrideMetadata(typeof(DockTabHeader), ClickMode.Press);
    EventManager.RegisterClassHandler<PointerEventArgs>(
          typeof(DockTabHeader), PointerPressedEvent, (s, e) =>
          {
            var header = (DockTabHeader)s;
            // Mittelklick schließt den Inhalt direkt.
            if (e is { GeaenderteTaste: ZeigerTasten.Mitte })
            {
              e.Handled = true;
              header.Inhalt.Close();
              return;
            }

            if (e is { GeaenderteTaste: ZeigerTasten.Links })
            {
              e.Handled = true;
              header.Gruppe.SelectedContent = header.Inhalt;
              // Without a DockManager the tab is still selected, but the choice is not reported
              // and no drag begins.
              var manager = DockManager.Von(header.Gruppe);
              manager?.ReiterGewaehlt(header.Inhalt);
              manager?.BeginneZiehen(header.Inhalt, e);
            }
          });
  }

  /// <summary>
  /// Wählt diesen Reiter: zeigt seinen Inhalt und meldet die Wahl dem <see cref="DockManager"/>.
  /// </summary>
  internal void Waehle()
  {
    Gruppe.SelectedContent = Inhalt;
    DockManager.Von(Gruppe)?.ReiterGewaehlt(Inhalt);
  }

  protected override void OnApplyTemplate()
  {
    // Vorlagenwechsel hängt die alten Teile ab – sonst hinge der Reiter noch am alten
    // Schließen-Knopf.
    if (_zu != null) _zu.Click -= Schliessen;

    _zu = GetTemplateChild<Button>("PART_Schliessen");
    _text = GetTemplateChild<TextBlock>("PART_Text");
    if (_zu != null) _zu.Click += Schliessen;

    // Runs after the new parts are wired, so the new text and close button get the title and
    // names.
    Aktualisiere();
  }

  protected override void OnClick()
  {
    base.OnClick();
    Waehle();
  }

  internal void Aktualisiere()
  {
    if (_text is not null) _text.Text = Inhalt.Title;
    Automation.Name = Inhalt.Title;
    if (_zu is var knopf && knopf != null)
    {
      // Each close button gets a name that includes its tab's title, so automation can tell the
      // buttons apart.
      knopf.Automation.Name = DockFarben.Name(Standardtext.InhaltSchliessen, Inhalt.Title);
    }

    // Collapsed rather than hidden, so a tab without a close button takes no extra width.
    if (_zu != null)
      _zu.Visibility = Gruppe.IsDocumentGroup && Inhalt.CanClose
                         ? Visibility.Visible
                         : Visibility.Collapsed;
  }

  private void Schliessen(object sender, RoutedEventArgs e)
  {
    // Der Klick wird nicht zum Reiter durchgereicht; der Inhalt wird geschlossen.
    e.Handled = true;
    Inhalt.Close();
  }
}
