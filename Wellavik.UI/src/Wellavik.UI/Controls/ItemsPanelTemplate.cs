using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Vorlage für das Panel, in dem ein <see cref="ItemsControl"/> seine Elemente anordnet.
/// </summary>
public sealed class ItemsPanelTemplate
{
    private readonly Func<Panel> _baue;
    public ItemsPanelTemplate(Func<Panel> baue) => _baue = baue ?? throw new ArgumentNullException(nameof(baue));
    /// <summary>
    /// The delegate runs on every call. A null result is an error rather than an empty panel.
    /// </summary>
    internal Panel Baue() => _baue() ?? throw new InvalidOperationException("Die Panel-Vorlage hat kein Panel geliefert.");
}
