/*
 * Shows a flow document in a scrollable, zoomable view. The default template nests a
 * DokumentAnsicht in a LayoutTransformControl, a ScrollViewer and a Border. Uebernimm copies
 * Document and Zoom into those parts on every change and once after the template is built. Zoom is
 * coerced into MinZoom..MaxZoom and stepped multiplicatively by ZoomIncrement, from Ctrl shortcuts
 * or Ctrl+wheel handled by class handlers.
 */
using System;
using Wellavik.UI;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
namespace Wellavik.UI.Controls.Dokumente
{
	public class FlowDocumentScrollViewer : Control
	{
		#region Eigenschaften
		/// <summary>
		/// Outer limits that MinZoom and MaxZoom are validated against. Zoom itself is coerced into
		/// the instance's MinZoom..MaxZoom, and a non-finite Zoom becomes 1; with the defaults 0.2
		/// and 5, setting 8 stores 5.
		/// </summary>
		public const double MinZoomWert = 0.1d;
		public const double MaxZoomWert = 10d;
		
		/// <summary>
		/// identifiziert die <see cref="Document"/>-Eigenschaft
		/// </summary>
		public static readonly WellavikProperty<FlowDocument> DocumentProperty
			= WellavikProperty.Register<FlowDocumentScrollViewer, FlowDocument>("Document", new PropertyMetadata<FlowDocument>(default) {
			                                                                   	Geaendert = (o, _, neu) =>
			                                                                   	                ((FlowDocumentScrollViewer)o).Uebernimm()
			                                                                   });
		
		/// <summary>
		/// identifiziert die <see cref="Zoom"/>-Eigenschaft
		/// </summary>
		public static readonly WellavikProperty<double> ZoomProperty
			= WellavikProperty.Register<FlowDocumentScrollViewer, double>("Zoom", new PropertyMetadata<double>(1d) {
			                                                            	Begrenzung = (o,z) => double.IsFinite(z) ? Math.Clamp(z,((FlowDocumentScrollViewer)o).MinZoom, ((FlowDocumentScrollViewer)o).MaxZoom) : 1,
			                                                            	Geaendert = (o,_,neu) =>
			                                                            	            ((FlowDocumentScrollViewer)o).Uebernimm()	});
		
		/// <summary>
		/// identifiziert die <see cref="MinZoom"/>-Eigenschaft
		/// </summary>
		public static readonly WellavikProperty<double> MinZoomProperty
			= WellavikProperty.Register<FlowDocumentScrollViewer, double>("MinZoom", new PropertyMetadata<double>(0.2d) {
			                                                            	Validierung = z => double.IsFinite(z) && z >= MinZoomWert && z <= MaxZoomWert});
		
		/// <summary>
		/// identifiziert die <see cref="MaxZoom"/>-Eigenschaft
		/// </summary>
		public static readonly WellavikProperty<double> MaxZoomProperty
			= WellavikProperty.Register<FlowDocumentScrollViewer, double>("MaxZoom", new PropertyMetadata<double>(5d) {
			                                                            	Validierung = z => double.IsFinite(z) && z >= MinZoomWert && z <= MaxZoomWert});
		
		/// <summary>
		/// identifiziert die <see cref="ZoomIncrement"/>-Eigenschaft
		/// </summary>
		public static readonly WellavikProperty<double> ZoomIncrementProperty
			= WellavikProperty.Register<FlowDocumentScrollViewer, double>("ZoomIncrement", new PropertyMetadata<double>(1.25d) {
			                                                            	Validierung = z => double.IsFinite(z) && z > 1d && z <= 4d});
		#endregion
		
		/// <summary>
		/// Runs once for the type: makes viewers focusable by default so they can take keyboard
		/// focus, and registers the key and wheel handlers for all instances.
		/// </summary>
		static FlowDocumentScrollViewer()
		{
			UIElement.FocusableProperty.OverrideMetadata(typeof(FlowDocumentScrollViewer), true);
			EventManager.RegisterClassHandler<KeyEventArgs>(typeof(FlowDocumentScrollViewer),UIElement.KeyDownEvent, (s,e)=>((FlowDocumentScrollViewer)s).Taste(e));
			// Uses the preview wheel event so Ctrl+wheel can zoom before the inner ScrollViewer
			// sees it; skipped when already handled, when Ctrl is not among the modifiers, or when
			// the vertical delta is zero.
			EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(FlowDocumentScrollViewer),UIElement.PreviewPointerWheelChangedEvent, (s,e)=>{if (e.Handled || (e.Modifikatoren & ModifierKeys.Control) == 0 || e.RadY == 0) return;var v =(FlowDocumentScrollViewer)s;
			                                                                                                                                                                        // Only the sign of RadY matters, so each event is
			                                                                                                                                                                        // one ZoomIncrement step.
			                                                                                                                                                                        if (e.RadY > 0) v.IncreaseZoom();else v.DecreaseZoom();e.Handled = true;});

		}
		
