using System;
using System.IO;

/// <summary>Registro del servizio e dell'agente che il servizio avvia, nei dati della macchina.</summary>
internal static class ServiceLog
{
    public static void Write(string text)
    {
        try
        {
            Directory.CreateDirectory(Program.MachineDataDir);
            File.AppendAllText(Path.Combine(Program.MachineDataDir, "service.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + "\r\n");
        }
        catch { }
    }
}
