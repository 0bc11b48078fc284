// PLACEHOLDER
using System;
namespace SydeRel.Core {
  public static class FourStory {
    public static void CleanupForbidden(String baseDir, Action<String> log) { }
    public static void PrepareStart(String baseDir, String clientExePath, Action<String> log) { }
  }
}
