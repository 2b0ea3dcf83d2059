/*
 * Installs a bundled 32-bit esent.dll into the Windows Live Contacts folder, but only on Windows
 * build 26100 or later. Main reads the build number from the registry, loads the embedded
 * resource, checks it against a fixed SHA-256 digest and its PE header, and stops early if the
 * installed file already matches. After the user confirms, Apply writes the bytes to a temporary
 * file beside the target, verifies them, and swaps them in, keeping a timestamped backup of any
 * existing DLL. Any exception ends in an error dialog and exit code 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace _24H2Fixer
{
    /// <summary>
    /// Result of Apply; Backup stays null when there was no earlier DLL or when the target already
    /// matched.
    /// </summary>
    internal sealed class FixResult
    {
        internal bool AlreadyApplied;
        internal string Target;
        internal string Backup;
    }

    internal static class FixEngine
    {
        /// <summary>
        /// Lowercase hex with no separators, the same form Hash returns, so a plain string
        /// comparison works.
        /// </summary>
        internal const string PayloadSha256 = "6c1a9d38c30d8ef5e72d2a7d5921f2c15b0fa521333752884a58a2c69815e97e";

        /// <summary>
        /// For example, build 22631 returns false and Main exits with an information message.
        /// </summary>
        internal static bool NeedsFix(int build)
        {
            return build >= 26100;
        }

        internal static byte[] Payload()
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Veltelix.Payload.esent.dll"))
            {
                // The resource name must match the embedded name exactly, or the stream is null.
                if (input == null) throw new InvalidOperationException("Falta el archivo de compatibilidad incluido.");
                using (MemoryStream output = new MemoryStream())
                {
                    input.CopyTo(output);
                    return output.ToArray();
                }
            }
        }

        internal static string Hash(byte[] data)
        {
            // BitConverter yields uppercase pairs joined by dashes, such as "6C-1A-…", so the
            // dashes are stripped and the text lowercased to match PayloadSha256.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        internal static void Validate(byte[] data)
        {
            if (Hash(data) != PayloadSha256) throw new InvalidDataException("esent.dll no coincide con la copia de CrossTalk verificada.");
            // Checks the MZ signature; the 64-byte minimum guarantees that the offset field at
            // byte 60 can be read.
            if (data.Length < 64 || data[0] != 0x4D || data[1] != 0x5A) throw new InvalidDataException("No es una DLL de Windows.");
            int pe = BitConverter.ToInt32(data, 60);
            // Requires the "PE\0\0" signature, read little-endian as 0x00004550, and the Machine
            // field 0x014C (x86); pe + 6 keeps both reads inside the array.
            if (pe < 0 || pe + 6 > data.Length || BitConverter.ToUInt32(data, pe) != 0x00004550 || BitConverter.ToUInt16(data, pe + 4) != 0x014C)
                throw new InvalidDataException("Se necesita la DLL de 32 bits para Windows Live Contacts.");
        }

        internal static FixResult Apply(string directory, byte[] data)
        {
            Validate(data);
            if (!Directory.Exists(directory) || !File.Exists(Path.Combine(directory, "wlcomm.exe")))
                throw new DirectoryNotFoundException("No se encontró Windows Live Contacts. Instala primero Contacts.msi.");

            string target = Path.Combine(directory, "esent.dll");
            // Calling Apply twice returns AlreadyApplied on the second call without writing
            // anything.
            if (File.Exists(target) && Hash(File.ReadAllBytes(target)) == PayloadSha256)
                return new FixResult { AlreadyApplied = true, Target = target };

            // The temporary file sits in the target folder, so Replace and Move stay on one
            // volume; the GUID keeps names unique.
            string temporary = Path.Combine(directory, "esent.dll.veltelix-" + Guid.NewGuid().ToString("N") + ".tmp");
            string backup = null;
            try
            {
                File.WriteAllBytes(temporary, data);
                // Re-reading checks the bytes actually written to disk, not the buffer in memory.
                Validate(File.ReadAllBytes(temporary));
                if (File.Exists(target))
                {
                    // The timestamp goes down to ten-millionths of a second and uses the invariant
                    // culture, so each backup gets a distinct, unlocalized name.
                    backup = target + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ", CultureInfo.InvariantCulture);
                    File.Replace(temporary, target, backup);
                }
                else
                {
                    File.Move(temporary, target);
                }
                Validate(File.ReadAllBytes(target));
                return new FixResult { Target = target, Backup = backup };
            }
            finally
            {
                // After a successful Replace or Move the temporary file is gone, so this only
                // removes leftovers from a failure.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal static int WindowsBuild()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                int build;
                // A missing value becomes an empty string through Convert.ToString, so TryParse
                // fails and the exception is thrown.
                if (key == null || !Int32.TryParse(Convert.ToString(key.GetValue("CurrentBuildNumber")), out build))
                    throw new InvalidOperationException("No se pudo identificar la versión de Windows.");
                return build;
            }
        }

        internal static string ContactsDirectory()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // Falls back when the x86 folder path comes back empty.
            if (String.IsNullOrEmpty(programFiles)) programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return Path.Combine(programFiles, "Windows Live", "Contacts");
        }
    }

    public class MainForm : Form
    {
        private const string TitleText = "Compatibilidad de Veltelix Messenger 2009";

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            try
            {
                if (!FixEngine.NeedsFix(FixEngine.WindowsBuild()))
                {
                    MessageBox.Show("Esta corrección solo es necesaria en Windows 11 24H2 o posterior.", TitleText, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string directory = FixEngine.ContactsDirectory();
                byte[] payload = FixEngine.Payload();
                // Validating before the prompt makes a bad payload fail before the user is asked
                // anything.
                FixEngine.Validate(payload);
                string current = Path.Combine(directory, "esent.dll");
                if (File.Exists(current) && FixEngine.Hash(File.ReadAllBytes(current)) == FixEngine.PayloadSha256)
                {
                    MessageBox.Show("La corrección ya está instalada.", TitleText, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DialogResult answer = MessageBox.Show(
                    "Se instalará la copia compatible de esent.dll usada por CrossTalk en:\n\n" + directory + "\n\nEl archivo está incluido y se comprobará su integridad. No se modifican System32 ni los archivos de Windows.\n\nCierra Messenger y Windows Live Contacts antes de continuar. Si ya existe otra DLL en esa carpeta, se guardará una copia de seguridad.\n\n¿Quieres aplicar la corrección?",
                    TitleText, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes) return;
                // Apply checks the payload and the existing file again, since the folder may
                // change while the dialog is open.
                FixResult result = FixEngine.Apply(directory, payload);
                string message = result.AlreadyApplied ? "La corrección ya estaba instalada." : "Corrección instalada. Ya puedes iniciar Veltelix Messenger 2009.";
                if (result.Backup != null) message += "\n\nCopia de seguridad:\n" + result.Backup;
                MessageBox.Show(message, TitleText, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo completar la corrección:\n\n" + ex.Message, TitleText, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A nonzero exit code signals failure; the early returns leave it at 0.
                Environment.ExitCode = 1;
            }
        }
    }
}
