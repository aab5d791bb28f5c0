using System;
internal static class InteractiveUser {
  public static string DownloadsDir() { return ""; }
  public static string Run(string args, int timeoutMs) { return null; }
  public static IDisposable Impersonate() { return null; }
}
