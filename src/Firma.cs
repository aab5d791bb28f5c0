/*
 * Checks a downloaded executable's Authenticode signature with WinVerifyTrust, then reads the
 * signer certificate and requires its simple name to equal an expected publisher exactly. The
 * one-argument overload supplies the built-in publisher name. The file-info struct is copied into
 * unmanaged memory for the native call and freed before the certificate is read. Any exception
 * becomes a false result, with its message in `why`.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

// Verifica della firma digitale Authenticode su un eseguibile scaricato:
// passa da WinVerifyTrust e controlla anche che a firmare sia l'editore atteso.
internal static class Firma
{
    private const string Editore = "Software Esempio di Mario Bianchi";

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    // Senza parametro `editore` è il controllo che conta per l'utente: una
    // firma autentica fissata a Microsoft o a una CA non basta, il cartiglio
    // deve essere il nostro.
    public static bool Valida(string path, out string why)
    {
        return Valida(path, Editore, out why);
    }

    // Oltre all'autenticità della firma, il nome del firmatario deve
    // coincidere esattamente con `editore`.
    public static bool Valida(string path, string editore, out string why)
    {
        // On success `why` stays null; every false return sets it.
        why = null;
        try
        {
            var info = new WINTRUST_FILE_INFO
            {
                cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path,
            };
            // WINTRUST_DATA only points at this buffer through pFile, so the buffer must stay
            // allocated until WinVerifyTrust returns.
            IntPtr pInfo = Marshal.AllocHGlobal(info.cbStruct);
            try
            {
                // The buffer is freshly allocated and holds no earlier structure, so there is
                // nothing old to release first.
                Marshal.StructureToPtr(info, pInfo, false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2,                    // WTD_UI_NONE
                    fdwRevocationChecks = 0x00000001,  // WTD_REVOKE_WHOLECHAIN
                    dwUnionChoice = 1,                 // WTD_CHOICE_FILE
                    pFile = pInfo,
                    dwProvFlags = 0x00000080,          // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // generic WinTrust
                // Any nonzero result rejects the file; for example r = -1 is shown as
                // "0xFFFFFFFF".
                int r = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                if (r != 0)
                {
                    why = "Windows non riconosce la firma (0x" + r.ToString("X8") + ")";
                    return false;
                }
            }
            finally
            {
                // Releases the unmanaged copy of the path string made by StructureToPtr, and must
                // run before the buffer itself is freed.
                Marshal.DestroyStructure(pInfo, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pInfo);
            }

            // Reached only after WinVerifyTrust returned zero; the signer certificate is read from
            // the file again to check its name.
            var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            string who = cert.GetNameInfo(X509NameType.SimpleName, false);
            // The ordinal comparison needs the same case and every character to match.
            if (!String.Equals(who, editore, StringComparison.Ordinal))
            {
                why = "firmato da \"" + who + "\"";
                return false;
            }
            return true;
        }
        catch (Exception e) { why = e.Message; return false; }
    }

    /// <summary>
    /// Field order and the Unicode charset must match the native layout; hFile and pgKnownSubject
    /// stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public Int32 cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public String pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Fields not set in the initializer stay zero, so no state action, state handle or signature
    /// settings are passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public Int32 cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public Int32 dwUIChoice;
        public Int32 fdwRevocationChecks;
        public Int32 dwUnionChoice;
        public IntPtr pFile;
        public Int32 dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public Int32 dwProvFlags;
        public Int32 dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
