/*
 * Keeps one process-wide language choice and serves the standard texts of the controls from a
 * fixed table for it. The Sprache setter turns a language or culture name into an index, stores it
 * atomically and raises SpracheGeaendert only when the index really changes. The getter and Text
 * read the same index with Volatile.Read. Namen and the rows of Tabelle are both indexed by that
 * value, so their order must agree: 0 German, 1 English, 2 French, 3 Italian. Within a row, a
 * text's position is the numeric value of its Standardtext key.
 */
using System;
using System.Threading;


namespace Wellavik.UI.Controls;


// Datum und Uhrzeit liefert .NET mit deren Kultur und lässt sich nicht übersetzen.
// Hier liegt die Übersetzung der übrigen Texte im Code.
public static class Standardtexte
{
	// Globaler Zustand hält keine Verbindung zu einem bestimmten UI-Thread.
	// Volatile lässt jeden Thread den frisch umgeschalteten Wert sehen.
	// 0 ist die deutsche Sprache.
	private static int _sprache;
	/// <summary>
	/// Raised synchronously on the thread that ran the setter, after the new index is stored, so
	/// handlers that read Sprache or Text already see the new language. It is not raised when the
	/// input maps to the index already held, for example setting "en-US" while English is active.
	/// </summary>
	internal static event Action? SpracheGeaendert;

	/// <summary>
	/// Language codes in index order; each code's position must match the row order in Tabelle and
	/// the values stored in _sprache.
	/// </summary>
	private static readonly string[] Namen = ["de", "en", "fr", "it"];


	/// <summary>
	/// The getter returns the two-letter code, not what was assigned: after setting "fr-CH" it
	/// reads "fr", and after setting "es" it reads "en".
	/// </summary>
	public static string Sprache
	{
		// Volatile.Read pairs with the Interlocked.Exchange in the setter, so a thread sees the
		// most recently stored index.
		get => Namen[Volatile.Read(ref _sprache)];
		set
		{
			// Unerkannte Angaben bekommen Englisch.
			// Kulturangaben wie en-GB gelten wie en.
			if (string.IsNullOrWhiteSpace(value))
			{
				// Null, empty and whitespace-only values are rejected rather than falling back to
				// English, and the stored language stays as it was.
				throw new ArgumentException("Die Sprache darf nicht leer sein.", nameof(value));
			}

			// Surrounding whitespace is dropped, so " it " still selects Italian.
			ReadOnlySpan<char> text = value.AsSpan().Trim();
			int laenge = 0;
			// Counts at most two leading letters and stops at the first non-letter: "de-CH" gives
			// 2, "e1" gives 1 and "1de" gives 0. Because only the first two letters are examined,
			// "deu" also gives 2 and selects German.
			while (laenge < text.Length && laenge < 2 && char.IsLetter(text[laenge]))
			{
				laenge++;
			}

			// English is the fallback whenever the prefix has fewer than two letters or matches no
			// code, as with "x", "es" or "pt-BR".
			int gewaehlt = 1;
			if (laenge == 2)
			{
				for (int i = 0; i < Namen.Length; i++)
				{
					// The two-letter prefix is compared ordinally and case-insensitively, so "FR"
					// and "Fr" both select French, index 2. The loop does not stop early, but the
					// codes are distinct, so at most one of them matches.
					if (text[..2].Equals(Namen[i], StringComparison.OrdinalIgnoreCase))
					{
						gewaehlt = i;
					}
				}
			}

			// Exchange stores the new index and returns the previous one in a single atomic step,
			// which also acts as a full fence for the readers. Comparing the returned old value
			// decides whether the language actually changed, so two threads setting the same
			// language raise the event only once.
			if (Interlocked.Exchange(ref _sprache, gewaehlt) != gewaehlt)
			{
				// Handlers run right here, synchronously; an exception thrown by one of them
				// leaves the setter after the new language is already stored.
				SpracheGeaendert?.Invoke();
			}
		}
	}


