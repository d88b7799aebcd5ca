/*
 * Shows a box for a licence key, with an optional message above it, and passes the typed key to
 * the shared licence service. A LicenseException puts its message in the refusal text and enables
 * the button again. A successful activation sets DialogResult, which closes the window.
 */
using System.Windows;
using Heirloom.Core.Licensing;

namespace Heirloom.App;

/// <summary>Enter a licence key; the server's refusal is shown here, an acceptance closes the window.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow(string? message = null)
    {
        InitializeComponent();
        if (message is not null)
        {
            MessageText.Text = message;
            MessageText.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) => KeyBox.Focus();
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only key is ignored before anything in the window changes.
        if (string.IsNullOrWhiteSpace(KeyBox.Text)) return;
        // The button stays disabled while the activation is awaited, so the key can't be sent
        // twice at once.
        ActivateButton.IsEnabled = false;
        Refusal.Visibility = Visibility.Collapsed;
        try
        {
            await AppServices.License.ActivateAsync(KeyBox.Text);
            // The window can close while the activation is awaited, so DialogResult is set only if
            // the window is still shown.
            if (IsVisible) DialogResult = true;
        }
        catch (LicenseException ex)
        {
            Refusal.Text = ex.Message;
            Refusal.Visibility = Visibility.Visible;
            ActivateButton.IsEnabled = true;
        }
    }
}
