using System.IO;
using System.Windows;

namespace IconChanger2026;

public partial class LicenseRequestWindow : Window
{
    private readonly bool _english;

    public LicenseRequestWindow(bool english)
    {
        InitializeComponent();
        _english = english;
        // The German texts come from the XAML, so only English needs overriding.
        if (english)
        {
            Title = "Request Ultra license"; MailLabel.Text = "E-mail address:"; CloseButton.Content = "Close"; CreateButton.Content = "Create request";
        }
    }

    /// <summary>
    /// Writes the request and its mail into the data folder and opens the mail; a malformed
    /// address is shown here.
    /// </summary>
    private void Create_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var (mailFile, _) = LicenseRequestService.Create(NameBox.Text.Trim(), MailBox.Text.Trim(), _english, true, Path.Combine(AppPaths.Root, "LicenseRequest"));
            StatusText.Text = (_english ? "Request created: " : "Anfrage erstellt: ") + mailFile;
        }
        catch (FormatException)
        {
            StatusText.Text = _english ? "The e-mail address is not valid." : "Die E-Mail-Adresse ist ungültig.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
