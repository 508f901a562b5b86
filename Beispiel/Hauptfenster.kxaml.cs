using Wellavik.UI.Controls;
using Wellavik.UI.Ereignisse;

namespace Beispiel;

/// <summary>Das Hauptfenster aus <c>Hauptfenster.kxaml</c>.</summary>
public partial class Hauptfenster : Window
{
	public Hauptfenster() => InitializeComponent();

	private void OnKlick(object sender, RoutedEventArgs e) => ((Zaehler)DataContext!).Erhoehe();
}
