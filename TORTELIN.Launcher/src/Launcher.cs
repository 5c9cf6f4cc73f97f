/*
 * Main applies the expiry gate, then registers a per-user URL scheme that points back at this
 * executable. When started with one matching link, it saves the chain text from the link to a
 * file. A named mutex allows one launcher per session, and a second launcher started by a link
 * exits quietly. The first instance unpacks the embedded zip into a per-user folder, starts the
 * application and waits for it to exit.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TORTELIN
{
    internal static class Launcher
    {
        /// <summary>
        /// Returns the SHA-256 digest as hex with the dashes removed, and is used only to compare
        /// two byte arrays.
        /// </summary>
        static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
[STAThread]
static void Main(string[] args)
{
    if (!BetaExpiry.AllowStart()) return;
    try
    {
        // Registration runs on every start, so the handler follows the executable if it moves. The
        // empty catch lets launching continue after any registry or file error.
        using (RegistryKey root = Registry.CurrentUser.CreateSubKey("Software\\Classes\\tortelin-hangar"))
        {
            root.SetValue("", "URL:TORTELIN Hangar CCU");
            root.SetValue("URL Protocol", "");
            using (RegistryKey cmd = root.CreateSubKey("shell\\open\\command"))
                cmd.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
        }
        if (args.Length == 1)
        {
            Uri uri;
            if (Uri.TryCreate(args[0], UriKind.Absolute, out uri)
                && uri.Scheme == "tortelin-hangar" && uri.Host == "chain")
            {
                string chain = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
                // Empty text, text over 1000 characters and any control character (codes 0 to 31)
                // are rejected, so no file is written.
                if (chain.Length > 0 && chain.Length <= 1000
                    && !Regex.IsMatch(chain, @"[\x00-\x1f]"))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTELIN", "HangarCCU", "Data");
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "open-chain.txt"), chain, new UTF8Encoding(false));
                }
            }
        }
    }
    catch { }
            bool first;
            using (Mutex mutex = new Mutex(true, @"Local\TORTELIN-HangarCCU-Launcher", out first))
            {
                // A second launcher started by a link has already saved its chain above, so it
                // exits without a message.
                if (!first && args.Length == 1) return;
                if (!first)
                {
                    MessageBox.Show("TORTELIN Hangar & CCU est déjà ouvert. Retrouve sa fenêtre dans la barre des tâches.", "TORTELIN");
                    return;
                }
                try
                {
                    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTELIN", "HangarCCU", "app-0.3.48");
                    Directory.CreateDirectory(root);
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TORTELIN.Payload"))
                    using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        // The trailing separator stops the prefix test from accepting sibling
                        // folders whose names only begin with the root name.
                        string rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            if (entry.FullName.EndsWith("/")) continue;
                            string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                            if (!target.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                                throw new Exception("Archive interne invalide.");
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            using (Stream input = entry.Open())
                            using (MemoryStream memory = new MemoryStream())
                            {
                                input.CopyTo(memory);
                                byte[] bytes = memory.ToArray();
                                // Files that already match byte for byte are left untouched, so
                                // repeat launches rewrite only changed or missing files.
                                if (!File.Exists(target) || Hash(File.ReadAllBytes(target)) != Hash(bytes))
                                    File.WriteAllBytes(target, bytes);
                            }
                        }
                    }
                    ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(root, "TORTELIN.Hangar.exe"));
                    psi.WorkingDirectory = root; psi.UseShellExecute = false;
                    using (Process proc = Process.Start(psi)) proc.WaitForExit();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Impossible de lancer TORTELIN :\n" + ex.Message, "TORTELIN Hangar & CCU", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Reached only by the first instance, which created the mutex owned.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
