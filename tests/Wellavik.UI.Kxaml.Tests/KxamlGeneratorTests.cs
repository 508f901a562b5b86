using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Wellavik.UI.Kxaml;
using Xunit;

namespace Wellavik.UI.Kxaml.Tests;

/// <summary>Der KXAML-Generator im C#-Übersetzer: Seite → Klasse, Einstieg, Meldungen.</summary>
public class KxamlGeneratorTests
{
	// Stand-in für die wenigen Typen von Wellavik.UI, die der erzeugte Code nennt (das Framework wird hier nicht übersetzt).
	private const string Rahmenwerk = """
		using System;
		using System.Collections.Generic;
		namespace Wellavik.UI
		{
			public sealed class WellavikProperty<T> { }
			public sealed class RessourcenSchluessel<T> { public RessourcenSchluessel(string name) { } }
			public class WellavikObject
			{
				public void SetValue<T>(WellavikProperty<T> eigenschaft, T wert) { }
				public void SetBinding<TQ, TW>(WellavikProperty<TW> eigenschaft, Bindung.Binding<TQ, TW> bindung) { }
			}
			public class ResourceDictionary : WellavikObject { public void Setze<T>(RessourcenSchluessel<T> schluessel, T wert) { } }
			public readonly struct Thickness { public Thickness(double a) { } public Thickness(double l, double o, double r, double u) { } }
			public class UIElement : WellavikObject
			{
				public void AddHandler<TArgs>(Ereignisse.RoutedEvent<TArgs> e, Ereignisse.RoutedEventHandler<TArgs> h) where TArgs : Ereignisse.RoutedEventArgs { }
			}
			public class FrameworkElement : UIElement
			{
				public string Name { get; set; } = "";
				public ResourceDictionary Resources { get; } = new();
				public double Width { get; set; }
				public Thickness Margin { get; set; }
			}
		}
		namespace Wellavik.UI.Ereignisse
		{
			public class RoutedEventArgs { }
			public sealed class RoutedEvent<TArgs> where TArgs : RoutedEventArgs { }
			public delegate void RoutedEventHandler<in TArgs>(object sender, TArgs e) where TArgs : RoutedEventArgs;
		}
		namespace Wellavik.UI.Markup
		{
			public sealed class ContentPropertyAttribute(string name) : Attribute { }
			public static class KxamlHilfen { public static Media.PathGeometry Geometrie(string daten) => new(); }
		}
		namespace Wellavik.UI.Media
		{
			public readonly struct Color { public static Color FromArgb(byte a, byte r, byte g, byte b) => default; }
			public abstract class Brush { }
			public sealed class SolidColorBrush(Color farbe) : Brush { }
			public sealed class PathGeometry { }
		}
		namespace Wellavik.UI.Bindung
		{
			public enum BindingMode { OneWay, TwoWay, OneTime, OneWayToSource }
			public interface IBindingPath<TQ, TW> { }
			public static class BindingPath
			{
				public static IBindingPath<TQ, TW> Stufe<TQ, TW>(string name, Func<TQ, TW> lies, Action<TQ, TW>? schreib = null) => null!;
			}
			public sealed class Binding<TQ, TW>(IBindingPath<TQ, TW> pfad) { public BindingMode Mode { get; set; } }
		}
		namespace Wellavik.UI.Layout
		{
			public enum Orientation { Horizontal, Vertical }
			public readonly struct GridLength
			{
				public static GridLength Auto => default;
				public static GridLength Star(double g) => default;
				public static GridLength Pixel(double p) => default;
			}
			public class ColumnDefinition : WellavikObject { public GridLength Width { get; set; } }
			[Markup.ContentProperty("Children")]
			public class StackPanel : FrameworkElement
			{
				public Orientation Orientation { get; set; }
				public List<UIElement> Children { get; } = new();
				public List<ColumnDefinition> ColumnDefinitions { get; } = new();
			}
		}
		namespace Wellavik.UI.Controls
		{
			[Markup.ContentProperty("Content")]
			public class UserControl : FrameworkElement { public object? Content { get; set; } }
			public class TextBlock : FrameworkElement
			{
				public static readonly WellavikProperty<string> TextProperty = new();
				public string Text { get; set; } = "";
				public Media.Brush? Foreground { get; set; }
				public int FontWeight { get; set; }
			}
			public class Button : FrameworkElement
			{
				public static readonly Ereignisse.RoutedEvent<Ereignisse.RoutedEventArgs> ClickEvent = new();
				public object? Content { get; set; }
			}
			public class Uhr : FrameworkElement { public TimeSpan Intervall { get; set; } public DateTime? Start { get; set; } }
		}
		namespace Wellavik.UI.Shapes
		{
			public class Path : FrameworkElement { public Media.PathGeometry? Data { get; set; } }
		}
		""";

	private const string CodeBehind = """
		namespace Demo
		{
			public class HauptModell { public string Titel { get; set; } = ""; }
			public partial class HauptSeite
			{
				public HauptSeite() { InitializeComponent(); }
				private void OnOk(object s, Wellavik.UI.Ereignisse.RoutedEventArgs e) { }
			}
		}
		""";

