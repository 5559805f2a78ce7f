/*
 * Keeps install paths free of reparse points: Ensure creates a directory only when no existing
 * part of its path is one, and NoLinks is the check itself.
 */
using System;
using System.IO;
using System.Security;

namespace TordaRex
{
    internal static class PrivateInstallDirectory
    {
        internal static string DefaultRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TordaRex"); }
        }

        // The per-user profile's inherited access keeps the directory private; only links and files are refused.
        internal static void Ensure(string path)
        {
            path = Path.GetFullPath(path);
            NoLinks(path);
            if (File.Exists(path)) throw new SecurityException("Installation directory expected");
            Directory.CreateDirectory(path);
            // Repeated after creation to cover ancestors just created.
            NoLinks(path);
        }

        internal static void NoLinks(string path)
        {
            // Walks up to the root, where GetDirectoryName gives null; parts that do not exist yet
            // are skipped.
            for (string p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p))
                if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw new SecurityException("Linked installation path");
        }
    }
}
