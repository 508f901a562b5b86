/*
 * Turns every .kxaml additional file into generated C# source through an incremental pipeline.
 * Each file is parsed into a document. A per-document dictionary is built against the compilation.
 * Each document is then paired with all collected dictionaries to choose its dependencies, and
 * translated with the compilation. All results are emitted together with their diagnostics.
 * License, font and entry files are registered by their own helpers.
 */
using System.Collections.Generic; using System.Globalization; using System.Text; using Microsoft.CodeAnalysis; using Microsoft.CodeAnalysis.Text;
namespace Wellavik.UI.Kxaml { /// <summary>
	/// Der KXAML-Generator.
	/// Alle *.kxaml-Zusatzdateien des Projekts werden gelesen und zu C#-Quelltext übersetzt;
	/// daneben werden Lizenz-, Schrift- und Einstiegsdateien angemeldet.
	/// </summary>
	[Microsoft.CodeAnalysis.Generator(LanguageNames.CSharp)]
	public sealed class KxamlGenerator : IIncrementalGenerator
	  {
	    /// <summary>
	    /// Step names passed to WithTrackingName, so each pipeline stage can be found in the
	    /// generator driver's tracked step results.
	    /// </summary>
	    public const string SchrittLesen = "KxamlLesen";
	    public const string SchrittUebersetzen = "KxamlUebersetzen";
	    public const string SchrittWoerterbuch = "KxamlWoerterbuch";
	    public const string SchrittAbhaengigkeiten = "KxamlAbhaengigkeiten";
	    public void Initialize(IncrementalGeneratorInitializationContext context)
	      { var dokumente = context.AdditionalTextsProvider
	          .Where(static t => t.Path.EndsWith(".kxaml", System.StringComparison.OrdinalIgnoreCase))
	          .Select(static (t, ct) => KxamlLeser.Lies(t.Path, t.GetText(ct)?.ToString()))
	          .WithTrackingName(SchrittLesen);
	        var woerterbuecher = dokumente.Combine(context.CompilationProvider)
	          .Select(static (paar, ct) => Uebersetzer.Woerterbuch(paar.Left, paar.Right, ct))
	          .WithTrackingName(SchrittWoerterbuch);
	        // Every document is combined with the whole collected set of dictionaries, so a change
	        // to any one dictionary re-runs dependency selection for all documents.
	        var alle = dokumente.Combine(woerterbuecher.Collect())
	          .Select(static (paar, _) => Abhaengigkeiten.Waehle(paar.Left, paar.Right))
	          .WithTrackingName(SchrittAbhaengigkeiten);
	        var ausgabe = alle.Combine(context.CompilationProvider)
	          .Select(static (paar, ct) => Uebersetzer.Uebersetze(paar.Left, paar.Right, ct))
	          .WithTrackingName(SchrittUebersetzen);
	        // Lizenzdateien *.kuonenlizenz (Plan L, Inhalt 7.3.18).
	        Lizenzdateien.Registriere(context);
	        Schriftdateien.Registriere(context);
	        Einstieg.Registriere(context);
	        // All results are collected into one batch so that hint names can be made unique
	        // across every output.
	        context.RegisterSourceOutput(ausgabe.Collect(), static (spc, alle) =>
	          { var hinweisnamen = new HashSet<string>(System.StringComparer.Ordinal);   // 7.3.6: Kollisionen eindeutig machen (die Anmeldung prüft Bezeichnungen, nicht Pfade)
	            foreach (var a in alle)
	              { foreach (var d in a.Diagnosen) spc.ReportDiagnostic(d.ZuDiagnose(a.Pfad));
	                // Results without source text still had their diagnostics reported just above.
	                if (a.Quelltext == null) continue;
	                var hinweis = a.Hinweisname;
	                // The suffix is cut off as the last five characters ".g.cs". If "Main.g.cs" is
	                // taken, the loop tries "Main_2.g.cs", then "Main_3.g.cs", until Add succeeds.
	                for (int n = 2; !hinweisnamen.Add(hinweis); n++)
	                  hinweis = a.Hinweisname.Substring(0, a.Hinweisname.Length - ".g.cs".Length) + "_" + n.ToString(CultureInfo.InvariantCulture) + ".g.cs";
	                spc.AddSource(hinweis, SourceText.From(a.Quelltext, Encoding.UTF8));
	              }
	          });
	      }
	  } }
