using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace VpnClient.Services
{
    /// <summary>
    /// Servicio modular que extrae automáticamente los binarios (openconnect.exe, DLLs de Cygwin/Wintun y scripts)
    /// embebidos como recursos en la carpeta local del usuario en AppData\Local\MELSARIX_VPN\openconnect.
    /// Esto permite mantener el cliente portable como un solo archivo .exe sin necesidad de descargas externas.
    /// </summary>
    public static class BinaryExtractorService
    {
        /// <summary>
        /// Per-user cache folder. Extraction writes here, and it is the first place searched for
        /// the executable.
        /// </summary>
        private static readonly string TargetDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MELSARIX_VPN",
            "openconnect");

        private const string ExecutableName = "openconnect.exe";
        private const string ResourceNamespacePrefix = "VpnClient.Resources.OpenConnect.";

        /// <summary>
        /// Asegura que los binarios estén presentes y devuelve la ruta absoluta al ejecutable openconnect.exe.
        /// Extrae primero los recursos embebidos y luego busca en AppData, en ProgramData, en la carpeta del programa y en el PATH.
        /// </summary>
        public static async Task<string> EnsureBinariesAndGetExecutablePathAsync()
        {
            // Extraction runs before every lookup so the cached copy matches this build. It is
            // preferred over the shared ProgramData folder, where another user may have put a file.
            await ExtractEmbeddedResourcesIfAvailableAsync();

            // 1. Verificar AppData (caché de extracciones previas)
            var appDataExe = Path.Combine(TargetDirectory, ExecutableName);
            if (File.Exists(appDataExe)) return appDataExe;

            // 2. Verificar carpeta compartida (ProgramData)
            var svcExe = Path.Combine("C:\\ProgramData\\MELSARIX_VPN\\openconnect", ExecutableName);
            if (File.Exists(svcExe)) return svcExe;

            // 3. Verificar carpeta de la aplicación (BaseDirectory) - útil si el usuario coloca los binarios manualmente
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                var localExe = Path.Combine(baseDir, ExecutableName);
                if (File.Exists(localExe)) return localExe;
            }

            // 4. Verificar en PATH del sistema
            var systemPath = FindInSystemPath(ExecutableName);
            if (!string.IsNullOrEmpty(systemPath)) return systemPath;

            // Reached only when none of the four locations holds the executable. The message names
            // the cache folder as a place to copy it by hand.
            throw new FileNotFoundException(
                $"No se encontró '{ExecutableName}'.\n\n" +
                $"Para funcionamiento portátil (un solo .exe), coloca '{ExecutableName}' y sus librerías en la carpeta 'Resources/OpenConnect' del proyecto y vuelve a compilar.\n" +
                $"Alternativamente, puedes instalarlo en el sistema o copiarlo en:\n{TargetDirectory}");
        }

        /// <summary>
        /// Ruta del script vpnc-script-win.js (o vpnc-script.js), si está disponible.
        /// </summary>
        public static string? GetScriptPath()
        {
            // Synchronously check if scripts are extracted or present
            foreach (var scriptName in new[] { "vpnc-script-win.js", "vpnc-script.js" })
            {
                // Each script name is tried in all three folders before the next name, so
                // vpnc-script-win.js in any folder wins over vpnc-script.js. As for the
                // executable, the cache comes before ProgramData; scripts are not searched for on
                // PATH.
                var appDataPath = Path.Combine(TargetDirectory, scriptName);
                if (File.Exists(appDataPath)) return appDataPath;

                var svcPath = Path.Combine("C:\\ProgramData\\MELSARIX_VPN\\openconnect", scriptName);
                if (File.Exists(svcPath)) return svcPath;

                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    var localPath = Path.Combine(baseDir, scriptName);
                    if (File.Exists(localPath)) return localPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Escanea los recursos embebidos en el ensamblado y extrae cualquier archivo que encuentre
        /// en la carpeta de destino. Esto es muy útil para que desarrolladores agreguen más binarios o librerías
        /// sin necesidad de modificar el código.
        /// </summary>
        public static void ExtractEmbeddedResourcesIfAvailable(string? customTargetDirectory = null)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(ResourceNamespacePrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // With no embedded files, nothing is created and the lookup falls through to the other
            // folders.
            if (resourceNames.Count == 0) return;

            var folder = customTargetDirectory ?? TargetDirectory;
            Directory.CreateDirectory(folder);

            var versionFile = Path.Combine(folder, ".version");
            var currentVersion = assembly.GetName().Version?.ToString() ?? "1.0.0.0";

            // Si la versión coincide y el ejecutable ya existe, no se vuelve a extraer
            if (File.Exists(versionFile) && string.Equals(File.ReadAllText(versionFile), currentVersion, StringComparison.Ordinal))
            {
                // Skips only when the marker matches and the executable is present. A deleted
                // executable makes every file extract again.
                if (File.Exists(Path.Combine(folder, ExecutableName))) return;
            }

            var allExtracted = true;
            foreach (var resourceName in resourceNames)
            {
                try
                {
                    // Example: "VpnClient.Resources.OpenConnect.openconnect.exe" becomes
                    // "openconnect.exe". Files from subfolders land as dotted names in this one
                    // folder.
                    var relativePath = resourceName.Substring(ResourceNamespacePrefix.Length);
                    var destinationPath = Path.Combine(folder, relativePath);

                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream == null) continue;

                    // FileMode.Create overwrites the old copy. A file held open by a running
                    // tunnel raises IOException and keeps its previous contents.
                    using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    stream.CopyTo(fileStream);
                }
                catch (IOException)
                {
                    // El archivo está en uso; se omite la actualización de este archivo en esta ocasión.
                    allExtracted = false;
                }
                catch (Exception)
                {
                    allExtracted = false;
                }
            }

            try
            {
                // The marker is written only when every file was written, so a skipped file is
                // extracted again on the next run.
                if (allExtracted) File.WriteAllText(versionFile, currentVersion);
            }
            catch { }
        }

        public static Task ExtractEmbeddedResourcesIfAvailableAsync(string? customTargetDirectory = null)
        {
            // Runs on the thread pool so the file copying does not block the caller's thread.
            return Task.Run(() => ExtractEmbeddedResourcesIfAvailable(customTargetDirectory));
        }

        private static string? FindInSystemPath(string fileName)
        {
            var pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(pathEnv)) return null;

            // Empty PATH entries are dropped, and entries that form an invalid path are ignored.
            foreach (var dir in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var fullPath = Path.Combine(dir.Trim(), fileName);
                    if (File.Exists(fullPath)) return fullPath;
                }
                catch { /* Ignorar entradas de PATH inválidas */ }
            }
            return null;
        }
    }
}
