using System.Windows;

namespace IconChanger2026;

public partial class ActivationWindow : Window
{
    private readonly bool _english;

    public ActivationWindow(bool english)
    {
        InitializeComponent();
        _english = english;
        // The German texts come from the XAML, so only English needs overriding.
        if (english)
        {
            Title = "Activate Ultra license"; KeyLabel.Text = "License key:"; CancelButton.Content = "Cancel"; ActivateButton.Content = "Activate";
        }
    }

    /// <summary>
    /// Closes with true only when the key is valid for this machine and was stored.
    /// </summary>
    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (LicenseService.Activate(KeyBox.Text)) DialogResult = true;
        else StatusText.Text = _english ? "The license key is not valid for this computer." : "Der Lizenzschlüssel ist für diesen Computer nicht gültig.";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
