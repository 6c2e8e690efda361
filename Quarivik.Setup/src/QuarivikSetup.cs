/*
 * Installs a launcher and its uninstaller into a user-chosen local folder, touching only per-user
 * locations. SetupWindow gathers the folder and the desktop choice, then calls
 * InstallerEngine.Install. Install validates the path, takes a per-folder named mutex, and stages
 * payload files from EmbeddedPayload. It checks their SHA-256 digests and swaps them into place,
 * keeping a rollback copy of any old files. Integrate then creates shortcuts, rewrites the JSON
 * marker that proves ownership, and writes an uninstall entry under the current user's registry
 * hive. Uninstall and update validation reuse Owned, so every destructive step first confirms the
 * folder holds a matching record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Quarivik.Setup {
    /// <summary>
    /// Reads payload files and their expected digests from manifest resources of the running
    /// assembly; the digest table is loaded once in the constructor, so a missing or malformed
    /// PayloadHashes.json fails construction before any file is written.
    /// </summary>
    internal sealed class EmbeddedPayload : IPayload {
        private readonly Dictionary<string, string> hashes;
        public EmbeddedPayload() {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PayloadHashes.json"))
            using (var reader = new StreamReader(stream))
                hashes = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
        }
        public Stream Open(string name) {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload." + name);
            if (stream == null) throw new InvalidDataException("Falta un archivo del instalador: " + name);
            return stream;
        }
        /// <summary>
        /// A name with no entry throws KeyNotFoundException, which Install treats like any other
        /// failure and rolls back.
        /// </summary>
        public string Hash(string name) { return hashes[name]; }
    }

    /// <summary>
    /// Serialized as the marker file; Owned accepts a folder only when product matches
    /// InstallerEngine.Product and location equals the normalized folder.
    /// </summary>
    internal sealed class InstallRecord {
        public string product = InstallerEngine.Product;
        public string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public string location;
        public string launcherHash;
        public string uninstallerHash;
        /// <summary>
        /// Starts empty, but a record read from disk may still carry null here, which is why every
        /// reader applies ?? new string[0].
        /// </summary>
        public string[] shortcuts = new string[0];
    }

    internal static class InstallerEngine {
        internal const string Product = "quarivik-launcher-v1";
        internal const string Launcher = "NorveRia.exe";
        internal const string Uninstaller = "UninstallNorveRia.exe";
        /// <summary>
        /// A file by this name, holding a matching record, is what lets Install overwrite a
        /// non-empty folder and lets uninstall delete anything.
        /// </summary>
        internal const string Marker = ".quarivik-launcher-install.json";
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorveRia";
        internal static readonly string DefaultFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Quarivik Launcher");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Returns 64 lowercase hex characters: BitConverter yields "AB-CD-…", the dashes are
        /// removed and the rest is lowercased, which the ordinal comparison in ValidateUpdateTarget
        /// relies on.
        /// </summary>
        internal static string Digest(string path) {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Rejects null, blank and relative input, then returns the full path with trailing
        /// separators trimmed, so the same folder always produces the same string for marker and
        /// registry comparisons.
        /// </summary>
        internal static string Normalize(string path) {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new InvalidDataException("Elige una ruta local absoluta.");
            var target = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Traces: "C:\" trims to "C:" (length 2) and is rejected as a whole drive; "C:\A" has
            // length 4 and passes; UNC and "\\?\" forms start with two backslashes; any colon
            // after the drive letter, as in "C:\a:b", is rejected.
            if (target.StartsWith(@"\\", StringComparison.Ordinal) || target.Length <= 3 || target.IndexOf(':', 2) >= 0)
                throw new InvalidDataException("Elige una carpeta local, no una unidad completa o ruta de red.");
            var game = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarivik", "Game");
            // Checked both ways, so the launcher folder can neither sit inside the game folder nor
            // contain it.
            if (Inside(target, game) || Inside(game, target))
                throw new InvalidDataException("El launcher debe instalarse separado de la carpeta del juego.");
            NoReparse(target);
            return target;
        }

        /// <summary>
        /// Equality counts as inside; the appended separator keeps "C:\Games2" from matching root
        /// "C:\Games", while "C:\Games\x" matches. Comparison ignores case.
        /// </summary>
        internal static bool Inside(string path, string root) {
            return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks from the path up through every ancestor; any existing entry carrying the
        /// ReparsePoint attribute throws, and components that do not exist yet are skipped, so a
        /// folder not yet created still passes.
        /// </summary>
        internal static void NoReparse(string path) {
            var current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("La carpeta contiene un enlace o junction. Elige una ubicación directa.");
                var parent = Path.GetDirectoryName(current);
                // The walk ends at the root, where GetDirectoryName yields null or the same path.
                if (parent == current) break;
                current = parent;
            }
        }

        /// <summary>
        /// Normalizes, refuses a marker that is itself a link, and requires the marker to exist; a
        /// malformed file makes the deserializer throw, so a corrupt record never counts as
        /// ownership.
        /// </summary>
        internal static InstallRecord Owned(string target) {
            target = Normalize(target);
            var marker = Path.Combine(target, Marker);
            NoReparse(marker);
            if (!File.Exists(marker)) throw new InvalidDataException("La carpeta no pertenece a este instalador de Quarivik.");
            var record = Json.Deserialize<InstallRecord>(File.ReadAllText(marker));
            if (record == null || record.product != Product || !string.Equals(target, record.location, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("El registro de instalación no coincide con la carpeta.");
            return record;
        }

        /// <summary>
        /// Opening an existing executable read-write with FileShare.None throws while any process
        /// holds it open, so a running launcher stops install or uninstall before a file is moved.
        /// </summary>
        private static void CheckClosed(string target) {
            foreach (var name in new[] { Launcher, Uninstaller }) {
                var path = Path.Combine(target, name);
                NoReparse(path);
                if (File.Exists(path))
                    using (var ignored = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
        }

        /// <summary>
        /// Lowercasing before hashing makes differently cased spellings of one folder share a lock;
        /// the Local\ prefix scopes the mutex to the session, and 24 hex characters keep 96 bits of
        /// the hash.
        /// </summary>
        private static string MutexName(string target) {
            using (var sha = SHA256.Create())
                return @"Local\PridaZa_" + BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(target.ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
        }

        /// <summary>
        /// Deletes only the three known names, and removes the folder only if nothing else remains,
        /// so unexpected entries leave it in place.
        /// </summary>
        private static void CleanStage(string folder) {
            if (!Directory.Exists(folder)) return;
            NoReparse(folder);
            foreach (var name in new[] { Launcher, Uninstaller, Marker }) {
                var path = Path.Combine(folder, name);
                NoReparse(path);
                if (File.Exists(path)) File.Delete(path);
            }
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder, false);
        }

        internal static InstallRecord Install(string selected, IPayload payload, Action<string> testFault) {
            var target = Normalize(selected);
            bool owned = false;
            using (var mutex = new Mutex(false, MutexName(target))) {
                try {
                    // WaitOne(0) never blocks; an abandoned mutex means the previous holder exited
                    // without releasing, and ownership is still granted.
                    try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Hay otra instalación o desinstalación en curso.");
                    // An empty or missing folder is a fresh install; a non-empty one must already
                    // hold a valid marker, or Owned throws here.
                    if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) Owned(target);
                    CheckClosed(target);
                    Directory.CreateDirectory(target); NoReparse(target);
                    // Both work folders sit inside the target, so the later File.Move calls are
                    // renames within one folder tree.
                    var stage = Path.Combine(target, ".setup-" + Guid.NewGuid().ToString("N"));
                    var rollback = Path.Combine(target, ".previous-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(stage); Directory.CreateDirectory(rollback);
                    var names = new[] { Launcher, Uninstaller, Marker };
                    var moved = new List<string>();
                    var written = new List<string>();
                    try {
                        // Each executable is written with CreateNew and its digest checked before
                        // any installed file is touched, so a bad payload leaves the old install
                        // intact.
                        foreach (var name in new[] { Launcher, Uninstaller }) {
                            var path = Path.Combine(stage, name);
                            using (var source = payload.Open(name))
                            using (var destination = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                source.CopyTo(destination);
                            if (!string.Equals(Digest(path), payload.Hash(name), StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("La verificación del instalador falló: " + name);
                        }
                        var record = new InstallRecord { location = target, launcherHash = payload.Hash(Launcher), uninstallerHash = payload.Hash(Uninstaller) };
                        // Shortcuts from the previous record are carried over so a later uninstall
                        // still finds them.
                        if (File.Exists(Path.Combine(target, Marker))) record.shortcuts = Owned(target).shortcuts ?? new string[0];
                        File.WriteAllText(Path.Combine(stage, Marker), Json.Serialize(record), new UTF8Encoding(false));
                        // Checked again right before the swap, since time has passed since the
                        // first checks.
                        NoReparse(target);
                        CheckClosed(target);
                        // Order is Launcher, Uninstaller, Marker, so the marker claims the folder
                        // only after both executables are in place; moved and written record
                        // exactly what rollback must undo.
                        foreach (var name in names) {
                            var path = Path.Combine(target, name);
                            NoReparse(path);
                            if (File.Exists(path)) { File.Move(path, Path.Combine(rollback, name)); moved.Add(name); }
                            File.Move(Path.Combine(stage, name), path); written.Add(name);
                            // The callback runs after each file is placed; an exception it throws
                            // goes through the same rollback as a real failure.
                            if (testFault != null) testFault(name);
                        }
                        // Backups are discarded best-effort after success; anything left is
                        // retried by CleanStage in the finally block.
                        foreach (var name in moved)
                            try { File.Delete(Path.Combine(rollback, name)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        return record;
                    } catch {
                        foreach (var name in written) {
                            var path = Path.Combine(target, name);
                            if (File.Exists(path)) File.Delete(path);
                        }
                        foreach (var name in moved) {
                            var saved = Path.Combine(rollback, name);
                            if (File.Exists(saved)) File.Move(saved, Path.Combine(target, name));
                        }
                        throw;
                    } finally {
                        try { CleanStage(stage); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        try { CleanStage(rollback); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                } finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Sets a property on a late-bound COM object through reflection, since the shortcut object
        /// has no compile-time type here.
        /// </summary>
        private static void ComProperty(object instance, string name, object value) {
            instance.GetType().InvokeMember(name, BindingFlags.SetProperty, null, instance, new object[] { value });
        }

        /// <summary>
        /// CreateShortcut on an existing .lnk path loads it, so TargetPath returns where it points;
        /// both COM objects are released in finally even if a call throws.
        /// </summary>
        internal static string ShortcutTarget(string path) {
            object shell = null, link = null;
            try {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                return (string)link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null);
            } finally {
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Refuses to overwrite a shortcut that points elsewhere; one already pointing at exe is
        /// saved again with the same settings. exe must be a full path, which Integrate guarantees
        /// through Normalize.
        /// </summary>
        private static void Shortcut(string path, string exe) {
            NoReparse(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            NoReparse(Path.GetDirectoryName(path));
            if (File.Exists(path) && !string.Equals(Path.GetFullPath(ShortcutTarget(path)), exe, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Ya existe un acceso directo diferente: " + Path.GetFileName(path));
            object shell = null, link = null;
            try {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                ComProperty(link, "TargetPath", exe);
                ComProperty(link, "WorkingDirectory", Path.GetDirectoryName(exe));
                ComProperty(link, "Description", "Instalar, actualizar y jugar Quarivik");
                // Uses the first icon embedded in the launcher executable.
                ComProperty(link, "IconLocation", exe + ",0");
                link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            } finally {
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Each shortcut is tried on its own and its error collected, so a failed shortcut still
        /// lets the marker and registry entry be written before the combined error is thrown.
        /// </summary>
        internal static void Integrate(InstallRecord record, bool desktop) {
            var target = Normalize(record.location);
            var exe = Path.Combine(target, Launcher);
            var shortcuts = new List<string>(record.shortcuts ?? new string[0]);
            var errors = new List<string>();
            var menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Quarivik", "Quarivik.lnk");
            try { Shortcut(menu, exe); if (!shortcuts.Contains(menu)) shortcuts.Add(menu); } catch (Exception exception) { errors.Add(exception.Message); }
            if (desktop) {
                var desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quarivik.lnk");
                try { Shortcut(desktopLink, exe); if (!shortcuts.Contains(desktopLink)) shortcuts.Add(desktopLink); } catch (Exception exception) { errors.Add(exception.Message); }
            }
            record.shortcuts = shortcuts.ToArray();
            // Rewritten with the final shortcut list so uninstall knows which links it created.
            File.WriteAllText(Path.Combine(target, Marker), Json.Serialize(record), new UTF8Encoding(false));
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                key.SetValue("DisplayName", "Quarivik Launcher");
                key.SetValue("DisplayVersion", record.version);
                key.SetValue("Publisher", "Quarivik");
                key.SetValue("InstallLocation", target);
                key.SetValue("DisplayIcon", exe + ",0");
                // The path is quoted so spaces in the folder do not split the command.
                key.SetValue("UninstallString", "\"" + Path.Combine(target, Uninstaller) + "\" --uninstall");
                key.SetValue("QuietUninstallString", "\"" + Path.Combine(target, Uninstaller) + "\" --uninstall --quiet");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size is in kilobytes: 3,000,000 + 500,000 bytes gives 3,500,000 / 1024 = 3417;
                // Math.Min caps it at int.MaxValue before the cast.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, (new FileInfo(exe).Length + new FileInfo(Path.Combine(target, Uninstaller)).Length) / 1024), RegistryValueKind.DWord);
            }
            if (errors.Count > 0) throw new IOException(string.Join("; ", errors.ToArray()));
        }

        /// <summary>
        /// Only the two locations Integrate creates qualify, so a marker listing any other path
        /// never causes it to be deleted.
        /// </summary>
        private static bool AllowedShortcut(string path) {
            return string.Equals(path, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quarivik.lnk"), StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Quarivik", "Quarivik.lnk"), StringComparison.OrdinalIgnoreCase);
        }

        internal static void UninstallFromWorker(string selected, bool integrate) {
            var target = Normalize(selected);
            bool owned = false;
            using (var mutex = new Mutex(false, MutexName(target))) {
                try {
                    try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Hay otra instalación o desinstalación en curso.");
                    // Ownership is confirmed before any shortcut, key or file is removed.
                    var record = Owned(target);
                    CheckClosed(target);
                    if (integrate) {
                        foreach (var shortcut in record.shortcuts ?? new string[0])
                            if (AllowedShortcut(shortcut) && File.Exists(shortcut)) {
                                NoReparse(shortcut);
                                // A listed shortcut is deleted only if it still points at this
                                // folder's launcher.
                                if (string.Equals(Path.GetFullPath(ShortcutTarget(shortcut)), Path.Combine(target, Launcher), StringComparison.OrdinalIgnoreCase))
                                    File.Delete(shortcut);
                            }
                        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                            if (key != null && string.Equals(key.GetValue("InstallLocation") as string, target, StringComparison.OrdinalIgnoreCase)) {
                                key.Close(); Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                            }
                    }
                    foreach (var name in new[] { Launcher, Uninstaller, Marker }) {
                        var path = Path.Combine(target, name); NoReparse(path); if (File.Exists(path)) File.Delete(path);
                    }
                    // The folder is removed only when empty, so user files or leftover work
                    // folders keep it.
                    if (!Directory.EnumerateFileSystemEntries(target).Any()) Directory.Delete(target, false);
                } finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Offers the registered folder only if it still passes Owned; a moved, deleted or
        /// mismatched install falls back to DefaultFolder.
        /// </summary>
        internal static string PreviousOrDefault() {
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
                var value = key == null ? null : key.GetValue("InstallLocation") as string;
                if (!string.IsNullOrEmpty(value)) try { return Owned(value).location; } catch { }
            }
            return DefaultFolder;
        }

        /// <summary>
        /// Accepts only strict subfolders of InstallerTests beside the executable; the folder
        /// itself is rejected.
        /// </summary>
        internal static string FixtureRoot(string input) {
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallerTests");
            var target = Normalize(input);
            if (!Inside(target, root) || string.Equals(target, root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Las pruebas deben estar en una subcarpeta InstallerTests junto al ejecutable.");
            return target;
        }

        /// <summary>
        /// Requires an owned folder whose launcher digest equals previousHash, which must be
        /// exactly 64 lowercase hex characters, and whose assembly version is lower than this
        /// setup's; it returns the normalized folder.
        /// </summary>
        internal static string ValidateUpdateTarget(string selected, string previousHash) {
            var target = Normalize(selected);
            Owned(target);
            var exe = Path.Combine(target, Launcher);
            NoReparse(exe);
            if (previousHash == null || previousHash.Length != 64 ||
                !previousHash.All(c => "0123456789abcdef".Contains(c)) || Digest(exe) != previousHash)
                throw new IOException("El launcher instalado cambió. Vuelve a abrirlo y comprobar actualizaciones.");
            if (AssemblyName.GetAssemblyName(exe).Version >= Assembly.GetExecutingAssembly().GetName().Version)
                throw new IOException("El instalador no es más reciente que el launcher instalado.");
            return target;
        }
    }

    internal sealed class SetupWindow : Form {
        private readonly TextBox folder;
        private readonly CheckBox desktop;
        private readonly Label status;
        private readonly Button action, open, browse;
        /// <summary>
        /// Null until Install succeeds; afterwards the action button closes the window and the open
        /// button starts the launcher from this folder.
        /// </summary>
        private string installed;
        private readonly Color bronze = Color.FromArgb(191, 151, 95);
        public SetupWindow() {
            Text = "Instalar Quarivik Launcher";
            ClientSize = new Size(610, 360);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.FromArgb(20, 20, 23);
            ForeColor = Color.Gainsboro;
            Font = new Font("Segoe UI", 10);
            using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("Quarivik.ico"))
                if (icon != null) Icon = new Icon(icon);
            var title = new Label { Text = "QUARIVIK", Font = new Font("Cambria", 28, FontStyle.Bold), ForeColor = bronze, AutoSize = true, Location = new Point(28, 22) };
            Controls.Add(title);
            Controls.Add(new Label { Text = "Instala el launcher para descargar, actualizar y abrir el juego.", AutoSize = true, Location = new Point(30, 88) });
            Controls.Add(new Label { Text = "Carpeta del launcher", AutoSize = true, Location = new Point(30, 132), ForeColor = bronze });
            // Read-only, so the path changes only through the browse dialog; it starts from
            // PreviousOrDefault.
            folder = new TextBox { Text = InstallerEngine.PreviousOrDefault(), Location = new Point(30, 157), Size = new Size(448, 27), ReadOnly = true, BackColor = Color.FromArgb(33, 32, 34), ForeColor = Color.Gainsboro };
            Controls.Add(folder);
            browse = new Button { Text = "Elegir...", Location = new Point(488, 154), Size = new Size(92, 32) };
            Controls.Add(browse);
            browse.Click += delegate {
                using (var choose = new FolderBrowserDialog { Description = "Elige la carpeta donde instalar Quarivik Launcher", SelectedPath = folder.Text })
                    if (choose.ShowDialog(this) == DialogResult.OK) folder.Text = choose.SelectedPath;
            };
            desktop = new CheckBox { Text = "Crear acceso directo en el escritorio", Checked = true, AutoSize = true, Location = new Point(30, 201) };
            Controls.Add(desktop);
            status = new Label { Text = "El juego se descarga al abrir el launcher. No requiere permisos de administrador.", Location = new Point(30, 237), Size = new Size(550, 48), ForeColor = Color.Silver };
            Controls.Add(status);
            action = new Button { Text = "Instalar", Location = new Point(425, 298), Size = new Size(155, 38), BackColor = bronze, ForeColor = Color.Black, FlatStyle = FlatStyle.Flat };
            Controls.Add(action);
            open = new Button { Text = "Abrir launcher", Location = new Point(255, 298), Size = new Size(155, 38), Visible = false };
            Controls.Add(open);
            action.Click += new EventHandler(Install);
            open.Click += delegate { Process.Start(new ProcessStartInfo(Path.Combine(installed, InstallerEngine.Launcher)) { WorkingDirectory = installed, UseShellExecute = true }); Close(); };
        }
        private void Install(object sender, EventArgs args) {
            // After a successful install the same button has become Close.
            if (installed != null) { Close(); return; }
            // Refresh paints the status before the install, which blocks the UI thread.
            action.Enabled = false; browse.Enabled = false; status.Text = "Instalando y verificando archivos..."; Refresh();
            try {
                var record = InstallerEngine.Install(folder.Text, new EmbeddedPayload(), null);
                installed = record.location;
                // A shortcut or registry failure does not undo the files; the window still reports
                // the launcher as installed and offers to open it.
                try { InstallerEngine.Integrate(record, desktop.Checked); status.Text = "Listo. Abre el launcher para instalar o actualizar Quarivik."; }
                catch (Exception integrationFailure) { status.Text = "Launcher instalado. No se pudieron crear todos los accesos: " + integrationFailure.Message; }
                action.Text = "Cerrar"; open.Visible = true; desktop.Enabled = false;
            } catch (Exception failure) { status.Text = "No se pudo instalar: " + failure.Message; browse.Enabled = true; }
            finally { action.Enabled = true; }
        }
    }
}
