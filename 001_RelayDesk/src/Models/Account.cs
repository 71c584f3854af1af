/*
 * Wraps a stored account record as a bindable WPF model. Id and platform are fixed from the
 * record, while name, state and photo change through one shared setter that raises change events.
 * The computed Initials and Status are announced again whenever their source changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Imaging;

namespace RelayDesk.Models;

internal sealed class Account : INotifyPropertyChanged
{
    private string _name;
    private AccountState _state;
    private BitmapSource _profilePhoto;

    public Account(AccountRecord record)
    {
        Id = record.Id;
        Platform = record.Platform;
        _name = record.Name;
        (Tint, Ink) = Colors[record.Id.ToByteArray()[0] % Colors.Length];
    }

    public Guid Id { get; }
    public MessagingPlatform Platform { get; }

    public System.Windows.Media.Brush Tint { get; }
    public System.Windows.Media.Brush Ink { get; }
    public string Initials => MakeInitials(Name);

    public BitmapSource ProfilePhoto { get => _profilePhoto; set => Set(ref _profilePhoto, value); }
    /// <summary>
    /// Initials is computed from Name, so it is announced only when Set reports a real change.
    /// </summary>
    public string Name { get => _name; set { if (Set(ref _name, value)) PropertyChanged?.Invoke(this, new(nameof(Initials))); } }
    /// <summary>
    /// Status likewise follows State.
    /// </summary>
    public AccountState State { get => _state; set { if (Set(ref _state, value)) PropertyChanged?.Invoke(this, new(nameof(Status))); } }

    public string Status => State switch
    {
        AccountState.Opening => "Connecting",
        AccountState.LinkRequired => "Ready to link",
        AccountState.Connected => "Linked",
        AccountState.CheckService => "Check " + Platform + " Web",
        AccountState.PlanRequired => "Pro plan required",
        _ => "Connection unavailable",
    };

    private static readonly (System.Windows.Media.Brush, System.Windows.Media.Brush)[] Colors =
    [
        (Brush(0xdcf3ed), Brush(0x17635d)), (Brush(0xe9eafe), Brush(0x494592)),
        (Brush(0xf9e8d6), Brush(0x81481a)), (Brush(0xf5e2ed), Brush(0x883d60)),
        (Brush(0xdfeafb), Brush(0x31598c)),
    ];

    private static System.Windows.Media.SolidColorBrush Brush(int rgb)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        // Freezing makes these shared static brushes immutable, so every account can reuse them.
        brush.Freeze();
        return brush;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string property = null)
    {
        // An equal value raises no event and returns false, so dependent properties stay quiet
        // too.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new(property));
        return true;
    }

    /// <summary>
    /// A null separator splits on whitespace, and text elements keep combined characters whole, so
    /// "ada  lovelace king" gives "AL".
    /// </summary>
    internal static string MakeInitials(string name) => string.Concat(name.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Take(2).Select(word => System.Globalization.StringInfo.GetNextTextElement(word).ToUpperInvariant()));
}