	[Fact]
	public void Seite_wird_zur_Klasse_die_ihren_Baum_baut()
	{
		const string seite = """
			<UserControl x:Class="Demo.HauptSeite"
			             xmlns="https://ui.wellavik.org/kxaml"
			             xmlns:x="https://ui.wellavik.org/kxaml/x"
			             xmlns:vm="using:Demo"
			             xmlns:sys="using:System"
			             x:DataType="vm:HauptModell">
			  <UserControl.Resources>
			    <sys:String x:Key="Gruss">Hallo Welt</sys:String>
			  </UserControl.Resources>
			  <StackPanel Orientation="Vertical" Margin="4,8,4,8">
			    <StackPanel.ColumnDefinitions>
			      <ColumnDefinition Width="2*" />
			    </StackPanel.ColumnDefinitions>
			    <TextBlock x:Name="Titel" Text="{Binding Titel}" Foreground="CornflowerBlue" FontWeight="Bold" />
			    <TextBlock Text="{StaticResource Gruss}" Foreground="#80FF0000" />
			    <Button Content="OK" Width="120" Click="OnOk" />
			    <Uhr Intervall="0:0:1.5" Start="2024-02-29T12:30" />
			    <Path Data="M 0 0 L 10 10 Z" />
			  </StackPanel>
			</UserControl>
			""";

		var (ergebnis, meldungen, baum) = Lauf(OutputKind.DynamicallyLinkedLibrary, [Rahmenwerk, CodeBehind], ("HauptSeite.kxaml", seite));

		Assert.Empty(meldungen);
		Assert.Empty(ergebnis.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
		string code = Assert.Single(baum, t => t.FilePath.EndsWith(".g.cs") && t.FilePath.Contains("HauptSeite.kxaml")).ToString();
		Assert.Contains("internal global::Wellavik.UI.Controls.TextBlock Titel = default!;", code);
		Assert.Contains("global::Wellavik.UI.Media.Color.FromArgb(0xFF, 0x64, 0x95, 0xED)", code);
		Assert.Contains("global::Wellavik.UI.Media.Color.FromArgb(0x80, 0xFF, 0x00, 0x00)", code);
		Assert.Contains(".FontWeight = (int)700;", code);
		Assert.Contains("new global::Wellavik.UI.Thickness(4.0, 8.0, 4.0, 8.0)", code);
		Assert.Contains("global::Wellavik.UI.Layout.GridLength.Star(2.0)", code);
		Assert.Contains("global::System.TimeSpan.FromTicks(15000000L)", code);
		Assert.Contains("new global::System.DateTime(2024, 2, 29, 12, 30, 0)", code);
		Assert.Contains("KxamlHilfen.Geometrie(\"M 0 0 L 10 10 Z\")", code);
		Assert.Contains(".AddHandler(global::Wellavik.UI.Controls.Button.ClickEvent, new global::Wellavik.UI.Ereignisse.RoutedEventHandler<global::Wellavik.UI.Ereignisse.RoutedEventArgs>(this.OnOk));", code);
	}

	[Fact]
	public void Einstieg_entsteht_nur_fuer_genau_eine_App_Klasse_ohne_eigenes_Main()
	{
		const string app = """
			namespace Wellavik.UI.App
			{
				public abstract class WellavikAnwendung { }
				public static class WellavikApp { public static int Starte(WellavikAnwendung anwendung) => 0; }
			}
			""";

		var (ergebnis, meldungen, baum) = Lauf(OutputKind.ConsoleApplication, [app, "namespace Demo { public sealed class MeineApp : Wellavik.UI.App.WellavikAnwendung { } }"]);
		Assert.Empty(meldungen);
		Assert.Contains(baum, t => t.FilePath.EndsWith("Wellavik.UI.Einstieg.g.cs") && t.ToString().Contains("WellavikApp.Starte(new global::Demo.MeineApp())"));
		Assert.Empty(ergebnis.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));

		(_, meldungen, baum) = Lauf(OutputKind.ConsoleApplication, [app, "namespace Demo { public sealed class MeineApp : Wellavik.UI.App.WellavikAnwendung { } static class P { static void Main() { } } }"]);
		Assert.Empty(meldungen);
		Assert.DoesNotContain(baum, t => t.FilePath.EndsWith("Wellavik.UI.Einstieg.g.cs"));

		(_, meldungen, baum) = Lauf(OutputKind.ConsoleApplication, [app, "namespace Demo { class A : Wellavik.UI.App.WellavikAnwendung { } class B : Wellavik.UI.App.WellavikAnwendung { } }"]);
		Assert.Equal("KX0900", Assert.Single(meldungen).Id);
		Assert.DoesNotContain(baum, t => t.FilePath.EndsWith("Wellavik.UI.Einstieg.g.cs"));

		(_, meldungen, _) = Lauf(OutputKind.ConsoleApplication, [app, "namespace Demo { class A : Wellavik.UI.App.WellavikAnwendung { private A() { } } }"]);
		Assert.Equal("KX0901", Assert.Single(meldungen).Id);
	}

