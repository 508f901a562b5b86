namespace Wellavik.UI.Controls;

// Die Überschrift oder der Abschluss einer Gruppe in der aufgefächerten Ansicht.
// Er trägt die Gruppe selbst, damit die Vorlage sie binden kann.
internal sealed record Gruppenteil(object Gruppe, bool Kopf);
