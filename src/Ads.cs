/*
 * Reads the text of an NTFS alternate data stream by opening the name "path:stream" through the
 * Win32 CreateFile call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace SeldeZa {
  public static class Ads {
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tpl);

    public static string Leggi(string path, string flusso) {
      using (var h = CreateFile(path + ":" + flusso, 0x80000000, 7, IntPtr.Zero, 3, 0, IntPtr.Zero)) {
        // A missing stream or a failed open returns null rather than throwing, so callers can
        // treat null as "no stream".
        if (h.IsInvalid) return null;
        using (var fs = new FileStream(h, FileAccess.Read))
        using (var sr = new StreamReader(fs)) return sr.ReadToEnd();
      }
    }
  }
}
