/*
 * Checks a file's Authenticode signature with WinVerifyTrust and, when it is valid, extracts the
 * signer's CN from the certificate. Any exception leaves the result marked invalid. Results are
 * cached per path, case-insensitively, under a lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
namespace SeldeZa {
  public static class Firma {
    public class Esito { public bool Valida; public string Editore; }
    /// <summary>
    /// The cache key is the path only, so a file replaced on disk keeps its old verdict until the
    /// cache is cleared.
    /// </summary>
    static readonly Dictionary<string, Esito> cache = new Dictionary<string, Esito>(StringComparer.OrdinalIgnoreCase);

    [DllImport("wintrust.dll", CharSet=CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);
    static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    struct WINTRUST_DATA {
      public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData;
      public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice; public IntPtr pFile;
      public uint dwStateAction; public IntPtr hWVTStateData; public IntPtr pwszURLReference;
      public uint dwProvFlags; public uint dwUIContext; public IntPtr pSignatureSettings;
    }
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    struct WINTRUST_FILE_INFO { public uint cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

    public static Esito Verifica(string path) {
      Esito e;
      // Only the lookup and the store are locked, and verification runs outside the lock. Two
      // threads can therefore verify the same path, and the last one to store its result wins.
      lock (cache) if (cache.TryGetValue(path, out e)) return e;
      e = new Esito();
      try {
        var fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = path };
        // The structures are copied to unmanaged memory because WinVerifyTrust receives pointers
        // to them. DestroyStructure frees the marshalled path string before the block itself is
        // freed.
        IntPtr pi = Marshal.AllocHGlobal(Marshal.SizeOf(fi)); Marshal.StructureToPtr(fi, pi, false);
        var d = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2, fdwRevocationChecks = 0, dwUnionChoice = 1, pFile = pi, dwStateAction = 0, dwProvFlags = 0x00001000 };
        IntPtr pd = Marshal.AllocHGlobal(Marshal.SizeOf(d)); Marshal.StructureToPtr(d, pd, false);
        // Only a return value of 0 sets Valida.
        try { e.Valida = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pd) == 0; }
        finally { Marshal.FreeHGlobal(pd); Marshal.DestroyStructure(pi, typeof(WINTRUST_FILE_INFO)); Marshal.FreeHGlobal(pi); }
        if (e.Valida) {
          try { var c = X509Certificate.CreateFromSignedFile(path);
                // A subject of "CN=Esempio Srl, O=..." yields "Esempio Srl", and a quoted CN is
                // read without its quotes. When the pattern does not match, the whole subject is
                // kept. If reading the certificate fails, Editore stays null.
                var m = System.Text.RegularExpressions.Regex.Match(c.Subject, @"CN=""?([^,""]+)");
                e.Editore = m.Success ? m.Groups[1].Value : c.Subject; } catch { }
        }
      } catch { }
      // When the cache grows past 20000 entries it is emptied entirely, not trimmed.
      lock (cache) { if (cache.Count > 20000) cache.Clear(); cache[path] = e; }
      return e;
    }
  }
}
