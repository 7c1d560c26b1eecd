using System.Windows;

namespace BelnoTia.App;

/// <summary>
/// Asks before a status change or a delete. Closing the window or pressing Escape counts as
/// Cancel.
/// </summary>
public partial class ConfirmationDialog : Window
{
    private ConfirmationDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// True only when the user presses the confirm button. The style key names a Button style in
    /// the application's resources, such as DangerButtonStyle.
    /// </summary>
    public static bool Show(
        Window owner,
        string title,
        string message,
        string confirmText,
        string confirmStyleKey)
    {
        var dialog = new ConfirmationDialog
        {
            Owner = owner,
            Title = title
        };
        dialog.MessageText.Text = message;
        dialog.ConfirmButton.Content = confirmText;
        dialog.ConfirmButton.Style = (Style)dialog.FindResource(confirmStyleKey);
        return dialog.ShowDialog() == true;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
