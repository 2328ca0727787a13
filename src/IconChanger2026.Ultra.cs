using System;
using Microsoft.Win32;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Mail;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;

namespace IconChanger2026
{
    public sealed class Start11Item : INotifyPropertyChanged
    {
        private ImageSource? _icon;

        public required string Id { get; init; }
        public required string GroupId { get; init; }
        public required string GroupName { get; init; }
        public required string Target { get; init; }
        public required string TileKey { get; init; }
        public required string Name { get; init; }
        public string IconPath { get; set; } = string.Empty;

        public ImageSource? Icon
        {
            get => _icon;
            // CallerMemberName fills in "Icon" here, so bindings refresh when the icon is
            // replaced.
            set { _icon = value; Notify(); }
        }

        /// <summary>
        /// Needs no change event, since both parts are init-only and fixed after construction.
        /// </summary>
        public string Detail => GroupName + " · " + Target;
        /// <summary>
        /// These defaults match the German branch of SetLanguage, so an item shows German until
        /// SetLanguage(true) is called.
        /// </summary>
        public string DropHint { get; private set; } = "PNG oder Bild hier ablegen";
        public string ResetLabel { get; private set; } = "Original";
        public string ResetToolTip { get; private set; } = "Die vor der ersten IconChanger-Änderung vorhandene Start11-Zuordnung wiederherstellen.";

        public void SetLanguage(bool english)
        {
            DropHint = english ? "Drop PNG or image here" : "PNG oder Bild hier ablegen";
            ResetLabel = english ? "Original" : "Original";
            ResetToolTip = english
                ? "Restore the Start11 assignment that existed before the first IconChanger change."
                : "Die vor der ersten IconChanger-Änderung vorhandene Start11-Zuordnung wiederherstellen.";
            // The text properties have private setters that raise no event, so these explicit
            // notifications are the only way bound controls pick up the new language.
            Notify(nameof(DropHint));
            Notify(nameof(ResetLabel));
            Notify(nameof(ResetToolTip));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? p = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    internal sealed record Start11SavedValue(string TileKey, bool Existed, string Value, DateTime SavedUtc);
}
