// PLACEHOLDER (issue 6) - replaced by the real GuardTicket and LaunchToken
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SydeRel.Core {
  public enum GuardTransport { None, Website, LoginServer }

  public sealed class GuardTicketResult {
    public Boolean Ok { get; set; }
    public Int32 Result { get; set; }
    public Int32 TtlSeconds { get; set; }
    public String Ticket { get; set; }
    public String Error { get; set; }
    public String EnvValue { get { return Ok ? Ticket : ""; } }
  }

  public static class GuardTicket {
    public const String EnvName = "VELTEDOR_GUARD_TICKET";
    public static String LauncherVersion { get { return Patcher.CurrentVersion.ToString(); } }
    public static String Variant { get { return Brand.ProductName; } }
    public static class LoginServer {
      public static Task<GuardTicketResult> FetchAsync(String host, Int32 port, String launcherVersion, CancellationToken ct, Action<String> log) { throw new NotImplementedException(); }
    }
    public static class Website {
      public static Task<String> FetchAsync(String url, Action<String> log, Int32 timeoutMs) { throw new NotImplementedException(); }
    }
  }

  public static class LaunchToken {
    public static String Create(Int64 seconds, Byte[] key) { throw new NotImplementedException(); }
  }
}
