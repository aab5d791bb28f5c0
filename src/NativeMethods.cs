using System;
using System.Runtime.InteropServices;

// Le chiamate a user32 di MainForm, ClipboardSync e InputInjector.
internal static class NativeMethods
{
    [DllImport("user32.dll", EntryPoint = "AddClipboardFormatListener", SetLastError = true)]
    private static extern bool AddClipboardFormatListenerUser32(IntPtr hwnd);

    /// <summary>La finestra riceve WM_CLIPBOARDUPDATE a ogni copia. Dove user32 non c'è (Mono)
    /// risponde false invece di lanciare: MainForm.Init la chiama senza try.</summary>
    public static bool AddClipboardFormatListener(IntPtr hwnd)
    {
        try { return AddClipboardFormatListenerUser32(hwnd); }
        catch (EntryPointNotFoundException) { return false; }
        catch (DllNotFoundException) { return false; }
    }

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hwnd);
}
