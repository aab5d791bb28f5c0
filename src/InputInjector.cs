using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Mouse e tastiera del tecnico sullo schermo condiviso: i messaggi della pagina diventano eventi
// di SendInput. Le posizioni sono frazioni (0..1) dello schermo scelto con SetScreen, quello dei
// fotogrammi di ScreenCapture; Stop rilascia i pulsanti e i tasti rimasti giù.
internal class InputInjector
{
    // Pulsanti come MouseEvent.button della pagina: 0 sinistro, 1 centrale, 2 destro.
    private static readonly uint[] Down = { NativeMethods.MOUSEEVENTF_LEFTDOWN, NativeMethods.MOUSEEVENTF_MIDDLEDOWN, NativeMethods.MOUSEEVENTF_RIGHTDOWN };
    private static readonly uint[] Up = { NativeMethods.MOUSEEVENTF_LEFTUP, NativeMethods.MOUSEEVENTF_MIDDLEUP, NativeMethods.MOUSEEVENTF_RIGHTUP };

    // Tasti che vanno mandati come estesi: Pag su/giu', Fine, Home, frecce, Ins, Canc, Win, Menu,
    // "/" del tastierino, Bloc Num (senza, alcune applicazioni li prendono per il tastierino).
    private static readonly HashSet<int> Extended = new HashSet<int>
    {
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90
    };

    private readonly HashSet<int> buttons = new HashSet<int>();
    private readonly HashSet<int> keys = new HashSet<int>();
    private int screen = -1;

    public void Handle(Dictionary<string, object> m)
    {
        Screen[] all = Screen.AllScreens;
        Rectangle b = screen >= 0 && screen < all.Length ? all[screen].Bounds : Screen.PrimaryScreen.Bounds;
        Send(Events(m, b, SystemInformation.VirtualScreen));
    }

    public void Stop()
    {
        Send(Release());
    }

    public void SetScreen(int i)
    {
        screen = i;
    }

    /// <summary>Gli eventi per SendInput di un messaggio della pagina; screen e desk sono i limiti
    /// dello schermo scelto e del desktop virtuale. Tiene il conto di pulsanti e tasti giù.</summary>
    internal List<NativeMethods.INPUT> Events(Dictionary<string, object> m, Rectangle screen, Rectangle desk)
    {
        List<NativeMethods.INPUT> list = new List<NativeMethods.INPUT>();
        object t; m.TryGetValue("t", out t);
        switch (t as string)
        {
            case "mm":
                int x = screen.Left + (int)Math.Round(Num(m, "x") * (screen.Width - 1));
                int y = screen.Top + (int)Math.Round(Num(m, "y") * (screen.Height - 1));
                list.Add(Mouse(Absolute(x, desk.Left, desk.Width), Absolute(y, desk.Top, desk.Height), 0,
                    NativeMethods.MOUSEEVENTF_MOVE | NativeMethods.MOUSEEVENTF_ABSOLUTE | NativeMethods.MOUSEEVENTF_VIRTUALDESK));
                break;
            case "md":
                int bd = (int)Num(m, "b");
                list.Add(Mouse(0, 0, 0, Down[bd]));
                buttons.Add(bd);
                break;
            case "mu":
                int bu = (int)Num(m, "b");
                list.Add(Mouse(0, 0, 0, Up[bu]));
                buttons.Remove(bu);
                break;
            case "wh":
                // deltaY della pagina: circa 100 per scatto, positivo verso il basso; per Windows
                // uno scatto e' 120, positivo verso l'alto.
                list.Add(Mouse(0, 0, (int)Math.Round(-Num(m, "dy") * 1.2), NativeMethods.MOUSEEVENTF_WHEEL));
                break;
            case "kd":
                int kd = (int)Num(m, "k");
                list.Add(Key(kd, 0));
                keys.Add(kd);
                break;
            case "ku":
                int ku = (int)Num(m, "k");
                list.Add(Key(ku, NativeMethods.KEYEVENTF_KEYUP));
                keys.Remove(ku);
                break;
            case "txt":
                foreach (char c in Convert.ToString(m["text"]))
                {
                    list.Add(Unicode(c, 0));
                    list.Add(Unicode(c, NativeMethods.KEYEVENTF_KEYUP));
                }
                break;
        }
        return list;
    }

    /// <summary>Gli eventi che rilasciano pulsanti e tasti ancora giù; poi non ne risulta piu' nessuno.</summary>
    internal List<NativeMethods.INPUT> Release()
    {
        List<NativeMethods.INPUT> list = new List<NativeMethods.INPUT>();
        foreach (int b in buttons) list.Add(Mouse(0, 0, 0, Up[b]));
        foreach (int k in keys) list.Add(Key(k, NativeMethods.KEYEVENTF_KEYUP));
        buttons.Clear();
        keys.Clear();
        return list;
    }

    // Un pixel del desktop virtuale in unita' assolute (0..65535 sul desktop virtuale): Windows
    // riporta n a pixel come inizio + n * larghezza / 65536, quindi arrotondo per eccesso.
    private static int Absolute(int pixel, int start, int size)
    {
        return (int)(((long)(pixel - start) * 65536 + size - 1) / size);
    }

    private static double Num(Dictionary<string, object> m, string k)
    {
        return Convert.ToDouble(m[k]);
    }

    private static NativeMethods.INPUT Mouse(int dx, int dy, int data, uint flags)
    {
        NativeMethods.INPUT i = new NativeMethods.INPUT { type = NativeMethods.INPUT_MOUSE };
        i.u.mi.dx = dx;
        i.u.mi.dy = dy;
        i.u.mi.mouseData = data;
        i.u.mi.dwFlags = flags;
        return i;
    }

    private static NativeMethods.INPUT Key(int vk, uint flags)
    {
        NativeMethods.INPUT i = new NativeMethods.INPUT { type = NativeMethods.INPUT_KEYBOARD };
        i.u.ki.wVk = (ushort)vk;
        i.u.ki.dwFlags = flags | (Extended.Contains(vk) ? NativeMethods.KEYEVENTF_EXTENDEDKEY : 0);
        return i;
    }

    private static NativeMethods.INPUT Unicode(char c, uint flags)
    {
        NativeMethods.INPUT i = new NativeMethods.INPUT { type = NativeMethods.INPUT_KEYBOARD };
        i.u.ki.wScan = c;
        i.u.ki.dwFlags = flags | NativeMethods.KEYEVENTF_UNICODE;
        return i;
    }

    private static void Send(List<NativeMethods.INPUT> list)
    {
        if (list.Count > 0)
            NativeMethods.SendInput((uint)list.Count, list.ToArray(), Marshal.SizeOf(typeof(NativeMethods.INPUT)));
    }
}
