/*
 * Describes one selectable interface language: its culture, the command that selects it, a
 * localization key and a flag image.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System;

namespace FenvaTia.NET.Models;

public class InterfaceLanguageModel
{
    public string Name { get; }
    /// <summary>
    /// e.g. Name "en-US" gives the key "language.en-US".
    /// </summary>
    public string Label => $"language.{Name}";
    public ICommand Selector { get; }
    public CultureInfo Culture { get; }
    /// <summary>
    /// Builds a new BitmapImage on every read, e.g. "de-DE" loads Ressources/Flags/de-DE.png from
    /// the application's resources.
    /// </summary>
    public BitmapImage Flag => new BitmapImage(new Uri("pack://application:,,,/Ressources/Flags/" + Name + ".png"));
    public static readonly List<string> SupportedLanguages = new(2) { "en-US", "de-DE" };

    public InterfaceLanguageModel(string name, ICommand selector, CultureInfo culture)
    {
        Name = name;
        Selector = selector;
        Culture = culture;
    }
}