	[Fact]
	public void Fehler_im_Kxaml_werden_als_KX_Meldung_an_der_Stelle_gemeldet()
	{
		const string kopf = """
			<UserControl x:Class="Demo.HauptSeite" xmlns="https://ui.wellavik.org/kxaml" xmlns:x="https://ui.wellavik.org/kxaml/x">
			""";

		var (_, meldungen, _) = Lauf(OutputKind.DynamicallyLinkedLibrary, [Rahmenwerk, CodeBehind],
			("Kaputt.kxaml", kopf + "\n  <StackPanel>\n</UserControl>"),
			("Unbekannt.kxaml", kopf + "\n  <Knopf />\n</UserControl>"),
			("Eigenschaft.kxaml", kopf.Replace("Demo.HauptSeite", "Demo.Zwei") + "\n  <Button Farbe=\"Rot\" />\n</UserControl>"),
			("Farbe.kxaml", kopf.Replace("Demo.HauptSeite", "Demo.Drei") + "\n  <TextBlock Foreground=\"Rotblau\" />\n</UserControl>"));

		Assert.DoesNotContain(meldungen, m => m.Id == "KX0001");
		AssertMeldung(meldungen, "Kaputt.kxaml", "KX0002", 3, 3);
		AssertMeldung(meldungen, "Unbekannt.kxaml", "KX0102", 2, 4);
		AssertMeldung(meldungen, "Eigenschaft.kxaml", "KX0200", 2, 11);
		AssertMeldung(meldungen, "Farbe.kxaml", "KX0300", 2, 26);
	}

	[Fact]
	public void Ein_einziger_Eintrag_kommt_in_eine_setzbare_Sammlung()
	{
		const string liste = """
			namespace Demo
			{
				public class Liste : Wellavik.UI.FrameworkElement
				{
					public System.Collections.Generic.List<Wellavik.UI.Layout.ColumnDefinition> Spalten { get; set; } = new();
				}
			}
			""";
		const string seite = """
			<UserControl x:Class="Demo.HauptSeite" xmlns="https://ui.wellavik.org/kxaml" xmlns:x="https://ui.wellavik.org/kxaml/x" xmlns:d="using:Demo">
			  <d:Liste><d:Liste.Spalten><ColumnDefinition Width="2*" /></d:Liste.Spalten></d:Liste>
			</UserControl>
			""";

		var (ergebnis, meldungen, baum) = Lauf(OutputKind.DynamicallyLinkedLibrary, [Rahmenwerk, CodeBehind, liste], ("HauptSeite.kxaml", seite));

		Assert.Empty(meldungen);
		Assert.Empty(ergebnis.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
		Assert.Contains(".Spalten.Add(", Assert.Single(baum, t => t.FilePath.EndsWith(".g.cs") && t.FilePath.Contains("HauptSeite.kxaml")).ToString());
	}

	private static void AssertMeldung(ImmutableArray<Diagnostic> meldungen, string datei, string id, int zeile, int spalte)
	{
		Diagnostic meldung = Assert.Single(meldungen, m => m.Location.GetLineSpan().Path.EndsWith(datei));
		Assert.Equal(id, meldung.Id);
		Assert.Equal((zeile - 1, spalte - 1), (meldung.Location.GetLineSpan().StartLinePosition.Line, meldung.Location.GetLineSpan().StartLinePosition.Character));
	}

	/// <summary>Lässt den Generator über die Quellen und KXAML-Dateien laufen: die übersetzte Compilation, seine Meldungen und die erzeugten Bäume.</summary>
	private static (Compilation Ergebnis, ImmutableArray<Diagnostic> Meldungen, ImmutableArray<SyntaxTree> Baeume) Lauf(
		OutputKind art, string[] quellen, params (string Name, string Text)[] dateien)
	{
		var verweise = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
			.Select(p => MetadataReference.CreateFromFile(p));
		var optionen = new CSharpParseOptions(LanguageVersion.Latest);
		var compilation = CSharpCompilation.Create("Demo", quellen.Select(q => CSharpSyntaxTree.ParseText(q, optionen)), verweise,
			new CSharpCompilationOptions(art, nullableContextOptions: NullableContextOptions.Enable));
		GeneratorDriver treiber = CSharpGeneratorDriver.Create(
			[new KxamlGenerator().AsSourceGenerator()],
			dateien.Select(d => (AdditionalText)new Zusatzdatei("/projekt/" + d.Name, d.Text)),
			optionen);
		treiber = treiber.RunGeneratorsAndUpdateCompilation(compilation, out Compilation ergebnis, out ImmutableArray<Diagnostic> meldungen);
		Assert.All(treiber.GetRunResult().Results, r => Assert.Null(r.Exception));
		return (ergebnis, meldungen, treiber.GetRunResult().GeneratedTrees);
	}

	private sealed class Zusatzdatei(string pfad, string text) : AdditionalText
	{
		public override string Path => pfad;

		public override SourceText GetText(CancellationToken cancellationToken = default) => SourceText.From(text);
	}
}
