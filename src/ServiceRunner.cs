internal static class ServiceRunner {
  public static void InstallService(string exe, string serverUrl, int x) { }
  public static void UninstallService() { }
  public static void RunService(string serverUrl) { }
  public static bool IsRunning { get { return false; } }
}
