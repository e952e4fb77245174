using System;
using System.IO;
using System.Text.Json;

namespace VpnClient.Services
{
    /// <summary>
    /// Modelo de configuración persistente del cliente.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Defaults to empty rather than null, so a file without this field still yields an empty
        /// name.
        /// </summary>
        public string Username { get; set; } = string.Empty;
        public string? GroupValue { get; set; }
        public string? GroupDisplayName { get; set; }
        public bool HasConfiguredGroup { get; set; }
    }

    /// <summary>
    /// Servicio para leer y guardar la configuración persistente de los usuarios
    /// en %LOCALAPPDATA%\MELSARIX_VPN\settings.json.
    /// </summary>
    public static class SettingsService
    {
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MELSARIX_VPN",
            "settings.json");

        /// <summary>
        /// Carga la configuración guardada o retorna una instancia por defecto.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    // System.Text.Json matches property names case-sensitively by default. A file
                    // containing only null deserializes to null and falls through to the defaults.
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    if (settings != null)
                    {
                        return settings;
                    }
                }
            }
            catch
            {
                // Ante cualquier corrupción de archivo, retornar settings vacíos por defecto
            }

            // Reached when the file is missing, unreadable, malformed or null. A bad file stays in
            // place until the next Save overwrites it.
            return new AppSettings();
        }

        /// <summary>
        /// Guarda la configuración de forma indentada en AppData.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Property names are written as declared, which is what Load expects to read.
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                // Replaces the whole file. Any failure is swallowed, so a save can fail to persist
                // without any notice.
                File.WriteAllText(SettingsFilePath, json);
            }
            catch
            {
                // Fallar silenciosamente para evitar cuelgues a los usuarios
            }
        }
    }
}