		#region Konstruktor
		public FlowDocumentScrollViewer()
		{
			Automation.Rolle = AutomationRolle.Bildlaufbereich;
		}
		#endregion

		public FlowDocument Document
		{
			get { return GetValue(DocumentProperty);}
			set { SetValue(DocumentProperty, value);}
		}

		public double Zoom
		{
			get { return GetValue(ZoomProperty);}
			set {SetValue(ZoomProperty,value);}
		}

		public double MinZoom
		{
			get { return GetValue(MinZoomProperty);}
			set {SetValue(MinZoomProperty,value);}
		}

		public double MaxZoom
		{
			get { return GetValue(MaxZoomProperty);}
			set {SetValue(MaxZoomProperty,value);}
		}
		
		public double ZoomIncrement
		{
			get { return GetValue(ZoomIncrementProperty);}
			set {SetValue(ZoomIncrementProperty,value);}
		}		
		
		public DokumentAnsicht Ansicht { get { return _ansicht;}}
		/// <summary>
		/// _ansicht, _zoom and _rollen stay null until Aufbau builds the template, so Ansicht and
		/// Rollbereich return null before that.
		/// </summary>
		private DokumentAnsicht _ansicht;
		private Wellavik.UI.Layout.LayoutTransformControl? _zoom;
		public Wellavik.UI.Layout.ScrollViewer? Rollbereich { get { return _rollen; }}
		private Wellavik.UI.Layout.ScrollViewer? _rollen;

		protected override ControlTemplate StandardVorlage => Standard;
		private static readonly ControlTemplate Standard = ControlTemplate.Fuer<FlowDocumentScrollViewer>((c,k)=>c.Aufbau(k));
		
		/// <summary>
		/// Steps are multiplicative: with increment 1.25, 1 becomes 1.25 then 1.5625, and a
		/// decrease divides back. Overshoot is coerced, e.g. 4.5 × 1.25 = 5.625 stores 5 with the
		/// default MaxZoom.
		/// </summary>
		public void IncreaseZoom() { Zoom *= ZoomIncrement; }
		public void DecreaseZoom() { Zoom /= ZoomIncrement; }
		
		public System.Threading.Tasks.Task<bool> PrintAsync()
			=> FlowDocumentPaginator.Drucke(this, Document);
		
		private UIElement Aufbau(VorlagenKontext k)
		{
			_ansicht = new DokumentAnsicht();
			_zoom = new Wellavik.UI.Layout.LayoutTransformControl { Child = _ansicht };
			// Whatever k.Teil returns for the name PART_Rollbereich becomes _rollen and is what
			// Rollbereich exposes.
			_rollen = k.Teil<Wellavik.UI.Layout.ScrollViewer>("PART_Rollbereich",new Wellavik.UI.Layout.ScrollViewer {Content = _zoom,HorizontalScrollBarVisibility = Wellavik.UI.Layout.ScrollBarVisibility.Disabled});

			var rahmen = new Border { Child = _rollen };
			k.Binde(rahmen, Border.BackgroundProperty,   FlowDocumentScrollViewer.BackgroundProperty);
			k.Binde(rahmen, Border.BorderBrushProperty,  FlowDocumentScrollViewer.BorderBrushProperty);
			k.Binde(rahmen, Border.BorderThicknessProperty, FlowDocumentScrollViewer.BorderThicknessProperty);

			// Changes made before the template existed were skipped by Uebernimm's null guard, so
			// the current Document and Zoom are applied here.
			Uebernimm();
			return rahmen;
		}
		
		private void Uebernimm()
		{
			// Property-changed callbacks can arrive before Aufbau has created the parts; the call
			// at the end of Aufbau catches up.
			if (_ansicht == null || _zoom == null) return;
			_ansicht.Document = Document;
			// Zoom scales both axes equally: 1.5 gives a 1.5 by 1.5 scale matrix.
			_zoom.LayoutTransform = Matrix.CreateScale(Zoom,Zoom);
		}
		
		private void Taste(KeyEventArgs e)
		{			
			// Requires exactly Ctrl, so Ctrl+Shift+Plus is ignored, whereas the wheel handler
			// accepts Ctrl combined with other modifiers.
			if (e.Handled || e.Modifikatoren != ModifierKeys.Control) return;
			switch(e.Key)
			{
				case Key.Add:
				case Key.OemPlus: IncreaseZoom();
					break;
				case Key.Subtract:
				case Key.OemMinus: DecreaseZoom();
					break;
				case Key.NumPad0:
				case Key.D0:	Zoom = 1;
					break;
				// Other keys leave the event unhandled.
				default: return;
			}
			e.Handled = true;
		}
	}
}
