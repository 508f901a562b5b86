namespace Wellavik.UI.Controls;

using Wellavik.UI.Layout;

/// <summary>
/// Eine Spalte, deren Zelle ein <see cref="DataTemplate"/> baut — <c>CellTemplate</c> für die
/// Anzeige, <c>CellEditingTemplate</c> für die Bearbeitung (belegt sie, ist die Spalte
/// bearbeitbar). Die Hülle ist ein <c>ContentPresenter</c>, der die Zeile als Inhalt zeigt.
/// </summary>
public class DataGridTemplateColumn : DataGridColumn
{
    /// <summary>
    /// <c>CellTemplate</c> — der Zelleninhalt, wenn die Zelle gezeigt wird.
    /// </summary>
    public static readonly WellavikProperty<DataTemplate> CellTemplateProperty
            = WellavikProperty.Register<DataGridTemplateColumn, DataTemplate>("CellTemplate",
                new PropertyMetadata<DataTemplate>(null)
                {
                        Geaendert = (o, alt, neu) => ((DataGridTemplateColumn)(object)o).InhaltGeaendert()
                });

    /// <summary>
    /// <c>CellEditingTemplate</c> — die Bearbeitung; ohne sie ist die Spalte nicht bearbeitbar.
    /// </summary>
    public static readonly WellavikProperty<DataTemplate> CellEditingTemplateProperty
            = WellavikProperty.Register<DataGridTemplateColumn, DataTemplate>("CellEditingTemplate",
            new PropertyMetadata<DataTemplate>(null));

    /// <summary>Die <c>CellTemplate</c> — der Zelleninhalt, wo die Zelle gezeigt wird.</summary>
    public DataTemplate CellTemplate
    {
        get => GetValue<DataTemplate>(CellTemplateProperty);
        set => SetValue(CellTemplateProperty, value);
    }

    /// <summary>Die <c>CellEditingTemplate</c> — die Bearbeitung; belegt sie, ist die Spalte bearbeitbar.</summary>
    public DataTemplate CellEditingTemplate
    {
        get => GetValue<DataTemplate>(CellEditingTemplateProperty);
        set => SetValue(CellEditingTemplateProperty, value);
    }

    /// <inheritdoc/>
    protected internal override bool IstBearbeitbar => CellEditingTemplate is not null;

    /// <inheritdoc/>
    protected internal override bool BestimmtZeilenhoehe => true;

    /// <inheritdoc/>
    protected internal override UIElement ErzeugeEditor()
    {
        // Without an editing template there is no editor, which matches IstBearbeitbar being
        // false.
        return CellEditingTemplate is { } tmpl ? new ContentPresenter { ContentTemplate = tmpl } : null;
    }

    /// <inheritdoc/>
    protected internal override bool ZeigeImEditor(UIElement editor, object zeile, string startText)
    {
        if (editor is not ContentPresenter presenter)
            return false;
        // The editor's content is the whole row, not a column value; startText is ignored.
        presenter.Content = zeile;
        return true;
    }

    protected internal override UIElement ErzeugeElement()
    {
        // CellTemplate is read when the element is created.
        return new ContentPresenter { ContentTemplate = CellTemplate };
    }

    protected internal override void ZeigeWert(UIElement element, object zeile, ZeilenZustand zustand)
    {
        if (element is ContentPresenter presenter)
            presenter.Content = zustand == ZeilenZustand.Geladen ? zeile : default;
    }
}
