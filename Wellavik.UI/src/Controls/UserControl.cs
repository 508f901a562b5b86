namespace Wellavik.UI.Controls;

/// <summary>Ein eigenes Steuerelement aus zusammengesetzten Elementen: ein <see cref="ContentControl"/>, dessen Inhalt seine Oberfläche ist.</summary>
public class UserControl : ContentControl
{
}
