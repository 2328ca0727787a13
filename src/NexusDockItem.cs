/*
 * Holds one registry-backed dock entry for data binding, together with a record for a stored
 * registry value. Setting Icon or calling SetLanguage raises PropertyChanged so bound views
 * refresh, while the other settable properties change silently. Detail is computed on each read
 * from the subkey and value name.
 */
using System.ComponentModel;
using System.Security.Principal;
using Microsoft.Win32;

namespace IconChanger2026;

public sealed class NexusDockItem : INotifyPropertyChanged
{
    public required string Id { get; init; }
    public required string RootSubKey { get; init; }
    public required string RegistrySubKey { get; init; }
    public required string RegistryValueName { get; init; }
    public required RegistryValueKind RegistryValueKind { get; init; }
    public required string Name { get; init; }
    public required string IconPath { get; set; }
    private System.Windows.Media.ImageSource? _icon;
    /// <summary>
    /// Always prefixed with HKCU; for example, subkey "Software\X" and value "Dock" give
    /// "HKCU\Software\X · Dock".
    /// </summary>
    public string Detail => $"HKCU\\{RegistrySubKey} · {RegistryValueName}";
    /// <summary>
    /// Notify picks up "Icon" as the property name through CallerMemberName.
    /// </summary>
    public System.Windows.Media.ImageSource? Icon { get => _icon; set { _icon = value; Notify(); } }
    public string DropHint { get; set; } = "Neues Icon hier ablegen";
    public string ResetLabel { get; set; } = "Original";
    public string ResetToolTip { get; set; } = "Das vor der ersten IconChanger-Änderung gespeicherte Nexus-Icon wiederherstellen.";
    /// <summary>
    /// The three text setters raise no events themselves, so this method notifies each one by name
    /// after replacing it; false selects the German texts, which are also the defaults.
    /// </summary>
    public void SetLanguage(bool english)
    {
        DropHint = english ? "Drop new icon here" : "Neues Icon hier ablegen";
        ResetLabel = english ? "Original" : "Original";
        ResetToolTip = english ? "Restore the Nexus icon saved before the first IconChanger change." : "Das vor der ersten IconChanger-Änderung gespeicherte Nexus-Icon wiederherstellen.";
        Notify(nameof(DropHint));
        Notify(nameof(ResetLabel));
        Notify(nameof(ResetToolTip));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}


/// <summary>
/// ValueKind is kept as an int rather than a RegistryValueKind, and SavedUtc records when the value
/// was stored.
/// </summary>
internal sealed record NexusSavedValue(string RootSubKey, string RegistrySubKey, string ValueName, string Value, int ValueKind, DateTime SavedUtc);
