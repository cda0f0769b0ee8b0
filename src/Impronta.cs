/*
 * Computes a file's SHA-256 as lowercase hex with no separators. The file is opened with sharing
 * that lets other processes keep writing to it or deleting it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
namespace SeldeZa {
  /// <summary>Impronta SHA-256 di un file.</summary>
  public static class Impronta {
    public static string Sha256(string path) {
      using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
      using (var sha = SHA256.Create()) {
        byte[] h = sha.ComputeHash(fs);
        return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
      }
    }
  }
}
