using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls;

/// <summary>Eine Seite im Assistenten: Titel, Beschreibung und ein Inhalt aus <see cref="ContentControl.Content"/>.</summary>
[AblageVorgabe(nameof(Title) + "=\"Seite\"")]
public class WizardPage : ContentControl
{
	/// <summary>
	/// The default is an empty string, and the setter maps null to an empty string as well.
	/// </summary>
	public static readonly WellavikProperty<string> TitleProperty = Register<string>(nameof(Title), "");
	public static readonly WellavikProperty<string?> DescriptionProperty = Register<string?>(nameof(Description), null);
	/// <summary>
	/// The default is true, so a page counts unless it is explicitly excluded.
	/// </summary>
	public static readonly WellavikProperty<bool> IsIncludedProperty = Register<bool>(nameof(IsIncluded), true);
	public static readonly WellavikProperty<bool> CanGoNextProperty = Register<bool>(nameof(CanGoNext), true);
	public static readonly WellavikProperty<bool> CanFinishProperty = Register<bool>(nameof(CanFinish), false);

	/// <summary>
	/// Every property registered here refreshes the owning wizard on each change, so toggling a
	/// flag on a page updates the wizard's state at once. A page outside a wizard skips the
	/// refresh. The old and new values are ignored.
	/// </summary>
	private static WellavikProperty<T> Register<T>(string name, T vorgabe) => WellavikProperty.Register<WizardPage, T>(name, new PropertyMetadata<T>(vorgabe) { Geaendert = (o, _, _) => ((WizardPage)o).Wizard?.Aktualisiere() });

	/// <summary>Die Überschrift der Seite.</summary>
	public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value ?? ""); }

	/// <summary>Eine Zeile unter der Überschrift; <c>null</c> = keine.</summary>
	public string? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }

	/// <summary>Ob die Seite bei der Aufteilung berücksichtigt wird; damit lässt sich die Aufteilung verzweigen.</summary>
	public bool IsIncluded { get => GetValue(IsIncludedProperty); set => SetValue(IsIncludedProperty, value); }

	/// <summary>Ob von hier zur nächsten Seite gesprungen werden darf.</summary>
	public bool CanGoNext { get => GetValue(CanGoNextProperty); set => SetValue(CanGoNextProperty, value); }

	/// <summary>Ob hier sofort fertiggestellt werden darf; die Fußzeile der letzten Seite ist auch mit falschem Wert auf "Fertigstellen" gesetzt.</summary>
	public bool CanFinish { get => GetValue(CanFinishProperty); set => SetValue(CanFinishProperty, value); }

	/// <summary>Vor „Weiter“ und „Fertigstellen“: ungültige Angaben werden hier abgefangen; <see cref="System.ComponentModel.CancelEventArgs.Cancel"/> hält den Assistenten auf dieser Seite fest.</summary>
	public event EventHandler<WizardValidatingEventArgs>? Validating;

	/// <summary>Fragt die Prüfung ab; <c>False</c> mit Meldung, wenn die Seite die Aufteilung hier zurückhält.</summary>
	internal bool Pruefe(bool fertig, out string? meldung)
	{
		// A fresh argument object on each check keeps a Cancel from an earlier check from carrying
		// over. All handlers share this one object, so a later handler can reset Cancel or
		// overwrite the message.
		var e = new WizardValidatingEventArgs(fertig);
		// With no handlers, the check passes and the message is null.
		Validating?.Invoke(this, e);
		// The message is handed out even when Cancel is not set.
		meldung = e.ErrorMessage;
		return !e.Cancel;
	}

	/// <summary>Der Assistent, dem die Seite angehört; <c>null</c> außerhalb eines Assistenten.</summary>
	public Wizard? Wizard { get; internal set; }
}

/// <summary>Die Prüfung, auch der Abschluss, einer Seite im Assistenten.</summary>
public sealed class WizardValidatingEventArgs(bool isFinishing) : System.ComponentModel.CancelEventArgs
{
	/// <summary>Ob die Seite abgeschlossen wird, nicht bloß weitergeblättert.</summary>
	public bool IsFinishing { get; } = isFinishing;

	/// <summary>Was die Seite beanstandet; wird mit <see cref="System.ComponentModel.CancelEventArgs.Cancel"/> angezeigt.</summary>
	public string? ErrorMessage { get; set; }
}

/// <summary>Der Wechsel von einer Seite zu einer anderen; der Wechsel ist anzuhalten, indem <see cref="System.ComponentModel.CancelEventArgs.Cancel"/> gesetzt wird.</summary>
public sealed class WizardPageChangingEventArgs(WizardPage? oldPage, WizardPage newPage) : System.ComponentModel.CancelEventArgs
{
	/// <summary>Die bisher angezeigte Seite.</summary>
	public WizardPage? OldPage { get; } = oldPage;

	/// <summary>Die Seite, zu der hier gesprungen wird.</summary>
	public WizardPage NewPage { get; } = newPage;
}

/// <summary>Der Sprung ist abgeschlossen; seither ist <see cref="Wizard.CurrentPage"/> schon die neue Seite.</summary>
public sealed class WizardPageChangedEventArgs(WizardPage? oldPage, WizardPage newPage) : EventArgs
{
	/// <summary>Die bisher angezeigte Seite.</summary>
	public WizardPage? OldPage { get; } = oldPage;

	/// <summary>Die jetzt angezeigte Seite, gleich <see cref="Wizard.CurrentPage"/>.</summary>
	public WizardPage NewPage { get; } = newPage;
}
