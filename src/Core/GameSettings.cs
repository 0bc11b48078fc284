/*
 * Reads and writes the game's display, quality, sound and language settings in one of two stores:
 * registry values under HKCU, held by FourStorySettings, or a Key=Value text file in the game
 * folder, held by GameConfig. GameSettings is the entry point. A caller first gets a loaded object
 * from Load4Story or GameConfig.Load, then an Apply method converts the quality word, clamps
 * volumes to 0-100 and saves. Values that Save does not write stay as they were: the master volume
 * in the registry, and every foreign line in the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace SydeRel.Core {
  /// <summary>
  /// Carries volumes between the settings window and FourStorySettings; ApplySound4Story ignores
  /// MasterPercent, so that value only flows outward through ReadSound4Story.
  /// </summary>
  public sealed class FourStorySound {
    public Int32 MasterPercent { get; set; }
    public Int32 MusicPercent { get; set; }
    public Int32 EffectsPercent { get; set; }
    public Boolean Muted { get; set; }
  }

  /// <summary>
  /// Sound values for the file store: MusicPercent maps to the MusicVolume line, VoiceLevel to
  /// VoiceLevel and Muted to Mute as 0 or 1.
  /// </summary>
  public sealed class SoundSettings {
    public Int32 MusicPercent { get; set; }
    public Int32 VoiceLevel { get; set; }
    public Boolean Muted { get; set; }
  }

  /// <summary>
  /// Die Einstellungen des 4Story-Clients unter HKCU\KeyPath, ein Wert je Einstellung.
  /// Fehlt ein Wert, gilt die Vorgabe des Clients.
  /// </summary>
  public sealed class FourStorySettings {
    public const String Key = "Software\\4Story\\ClientSettings";
    /// <summary>
    /// Used only as the log folder in Save; it stays null unless set the way Load4Story sets it.
    /// </summary>
    internal String BaseDir;

    public String KeyPath { get { return Key; } }
    /// <summary>
    /// These initializers are the values kept when the registry key or a single value is missing.
    /// </summary>
    public Int32 Width { get; set; } = 1024;
    public Int32 Height { get; set; } = 768;
    public Boolean Windowed { get; set; } = true;
    /// <summary>0 niedrig, 1 mittel, 2 hoch.</summary>
    public Int32 Quality { get; set; } = 1;
    public Int32 MasterPercent { get; set; } = 100;
    public Int32 MusicPercent { get; set; } = 100;
    public Int32 EffectsPercent { get; set; } = 100;
    public Boolean Muted { get; set; }
    public String GameLanguage { get; set; } = "en";

    internal void Load() {
      using (var k = Registry.CurrentUser.OpenSubKey(Key, false)) {
        // Without the key, nothing is read and every property keeps its initializer.
        if (k == null) return;
        Width = ReadDword(k, "Width", Width);
        Height = ReadDword(k, "Height", Height);
        // Windowed and Mute use the fixed fallbacks 1 and 0 rather than the current property, and
        // any nonzero DWORD counts as true; for example, Windowed=0 means fullscreen.
        Windowed = ReadDword(k, "Windowed", 1) != 0;
        Quality = ReadDword(k, "Quality", Quality);
        MasterPercent = ReadDword(k, "MasterVolume", MasterPercent);
        MusicPercent = ReadDword(k, "MusicVolume", MusicPercent);
        EffectsPercent = ReadDword(k, "EffectsVolume", EffectsPercent);
        Muted = ReadDword(k, "Mute", 0) != 0;
        // If the value exists but is not a string, for example a DWORD, the as-cast yields null
        // and the previous language stays.
        GameLanguage = k.GetValue("Language", GameLanguage) as String ?? GameLanguage;
      }
    }

    /// <summary>
    /// GetValue returns def when the value is missing. Convert.ToInt32 also accepts a numeric
    /// string value such as "1280", but it throws FormatException for a non-numeric string and
    /// OverflowException for a QWORD above Int32.MaxValue, and Load does not catch either.
    /// </summary>
    private static Int32 ReadDword(RegistryKey k, String name, Int32 def) {
      return Convert.ToInt32(k.GetValue(name, def), CultureInfo.InvariantCulture);
    }

    /// <summary>Schreibt alle Werte (der Master-Wert bleibt, wie er war) und protokolliert sie.</summary>
    public void Save() {
      // CreateSubKey creates the key on the first save or opens it writable; MasterVolume is not
      // written, so whatever the client stored there stays unchanged.
      using (var k = Registry.CurrentUser.CreateSubKey(Key, true)) {
        k.SetValue("Width", Width, RegistryValueKind.DWord);
        k.SetValue("Height", Height, RegistryValueKind.DWord);
        k.SetValue("Windowed", Windowed ? 1 : 0, RegistryValueKind.DWord);
        k.SetValue("Quality", Quality, RegistryValueKind.DWord);
        k.SetValue("MusicVolume", MusicPercent, RegistryValueKind.DWord);
        k.SetValue("EffectsVolume", EffectsPercent, RegistryValueKind.DWord);
        k.SetValue("Mute", Muted ? 1 : 0, RegistryValueKind.DWord);
        // SetValue does not accept null, so a null language is stored as an empty string.
        k.SetValue("Language", GameLanguage ?? "", RegistryValueKind.String);
      }
      Program.Log(BaseDir, "4Story-Einstellungen gespeichert (HKCU\\" + Key + "): " + Width + "x" + Height +
        (Windowed ? " Fenster" : " Vollbild") + " Qualitaet=" + Quality + " Musik=" + MusicPercent +
        " Effekte=" + EffectsPercent + " Stumm=" + (Muted ? 1 : 0) + " Sprache=" + GameLanguage);
    }
  }

  /// <summary>
  /// Die Konfigurationsdatei des Spiels (FileName im Spielordner), Key=Value je Zeile. Fremde
  /// Zeilen bleiben beim Speichern erhalten; fehlt die Datei, gelten die Vorgaben.
  /// </summary>
  public sealed class GameConfig {
    public const String FileName = "config.ini";
    /// <summary>
    /// Holds every line of the file in order, including comments and unknown keys; Set edits
    /// entries in place, so Save rewrites the file with only the touched lines changed.
    /// </summary>
    private readonly List<String> _lines = new List<String>();
    private String _path;

    public static GameConfig Load(String baseDir) {
      // A missing file gives an empty line list, and the first Save then creates the file in
      // baseDir.
      var gc = new GameConfig { _path = Path.Combine(baseDir, FileName) };
      if (File.Exists(gc._path)) gc._lines.AddRange(File.ReadAllLines(gc._path));
      return gc;
    }

    public void Save() { File.WriteAllLines(_path, _lines); }

    /// <summary>
    /// Returns the index of the first line whose text before the first '=' matches key, trimmed and
    /// case-insensitive; for example, " width = 800" matches "Width". Lines starting with '=' or
    /// without '=' never match, and later duplicates are ignored.
    /// </summary>
    private Int32 Find(String key) {
      return _lines.FindIndex(l => l.IndexOf('=') > 0 && l.Substring(0, l.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    internal String Get(String key, String def) {
      int i = Find(key);
      // Returns the trimmed text after the first '=' only, so "Name=a=b" yields "a=b".
      return i < 0 ? def : _lines[i].Substring(_lines[i].IndexOf('=') + 1).Trim();
    }

    internal Int32 GetInt(String key, Int32 def) {
      // A missing key reaches TryParse as "" and a non-numeric value such as "abc" fails too; both
      // give def.
      return Int32.TryParse(Get(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : def;
    }

    internal void Set(String key, Object value) {
      // Values are formatted with the invariant culture, so numbers never get culture-specific
      // separators.
      String line = key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
      int i = Find(key);
      // Replacing at the found index keeps the key's position in the file; a new key is appended
      // at the end.
      if (i < 0) _lines.Add(line); else _lines[i] = line;
    }
  }

  /// <summary>Liest und schreibt die Spieleinstellungen fuer die Schalter und das Einstellungsfenster.</summary>
  public static class GameSettings {
    private static readonly String[] Qualities = { "low", "medium", "high" };

    /// <summary>"low", "medium", "high" als 0, 1, 2; jedes andere Wort wirft ArgumentException.</summary>
    private static Int32 QualityLevel(String quality) {
      // The match is exact and case-sensitive: "High" or "ultra" throws.
      int q = Array.IndexOf(Qualities, quality);
      if (q < 0) throw new ArgumentException("unbekannte Qualitaet: " + quality);
      return q;
    }

    /// <summary>
    /// Limits a volume to 0-100; for example, 150 becomes 100 and -5 becomes 0.
    /// </summary>
    private static Int32 Clamp(Int32 v) { return Math.Max(0, Math.Min(100, v)); }

    /// <summary>
    /// Ohne Language in launcher.ini gilt die Sprache des Systems ("de" fuer Deutsch, sonst "en");
    /// mit write schreibt ein Launcher mit Brand.WritesGameLocale sie auch als Locale des Spiels.
    /// </summary>
    public static void LanguageFromLocale(LaunchOptions opt, Boolean write) {
      // Only an empty language is filled: a German UI culture gives "de", every other culture
      // gives "en".
      if (String.IsNullOrEmpty(opt.Config.Language))
        opt.Config.Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
      if (!write || !Brand.WritesGameLocale) return;
      var gc = GameConfig.Load(opt.BaseDir);
      // When Locale already equals the language (case-sensitive), the file is neither rewritten
      // nor logged.
      if (gc.Get("Locale", null) == opt.Config.Language) return;
      gc.Set("Locale", opt.Config.Language);
      gc.Save();
      Program.Log(opt.BaseDir, "Spielsprache gesetzt: " + opt.Config.Language);
    }

    public static FourStorySettings Load4Story(LaunchOptions opt) {
      // BaseDir is set here so that Save can log into the install folder.
      var s = new FourStorySettings { BaseDir = opt.BaseDir };
      s.Load();
      return s;
    }

    /// <summary>Setzt Anzeige und Qualitaet, dazu Sound und Sprache, wenn nicht null, und speichert.</summary>
    public static void Apply4Story(LaunchOptions opt, FourStorySettings s, Int32 width, Int32 height, Boolean windowed, String quality, FourStorySound sound, String language) {
      // Converting the quality first means an unknown word throws before any property changes and
      // before anything is saved.
      s.Quality = QualityLevel(quality);
      s.Width = width;
      s.Height = height;
      s.Windowed = windowed;
      if (sound != null) ApplySound4Story(s, sound);
      if (language != null) s.GameLanguage = language;
      s.Save();
    }

    /// <summary>Musik und Effekte (je 0-100) und Stumm; die Master-Lautstaerke gehoert dem Client.</summary>
    public static void ApplySound4Story(FourStorySettings s, FourStorySound sound) {
      // Only music, effects and mute are copied; for example, MusicPercent 120 is stored as 100.
      s.MusicPercent = Clamp(sound.MusicPercent);
      s.EffectsPercent = Clamp(sound.EffectsPercent);
      s.Muted = sound.Muted;
    }

    public static FourStorySound ReadSound4Story(FourStorySettings s) {
      return new FourStorySound { MasterPercent = s.MasterPercent, MusicPercent = s.MusicPercent, EffectsPercent = s.EffectsPercent, Muted = s.Muted };
    }

    /// <summary>Wie Apply4Story, fuer Spiele mit Konfigurationsdatei.</summary>
    public static void Apply(LaunchOptions opt, GameConfig gc, Int32 width, Int32 height, Boolean windowed, String quality, SoundSettings sound) {
      // As in Apply4Story, an unknown quality throws before any line is set or the file is
      // written.
      gc.Set("Quality", QualityLevel(quality));
      gc.Set("Width", width);
      gc.Set("Height", height);
      gc.Set("Windowed", windowed ? 1 : 0);
      // ApplySound only edits lines in memory; the single Save below writes display and sound
      // together.
      if (sound != null) ApplySound(opt, gc, sound);
      gc.Save();
      Program.Log(opt.BaseDir, "Spieleinstellungen gespeichert: " + width + "x" + height + (windowed ? " Fenster" : " Vollbild") + " Qualitaet=" + quality);
    }

    /// <summary>Musik und Stimme (je 0-100) und Stumm; gespeichert wird mit gc.Save().</summary>
    public static void ApplySound(LaunchOptions opt, GameConfig gc, SoundSettings sound) {
      gc.Set("MusicVolume", Clamp(sound.MusicPercent));
      gc.Set("VoiceLevel", Clamp(sound.VoiceLevel));
      gc.Set("Mute", sound.Muted ? 1 : 0);
    }

    public static SoundSettings ReadSound(LaunchOptions opt, GameConfig gc) {
      // Missing or unreadable lines read as full volume and not muted.
      return new SoundSettings { MusicPercent = gc.GetInt("MusicVolume", 100), VoiceLevel = gc.GetInt("VoiceLevel", 100), Muted = gc.GetInt("Mute", 0) != 0 };
    }
  }
}
