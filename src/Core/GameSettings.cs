// PLACEHOLDER (issue 5) - replaced by the real GameSettings
using System;

namespace SydeRel.Core {
  public sealed class FourStorySound {
    public Int32 MasterPercent { get; set; }
    public Int32 MusicPercent { get; set; }
    public Int32 EffectsPercent { get; set; }
    public Boolean Muted { get; set; }
  }
  public sealed class SoundSettings {
    public Int32 MusicPercent { get; set; }
    public Int32 VoiceLevel { get; set; }
    public Boolean Muted { get; set; }
  }
  public sealed class FourStorySettings {
    public String KeyPath { get; }
    public String GameLanguage { get; set; }
    public void Save() { }
  }
  public sealed class GameConfig {
    public static GameConfig Load(String baseDir) { return new GameConfig(); }
    public void Save() { }
  }
  public static class GameSettings {
    public static void LanguageFromLocale(LaunchOptions opt, Boolean write) { }
    public static FourStorySettings Load4Story(LaunchOptions opt) { return new FourStorySettings(); }
    public static void Apply4Story(LaunchOptions opt, FourStorySettings s, Int32 width, Int32 height, Boolean windowed, String quality, FourStorySound sound, String language) { }
    public static void ApplySound4Story(FourStorySettings s, FourStorySound sound) { }
    public static FourStorySound ReadSound4Story(FourStorySettings s) { return new FourStorySound(); }
    public static void Apply(LaunchOptions opt, GameConfig gc, Int32 width, Int32 height, Boolean windowed, String quality, SoundSettings sound) { }
    public static void ApplySound(LaunchOptions opt, GameConfig gc, SoundSettings sound) { }
    public static SoundSettings ReadSound(LaunchOptions opt, GameConfig gc) { return new SoundSettings(); }
  }
}
