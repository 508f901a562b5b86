/*
 * Lets a pluggable IDrawable paint the control and turns pointer input into touch-style
 * interaction events. OnRender clips to the control's size, wraps the DrawingContext in a
 * Zeichenleinwand, lets the drawable paint through it, and then unwinds everything the drawable
 * left open. Class handlers route press, move and release into _zeiger, so the first captured
 * pointer drives Start, Drag and End. Moves are reported as hover only while no pointer is
 * captured. The canvas counts the transforms and clips it pushes and keeps a stack of saved
 * states, so RestoreState and Schliesse can pop back to a known depth.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>Interaktive, komponentenlokale Zeichenfläche.</summary>
public class GraphicsView : FrameworkElement
{
	/// <summary>Zeichnungsbeschreibung.</summary>
	public static readonly WellavikProperty<IDrawable?> DrawableProperty = WellavikProperty.Register<GraphicsView, IDrawable?>(
		nameof(Drawable),
		new PropertyMetadata<IDrawable?>(null)
		{
			Geaendert = static (o, _, _) => ((Visual)o).InvalidateVisual()
		});

	/// <summary>
	/// Id of the pointer that is captured and driving the current interaction, or null when none
	/// is; only one pointer is tracked at a time.
	/// </summary>
	private uint? _zeiger;

	static GraphicsView()
	{
		// These handlers are registered once for the type, so every instance routes its pointer
		// events to its own methods; enter and exit only report hover, whatever the capture state.
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(GraphicsView), UIElement.PointerPressedEvent,
			static (s, e) => ((GraphicsView)s).Gedrueckt(e), false);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(GraphicsView), UIElement.PointerMovedEvent,
			static (s, e) => ((GraphicsView)s).Bewegt(e), false);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(GraphicsView), UIElement.PointerReleasedEvent,
			static (s, e) => ((GraphicsView)s).Losgelassen(e), false);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(GraphicsView), UIElement.PointerEnteredEvent,
			static (s, e) => ((GraphicsView)s).Melde(((GraphicsView)s).StartHoverInteraction, e), false);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(GraphicsView), UIElement.PointerExitedEvent,
			static (s, e) => ((GraphicsView)s).Melde(((GraphicsView)s).EndHoverInteraction, e), false);
	}

	public GraphicsView()
	{
		// Exposes the surface to automation as an image.
		Automation.Rolle = AutomationRolle.Bild;
	}

	public IDrawable? Drawable
	{
		get => GetValue(DrawableProperty);
		set => SetValue(DrawableProperty, value);
	}

	/// <summary>Interaktion beginnt.</summary>
	public event EventHandler<TouchEventArgs>? StartInteraction;
	/// <summary>Interaktion wird fortgesetzt.</summary>
	public event EventHandler<TouchEventArgs>? DragInteraction;
	/// <summary>Interaktion endet.</summary>
	public event EventHandler<TouchEventArgs>? EndInteraction;
	/// <summary>Zeiger erreicht die Fläche.</summary>
	public event EventHandler<TouchEventArgs>? StartHoverInteraction;
	/// <summary>Zeiger bewegt sich ohne erfassten Druckkontakt.</summary>
	public event EventHandler<TouchEventArgs>? MoveHoverInteraction;
	/// <summary>Zeiger verlässt die Fläche.</summary>
	public event EventHandler<TouchEventArgs>? EndHoverInteraction;

	/// <summary>Fordert ein neues <c>OnRender</c>-Zeichnen der Zeichnungsbeschreibung an.</summary>
	public void Invalidate() => InvalidateVisual();

	/// <inheritdoc />
	protected override void OnRender(DrawingContext dc)
	{
		var drawable = Drawable;
		// Without a drawable no clip is pushed either, so nothing needs to be popped.
		if (drawable is null) return;

		Rect bereich = new(0, 0, Bounds.Width, Bounds.Height);
		// Keeps drawing inside the control's own area; this clip is the entry popped last in the
		// finally block.
		dc.PushClip(bereich);
		Zeichenleinwand leinwand = new(this, dc);
		try
		{
			drawable.Draw(leinwand, bereich);
		}
		finally
		{
			// Schliesse must run first: it pops the transforms and clips the drawable pushed on
			// top of this clip, and only then does dc.Pop remove the clip. Using finally keeps the
			// context stack balanced even when Draw throws.
			leinwand.Schliesse();
			dc.Pop();
		}
	}

	/// <inheritdoc />
	protected override bool HitTestCore(Point lokal)
		=> lokal.X >= 0 && lokal.Y >= 0 && lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

	// Erster gedrückter Zeiger wird erfasst und führt die Interaktion.
	private void Gedrueckt(PointerEventArgs e)
	{
		// A second pointer is ignored while one is captured; if capture fails nothing is recorded,
		// the event stays unhandled and no StartInteraction is raised.
		if (_zeiger.HasValue || !CapturePointer(e.ZeigerId)) return;
		_zeiger = e.ZeigerId;
		e.Handled = true;
		Melde(StartInteraction, e);
	}

	private void Bewegt(PointerEventArgs e)
	{
		// Only the captured pointer produces drag events. Other pointers raise nothing while one
		// is captured, and with none captured the move is reported as hover and left unhandled.
		if (_zeiger == e.ZeigerId)
		{
			e.Handled = true;
			Melde(DragInteraction, e);
		}
		else if (_zeiger is null)
		{
			Melde(MoveHoverInteraction, e);
		}
	}

	private void Losgelassen(PointerEventArgs e)
	{
		// Releases of pointers other than the captured one are ignored; the id is cleared before
		// the end event so the next press can be captured.
		if (_zeiger != e.ZeigerId) return;
		_zeiger = null;
		e.Handled = true;
		ReleasePointerCapture(e.ZeigerId);
		Melde(EndInteraction, e);
	}

	private void Melde(EventHandler<TouchEventArgs>? ereignis, PointerEventArgs e)
	{
		// The second argument is true when the point lies inside the bounds, edges included: with
		// Bounds 100×50, (100, 50) counts as inside and (-1, 10) does not, which matters because a
		// captured drag can leave the surface.
		Point position = e.PositionIn(this);
		ereignis?.Invoke(this, new TouchEventArgs([position],
			position.X >= 0 && position.Y >= 0 && position.X <= Bounds.Width && position.Y <= Bounds.Height));
	}
}

// Zeichenoberfläche für einen OnRender-Zeichenlauf.
internal sealed partial class Zeichenleinwand : ICanvas
{
	private GraphicsView _ansicht;
	private DrawingContext _context;

	public Color StrokeColor { get; set; }
	public double StrokeSize { get; set; }
	public PenLineCap StrokeLineCap { get; set; }
	public Color FillColor { get; set; }
	public Color FontColor { get; set; }
	public double FontSize { get; set; }
	public double Alpha { get; set; }

	/// <summary>
	/// Caps the saved-state stack; the 257th nested SaveState throws.
	/// </summary>
	public const int MaxZustaende = 256;

	/// <summary>Die Leinwand für einen Zeichenlauf von <paramref name="ansicht"/> in <paramref name="context"/>, mit dem Grundzustand: schwarzer Strich der Stärke 1, weiße Füllung, schwarze Schrift in 12 px, volle Deckkraft.</summary>
	public Zeichenleinwand(GraphicsView ansicht, DrawingContext context)
	{
		// StrokeLineCap is not set here and keeps its type's default value.
		_ansicht = ansicht;
		_context = context;
		StrokeColor = Color.FromRgb(0, 0, 0);
		StrokeSize = 1;
		FillColor = Color.FromRgb(255, 255, 255);
		FontColor = Color.FromRgb(0, 0, 0);
		FontSize = 12;
		Alpha = 1;
	}

	/// <summary>
	/// Snapshots pushed by SaveState; _tiefe counts transforms and clips this canvas pushed on
	/// _context and has not yet popped.
	/// </summary>
	private readonly Stack<Zustand> _gespeichert = [];
	private int _tiefe;

	public void SaveState()
	{
		if (_gespeichert.Count >= MaxZustaende)
			throw new InvalidOperationException(
				$"Höchstens {MaxZustaende} gespeicherte Zustände.");
		// The current depth is stored with the state so RestoreState can pop everything opened
		// after it.
		_gespeichert.Push(new Zustand(StrokeColor, StrokeSize, StrokeLineCap,
			FillColor, FontColor, FontSize, Alpha, _tiefe));
	}

	public bool RestoreState()
	{
		// On an empty stack nothing changes and false is returned. Otherwise, for example, a save
		// at depth 1 followed by Translate and ClipRectangle (depth 3) pops two entries.
		if (!_gespeichert.TryPop(out Zustand s)) return false;
		Zurueck(s.Tiefe);   // durch Push/ClipRectangle geöffnete Matrizen/Clips schließen
		(StrokeColor, StrokeSize, StrokeLineCap, FillColor, FontColor, FontSize, Alpha) =
			(s.Strich, s.Staerke, s.Ende, s.Fuellung, s.Schriftfarbe, s.Schriftgroesse,
			 s.Deckkraft);
		return true;
	}

	/// <summary>
	/// Each transform pushes a matrix that stays in effect, composed with earlier ones, until
	/// RestoreState or Schliesse pops it.
	/// </summary>
	public void Translate(double dx, double dy) => Push(Matrix.CreateTranslation(dx, dy));
	public void Scale(double sx, double sy) => Push(Matrix.CreateScale(sx, sy));
	public void Rotate(double degrees) => Push(Matrix.CreateRotation(degrees));

	/// <summary>
	/// Rotates about (x, y) by shifting that point to the origin, rotating, and shifting it back.
	/// </summary>
	public void Rotate(double degrees, double x, double y)
		=> Push(Matrix.CreateTranslation(-x, -y) * Matrix.CreateRotation(degrees) * Matrix.CreateTranslation(x, y));

	public void ClipRectangle(double x, double y, double width, double height)
	{
		// Clips share the depth counter with transforms, so both are popped in stack order.
		_context.PushClip(new Rect(x, y, width, height));
		_tiefe++;
	}

	public void DrawLine(double x1, double y1, double x2, double y2)
		=> _context.DrawLine(Stift(), new Point(x1, y1), new Point(x2, y2));

	public void DrawRectangle(double x, double y, double width, double height)
		=> _context.DrawRectangle(null, Stift(), new Rect(x, y, width, height));

	public void FillRectangle(double x, double y, double width, double height)
		=> _context.DrawRectangle(Pinsel(FillColor), null, new Rect(x, y, width, height));

	public void DrawRoundedRectangle(double x, double y, double width, double height, double cornerRadius)
		=> _context.DrawRoundedRectangle(null, Stift(), new Rect(x, y, width, height), cornerRadius, cornerRadius);

	public void FillRoundedRectangle(double x, double y, double width, double height, double cornerRadius)
		=> _context.DrawRoundedRectangle(Pinsel(FillColor), null, new Rect(x, y, width, height), cornerRadius, cornerRadius);

	/// <summary>
	/// Converts the bounding box to centre and radii: x=10, y=20, width=40, height=30 gives centre
	/// (30, 35) and radii 20 and 15.
	/// </summary>
	public void DrawEllipse(double x, double y, double width, double height)
		=> _context.DrawEllipse(null, Stift(), new Point(x + width / 2, y + height / 2), width / 2, height / 2);

	public void FillEllipse(double x, double y, double width, double height)
		=> _context.DrawEllipse(Pinsel(FillColor), null, new Point(x + width / 2, y + height / 2), width / 2, height / 2);

	public void DrawCircle(double centerX, double centerY, double radius)
		=> _context.DrawEllipse(null, Stift(), new Point(centerX, centerY), radius, radius);

	public void FillCircle(double centerX, double centerY, double radius)
		=> _context.DrawEllipse(Pinsel(FillColor), null, new Point(centerX, centerY), radius, radius);

	public void DrawPath(PathGeometry path) => _context.DrawGeometry(null, Stift(), path);
	public void FillPath(PathGeometry path) => _context.DrawGeometry(Pinsel(FillColor), null, path);

	public void DrawImage(ImageSource image, double x, double y, double width, double height)
	{
		// Images take no brush, so Alpha is applied as an opacity layer around this single draw;
		// it is popped at once and does not change _tiefe.
		if (Alpha < 1) _context.PushOpacity(Alpha);
		_context.DrawImage(image, new Rect(x, y, width, height));
		if (Alpha < 1) _context.Pop();
	}

	public void DrawString(string value, double x, double y, HorizontalAlignment horizontalAlignment)
	{
		// Laid out left-aligned at unbounded width so the measured width can position the text:
		// Center at x=100 with width 40 starts at 80.
		TextLayout? layout = Setze(value, double.PositiveInfinity, TextAusrichtung.Links);
		if (layout is null) return;
		double left = horizontalAlignment switch
		{
			HorizontalAlignment.Center => x - layout.Breite / 2,
			HorizontalAlignment.Right => x - layout.Breite,
			_ => x
		};

		TextZeichner.DrawTextLayout(_context, Pinsel(FontColor), layout, new Point(left, y));
	}

	public void DrawString(string value, double x, double y, double width, double height,
		HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment)
	{
		TextAusrichtung ausrichtung = horizontalAlignment switch
		{
			HorizontalAlignment.Center => TextAusrichtung.Zentriert,
			HorizontalAlignment.Right => TextAusrichtung.Rechts,
			_ => TextAusrichtung.Links
		};

		// Negative widths are clamped to 0. Vertical placement uses the laid-out height: y=0,
		// height=50, Hoehe=20 with Center gives top 15.
		TextLayout? layout = Setze(value, Math.Max(width, 0), ausrichtung);
		if (layout is null) return;
		double top = verticalAlignment switch
		{
			VerticalAlignment.Center => y + (height - layout.Hoehe) / 2,
			VerticalAlignment.Bottom => y + height - layout.Hoehe,
			_ => y
		};

		TextZeichner.DrawTextLayout(_context, Pinsel(FontColor), layout, new Point(x, top));
	}

	/// <summary>
	/// Pops every transform and clip still open; the saved states stay on the stack.
	/// </summary>
	public void Schliesse() => Zurueck(0);

	private TextLayout? Setze(string text, double breite, TextAusrichtung ausrichtung)
	{
		ArgumentNullException.ThrowIfNull(text);

		// A null text throws, but an empty text or a view without a resolvable font draws nothing.
		if (string.IsNullOrEmpty(text) || TextElement.LoeseSchrift(_ansicht) is not { } schrift) return null;

		return new TextFormatierer(TextElement.WirksameBibliothek(_ansicht)).Formatiere(
			text, schrift, FontSize, breite, ausrichtung);
	}

	private void Push(Matrix m)
	{
		_context.PushTransform(m);
		_tiefe++;
	}

	// Schließt geöffnete Transformationen und Clips bis zur angegebenen Tiefe.
	private void Zurueck(int tiefe)
	{
		while (_tiefe > tiefe)
		{
			_context.Pop();
			_tiefe--;
		}
	}

	// Deckkraft des aktuellen Zustandes auf den Pinsel anwenden.
	private SolidColorBrush Pinsel(Color farbe)
		=> new(Alpha < 1 ? farbe with
		{
			A = (byte)Math.Round(farbe.A * Math.Clamp(double.IsNaN(Alpha) ? 0 : Alpha, 0, 1))
		} : farbe);

	/// <summary>
	/// The stroke colour goes through Pinsel, which scales its alpha by Alpha (A=200 at Alpha 0.5
	/// becomes 100, NaN counts as 0). Negative stroke sizes are clamped to 0, and joins are mitred
	/// with limit 10.
	/// </summary>
	private Pen Stift() => new(Pinsel(StrokeColor), Math.Max(StrokeSize, 0), PenLineJoin.Miter,
		StrokeLineCap, 10, dashArray: null, dashOffset: 0);

	// Gespeicherter Zeichenzustand samt Öffnungstiefe.
	private sealed record Zustand(Color Strich, double Staerke, PenLineCap Ende, Color Fuellung,
		Color Schriftfarbe, double Schriftgroesse, double Deckkraft, int Tiefe);
}