	/// <summary>
	/// Looks up a key in the row of the currently selected language.
	/// </summary>
	public static string Text(Standardtext schluessel)
	{
		// The index is read once, so the whole lookup uses a single row even if another thread
		// switches the language meanwhile.
		string[] texte = Tabelle[Volatile.Read(ref _sprache)];
		// The key is cast to byte and used as the position in the row. A position past the row's
		// end yields an empty string instead of an exception. Texts with {0} or {1} are returned
		// unformatted, so the caller fills them. Example: with English active, a key whose value
		// is 1 returns "Cancel".
		return (byte)schluessel < texte.Length ? texte[(byte)schluessel] : "";
	}


	/// <summary>
	/// One row per language in the order of Namen, each holding one text per key value in the same
	/// order; inserting or removing an entry in one row shifts every later text of that row only.
	/// Placeholder numbers must stay the same across languages, while the word order around them
	/// may differ, as in "{0} von {1} Sternen" against "{0} étoiles sur {1}".
	/// </summary>
	private static readonly string[][] Tabelle =
	[
		// Deutsch
		[
			"OK", "Abbrechen", "Ja", "Nein", "Wiederholen", "Ignorieren", "Beenden", "Erneut versuchen", "Weiter", "Schliessen", "Hilfe", "Details einblenden", "Details ausblenden", "Teiler", "Information", "Warnung", "Fehler", "Frage", "Schild",
			"Kalender", "Heute", "Vorheriger Monat", "Nächster Monat", "Vorheriges Jahr", "Nächstes Jahr", "Vorheriges Jahrzehnt", "Nächstes Jahrzehnt", "Ansicht wechseln", "Nicht verfügbar", "Kalenderwoche", "Kalender öffnen", "Datum wählen", "Zeit wählen",
			"Tag", "Monat", "Jahr", "Stunde", "Minute", "Sekunde", "Tageszeit", "Übernehmen",
			"Das Datum ist nicht lesbar.", "Das Datum liegt ausserhalb des erlaubten Bereichs.", "Dieses Datum ist nicht wählbar.", "Die Zeit ist nicht lesbar.",
			"Die Eingabe ist zu lang.",
			"Suchen", "Suche löschen", "Keine Treffer", "Vorschläge", "Weitere Optionen", "Entfernen", "Kopieren", "Alles auswählen", "Erhöhen", "Verringern", "Untergrenze", "Obergrenze",
			"Bewertung", "{0} von {1} Sternen", "Keine Bewertung",
			"Farbe", "Farbe wählen", "Farbfläche", "Farbton", "Sättigung", "Helligkeit", "Deckkraft", "Rot", "Grün", "Blau", "Hexwert", "Farbpalette", "Vorschau",
			"Die Eingabe ist unvollständig.", "Dieses Zeichen ist hier nicht erlaubt.", "Der Farbwert ist nicht lesbar.", "Kanäle", "Suchfeld",
			"Drucken", "Seite {0} von {1}", "Vorherige Seite", "Nächste Seite", "Vergrössern", "Verkleinern", "Querformat", "Papierformat", "Druckvorschau", "Farbe vom Bildschirm",
			"Hinweis", "Erfolg", "{0} schliessen", "{0} andocken", "{0} automatisch ausblenden", "Alle Reiter", "Ersetzen", "Alle ersetzen", "Gross-/Kleinschreibung beachten", "Nur ganze Wörter", "Regulären Ausdruck verwenden", "{0} von {1}", "Gehe zu Zeile", "Zeile (1–{0})", "Nächster Treffer", "Voriger Treffer", "Diagramm", "nach {0}", "von {0}",
			"Zurück", "Fertig stellen", "Schritt {0} von {1}", "Schritte", "Verschiedenes", "Nach Kategorien", "Alphabetisch", "Eigenschaften", "„{0}“ ist kein gültiger Wert.", "Navigation", "Aktualisieren", "Ziehgriff", "Reihe {0}", "Minimieren", "Maximieren", "Wiederherstellen",
			"Schriftart", "Schriftschnitt", "Schriftgrad", "Normal", "Kursiv", "Fett", "Fett kursiv", "Unterstrichen", "Durchgestrichen"
		],
		// Englisch
		[
			"OK", "Cancel", "Yes", "No", "Retry", "Ignore", "Abort", "Try Again", "Continue", "Close", "Help", "Show details", "Hide details", "Splitter", "Information", "Warning", "Error", "Question", "Shield",
			"Calendar", "Today", "Previous month", "Next month", "Previous year", "Next year", "Previous decade", "Next decade", "Change view", "Not available", "Calendar week", "Open calendar", "Select a date", "Select a time",
			"Day", "Month", "Year", "Hour", "Minute", "Second", "AM/PM", "Apply",
			"The date cannot be read.", "The date is outside the allowed range.", "This date cannot be selected.", "The time cannot be read.",
			"The input is too long.",
			"Search", "Clear search", "No results", "Suggestions", "More options", "Remove", "Copy", "Select all", "Increase", "Decrease", "Lower value", "Upper value",
			"Rating", "{0} of {1} stars", "Not rated",
			"Color", "Choose a color", "Color spectrum", "Hue", "Saturation", "Brightness", "Opacity", "Red", "Green", "Blue", "Hex", "Color palette", "Preview",
			"The input is incomplete.", "This character is not allowed here.", "The color value cannot be read.", "Components", "search box",
			"Print", "Page {0} of {1}", "Previous page", "Next page", "Zoom in", "Zoom out", "Landscape", "Paper size", "Print preview", "Pick color from screen",
			"Attention", "Success", "Close {0}", "Dock {0}", "Auto hide {0}", "All tabs", "Replace", "Replace all", "Match case", "Match whole word", "Use regular expressions", "{0} of {1}", "Go to line", "Line (1–{0})", "Next match", "Previous match", "Diagram", "to {0}", "from {0}",
			"Back", "Finish", "Step {0} of {1}", "Steps", "Misc", "Categorized", "Alphabetical", "Properties", "\"{0}\" is not a valid value.", "Navigation", "Refresh", "Drag handle", "Series {0}", "Minimize", "Maximize", "Restore",
			"Font", "Font style", "Size", "Regular", "Italic", "Bold", "Bold Italic", "Underline", "Strikeout"
		],
		// Französisch
		[
			"OK", "Annuler", "Oui", "Non", "Réessayer", "Ignorer", "Abandonner", "Recommencer", "Continuer", "Fermer", "Aide", "Afficher les détails", "Masquer les détails", "Séparateur", "Information", "Avertissement", "Erreur", "Question", "Bouclier",
			"Calendrier", "Aujourd'hui", "Mois précédent", "Mois suivant", "Année précédente", "Année suivante", "Décennie précédente", "Décennie suivante", "Changer de vue", "Indisponible", "Semaine", "Ouvrir le calendrier", "Choisir une date", "Choisir une heure",
			"Jour", "Mois", "Année", "Heure", "Minute", "Seconde", "AM/PM", "Appliquer",
			"La date n'est pas lisible.", "La date est en dehors de la plage autorisée.", "Cette date n'est pas sélectionnable.", "L'heure n'est pas lisible.",
			"La saisie est trop longue.",
			"Rechercher", "Effacer la recherche", "Aucun résultat", "Suggestions", "Plus d'options", "Supprimer", "Copier", "Tout sélectionner", "Augmenter", "Diminuer", "Valeur minimale", "Valeur maximale",
			"Évaluation", "{0} étoiles sur {1}", "Aucune évaluation",
			"Couleur", "Choisir une couleur", "Spectre de couleurs", "Teinte", "Saturation", "Luminosité", "Opacité", "Rouge", "Vert", "Bleu", "Hex", "Palette de couleurs", "Aperçu",
			"La saisie est incomplète.", "Ce caractère n'est pas autorisé ici.", "La valeur de couleur n'est pas lisible.", "Composantes", "zone de recherche",
			"Imprimer", "Page {0} sur {1}", "Page précédente", "Page suivante", "Zoom avant", "Zoom arrière", "Paysage", "Format du papier", "Aperçu avant impression", "Prélever une couleur à l'écran",
			"Attention", "Succès", "Fermer {0}", "Ancrer {0}", "Masquer automatiquement {0}", "Tous les onglets", "Remplacer", "Remplacer tout", "Respecter la casse", "Mot entier", "Utiliser les expressions régulières", "{0} sur {1}", "Aller à la ligne", "Ligne (1–{0})", "Occurrence suivante", "Occurrence précédente", "Diagramme", "vers {0}", "depuis {0}",
			"Précédent", "Terminer", "Étape {0} sur {1}", "Étapes", "Divers", "Par catégorie", "Alphabétique", "Propriétés", "« {0} » n'est pas une valeur valide.", "Navigation", "Actualiser", "Poignée", "Série {0}", "Réduire", "Agrandir", "Restaurer",
			"Police", "Style", "Taille", "Normal", "Italique", "Gras", "Gras italique", "Souligné", "Barré"
		],
		// Italienisch
		[
			"OK", "Annulla", "Sì", "No", "Riprova", "Ignora", "Interrompi", "Riprova", "Continua", "Chiudi", "Guida", "Mostra dettagli", "Nascondi dettagli", "Divisore", "Informazione", "Avviso", "Errore", "Domanda", "Scudo",
			"Calendario", "Oggi", "Mese precedente", "Mese successivo", "Anno precedente", "Anno successivo", "Decennio precedente", "Decennio successivo", "Cambia vista", "Non disponibile", "Settimana", "Apri calendario", "Scegli una data", "Scegli un'ora",
			"Giorno", "Mese", "Anno", "Ora", "Minuto", "Secondo", "AM/PM", "Applica",
			"La data non è leggibile.", "La data è fuori dall'intervallo consentito.", "Questa data non è selezionabile.", "L'ora non è leggibile.",
			"L'inserimento è troppo lungo.",
			"Cerca", "Cancella ricerca", "Nessun risultato", "Suggerimenti", "Altre opzioni", "Rimuovi", "Copia", "Seleziona tutto", "Aumenta", "Diminuisci", "Valore minimo", "Valore massimo",
			"Valutazione", "{0} stelle su {1}", "Nessuna valutazione",
			"Colore", "Scegli un colore", "Spettro dei colori", "Tonalità", "Saturazione", "Luminosità", "Opacità", "Rosso", "Verde", "Blu", "Esadecimale", "Tavolozza", "Anteprima",
			"L'inserimento è incompleto.", "Questo carattere non è consentito qui.", "Il valore del colore non è leggibile.", "Componenti", "casella di ricerca",
			"Stampa", "Pagina {0} di {1}", "Pagina precedente", "Pagina successiva", "Ingrandisci", "Riduci", "Orizzontale", "Formato carta", "Anteprima di stampa", "Preleva un colore dallo schermo",
			"Attenzione", "Successo", "Chiudi {0}", "Ancora {0}", "Nascondi automaticamente {0}", "Tutte le schede", "Sostituisci", "Sostituisci tutto", "Maiuscole/minuscole", "Parola intera", "Usa espressioni regolari", "{0} di {1}", "Vai alla riga", "Riga (1–{0})", "Occorrenza successiva", "Occorrenza precedente", "Diagramma", "verso {0}", "da {0}",
			"Indietro", "Fine", "Passaggio {0} di {1}", "Passaggi", "Varie", "Per categoria", "Alfabetico", "Proprietà", "«{0}» non è un valore valido.", "Navigazione", "Aggiorna", "Maniglia", "Serie {0}", "Riduci a icona", "Ingrandisci", "Ripristina",
			"Carattere", "Stile", "Dimensione", "Normale", "Corsivo", "Grassetto", "Grassetto corsivo", "Sottolineato", "Barrato"
		]
	];
}
