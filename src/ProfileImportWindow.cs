/*
 * Modal dialog that lists profile entries for the user to select before an import. The caller
 * passes the items and texts, shows the dialog, then reads DialogResult, Items and CreateBackup.
 * Only when english is true are the title, column headers, checkbox and button labels replaced,
 * while tooltips are set for both languages.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace IconChanger2026;

public partial class ProfileImportWindow : Window
{
    public ObservableCollection<ProfileImportItem> Items { get; }
    /// <summary>
    /// An unchecked or indeterminate (null) checkbox both count as false.
    /// </summary>
    public bool CreateBackup => BackupCheck.IsChecked == true;

    public ProfileImportWindow(string name, string description, IEnumerable<ProfileImportItem> items, bool english)
    {
        InitializeComponent();
        // Items is filled before DataContext is set, so bindings see the populated collection when
        // they first evaluate.
        Items = new ObservableCollection<ProfileImportItem>(items);
        DataContext = this;
        TitleText.Text = name;
        DescriptionText.Text = description;
        if (english)
        {
            Title = "Import Ultra profile"; GroupColumn.Header = "Group"; EntryColumn.Header = "Entry"; StatusColumn.Header = "Status";
            BackupCheck.Content = "Back up the current configuration before importing"; CancelButton.Content = "Cancel"; ImportButton.Content = "Apply selection";
        }
        CancelButton.ToolTip = english ? "Cancel the profile import." : "Den Profilimport abbrechen.";
        ImportButton.ToolTip = english ? "Apply the selected profile entries." : "Die ausgewählten Profileinträge anwenden.";
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and returns this value to the
    /// caller.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Import_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
