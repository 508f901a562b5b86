/*
 * Represents a span of a RichTextBox's text with ordered bounds, and forwards text reads and
 * property reads and writes for that span to the owning box.
 */
using System;
using Wellavik.UI;
namespace Wellavik.UI.Controls.Dokumente
{
	/// <summary>
	/// Beschreibt einen abstrakten Bereich in <see cref="RichTextBox"/>
	/// </summary>
	public sealed class TextRange
	{
		internal TextRange( RichTextBox besitzer, int start, int ende )
		{
			_besitzer = besitzer;
			// Swapped bounds are accepted: (7, 3) gives Start 3 and End 7.
			Start = Math.Min(start,ende);
			End = Math.Max(start,ende);
		}

		public int Start {get;}
		public int End {get;}
		public bool IsEmpty => Start == End;
		public string Text => _besitzer.Modell.Text(Start, End);

		public bool ApplyPropertyValue( WellavikProperty eigenschaft,object wert )
			=> _besitzer.Wende(Start,End,eigenschaft,wert);

		public object? GetPropertyValue( WellavikProperty eigenschaft )
			=> _besitzer.Lies(Start,End,eigenschaft);

		private readonly RichTextBox _besitzer;
	}
}
