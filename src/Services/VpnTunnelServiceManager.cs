/*
 * Installs, starts and checks the Windows service that hosts the tunnel; its binary is a copy of
 * the running executable, started with --service. The unelevated side calls
 * RequestElevatedInstall, which relaunches this executable through a UAC prompt with
 * --install-service and its own process id. InstallService, whose launcherProcessId is that
 * requesting process, writes each step to install.log in the shared data folder. The requester
 * tails that log into a progress callback until the elevated process exits, then polls
 * IsServiceRunning and the client's pipe check to decide success. The status helpers turn failures
 * into false rather than throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace VpnClient.Services;

public static class VpnTunnelServiceManager
{
    public const string ServiceName = "MELSARIXVpnTunnel";
    public const string ServiceDisplayName = "MELSARIX VPN Tunnel Service";

    /// <summary>
    /// SharedProgramDataDir is a const, so these static readonly paths can use it even though it is
    /// declared below them.
    /// </summary>
    public static readonly string ServiceDir = Path.Combine(SharedProgramDataDir, "service");

    public static readonly string ServiceExePath = Path.Combine(ServiceDir, "MELSARIXVpnTunnelService.exe");

    public const string SharedProgramDataDir = @"C:\ProgramData\MELSARIX_VPN";

    /// <summary>
    /// Scans every installed service for a case-insensitive name match; an error during enumeration
    /// reads as not installed.
    /// </summary>
    public static bool IsServiceInstalled()
    {
        try
        {
            return ServiceController.GetServices().Any(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only the Running state counts, so StartPending or Paused give false; for a service that does
    /// not exist, reading Status throws and the catch returns false.
    /// </summary>
    public static bool IsServiceRunning()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true at once when the service is already running; otherwise it starts the service
    /// and waits up to 5 seconds. A timeout throws from WaitForStatus, and that, like a missing
    /// service or a failed start, ends in false.
    /// </summary>
    public static bool TryStartService()
    {
        try
        {
            if (!IsServiceInstalled()) return false;
            if (IsServiceRunning()) return true;

            using var sc = new ServiceController(ServiceName);
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Escribe mensajes de progreso en el log de instalación para diagnóstico del instalador elevado.
    /// </summary>
    private static void LogInstall(string message)
    {
        try
        {
            // The folder is created first because this is the first call of an install; each line
            // gets a local HH:mm:ss prefix, and every failure is swallowed so logging never aborts
            // the install.
            Directory.CreateDirectory(SharedProgramDataDir);
            string logFile = Path.Combine(SharedProgramDataDir, "install.log");
            File.AppendAllText(logFile, $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Instala el servicio en modo elevado administrador bajo demanda. launcherProcessId is the
    /// window that requested the elevated install and waits for it; it is not closed.
    /// </summary>
    public static bool InstallService(out string errorMessage, int launcherProcessId = 0)
    {
        // Returns true only when the service ends up running; every exception, including those
        // thrown for sc.exe failures, is caught at the end and becomes false, with its message in
        // errorMessage and the log.
        errorMessage = string.Empty;
        try
        {
            LogInstall($"Iniciando instalación del servicio {ServiceName}...");

            /* 1. Terminar procesos previos locales para liberar handles de archivos bloqueados */
            int currentPid = Environment.ProcessId;
            // Ends every other process named VpnClient but spares this one and launcherProcessId,
            // so the window waiting for the install survives; the default 0 spares nothing extra.
            // Each kill takes the whole process tree and waits up to 2 seconds, and failures are
            // ignored.
            foreach (var proc in Process.GetProcessesByName("VpnClient"))
            {
                if (proc.Id != currentPid && proc.Id != launcherProcessId)
                {
                    try { proc.Kill(entireProcessTree: true); proc.WaitForExit(2000); } catch { }
                }
            }
            // Also ends any process running the service binary, so the file replaced below is not
            // held open.
            foreach (var proc in Process.GetProcessesByName("MELSARIXVpnTunnelService"))
            {
                try { proc.Kill(entireProcessTree: true); proc.WaitForExit(2000); } catch { }
            }

            /* 2. Detener servicio antiguo si existe y esperar a que se detenga por completo */
            if (IsServiceInstalled())
            {
                LogInstall($"Deteniendo servicio previo {ServiceName}...");
                try
                {
                    using (var sc = new ServiceController(ServiceName))
                    {
                        // Sends Stop only when the service is not already stopping, then waits up
                        // to 8 seconds; a failed stop or timeout is ignored, and the copy below
                        // relies on its own retries.
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            if (sc.Status != ServiceControllerStatus.StopPending)
                            {
                                try { sc.Stop(); } catch { }
                            }
                            try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(8)); } catch { }
                        }
                    }
                }
                catch { }
            }

            Directory.CreateDirectory(ServiceDir);
            string oconnDir = Path.Combine(SharedProgramDataDir, "openconnect");
            Directory.CreateDirectory(oconnDir);

            string? sourcePath = Environment.ProcessPath;
            // Falls back to the first command-line argument when the runtime reports no process
            // path.
            if (sourcePath == null) sourcePath = Environment.GetCommandLineArgs()[0];

            // A source path that does not exist skips the binary update without error, and the
            // install continues with whatever file is already in place.
            if (File.Exists(sourcePath))
            {
                // The copy is skipped when this process already runs from the installed path,
                // since a file cannot be copied onto itself.
                if (!string.Equals(sourcePath, ServiceExePath, StringComparison.OrdinalIgnoreCase))
                {
                    LogInstall("Actualizando binario del servicio en ProgramData...");
                    bool copied = false;
                    // Makes up to 6 attempts. Each first tries a plain overwrite; on IOException
                    // it moves the current binary aside to '.old', deleting any older '.old', and
                    // copies into the freed name. If that also fails the loop sleeps 500 ms, so
                    // giving up takes about 3 seconds of waiting. Any other exception from the
                    // first copy leaves the loop at once and fails the install.
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            File.Copy(sourcePath, ServiceExePath, overwrite: true);
                            copied = true;
                            break;
                        }
                        catch (IOException)
                        {
                            try
                            {
                                string destOld = ServiceExePath + ".old";
                                if (File.Exists(destOld)) File.Delete(destOld);
                                File.Move(ServiceExePath, destOld);
                                File.Copy(sourcePath, ServiceExePath, overwrite: true);
                                copied = true;
                                break;
                            }
                            catch
                            {
                                Thread.Sleep(500);
                            }
                        }
                    }
                    // Failing every attempt aborts through the outer catch before any service
                    // registration.
                    if (!copied) throw new IOException($"No se pudo actualizar '{ServiceExePath}' porque está bloqueado por el sistema.");
                }
            }

            LogInstall("Extrayendo binarios de OpenConnect y controlador Wintun...");
            BinaryExtractorService.ExtractEmbeddedResourcesIfAvailable(oconnDir);

            // If extraction left no openconnect.exe, every file in the current user's local
            // application data openconnect folder is copied in, overwriting by name; each failed
            // copy is skipped.
            if (!File.Exists(Path.Combine(oconnDir, "openconnect.exe")))
            {
                string userBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELSARIX_VPN", "openconnect");
                if (Directory.Exists(userBase))
                {
                    foreach (var file in Directory.GetFiles(userBase))
                    {
                        try { File.Copy(file, Path.Combine(oconnDir, Path.GetFileName(file)), overwrite: true); } catch { }
                    }
                }
            }

            /* 3. Registrar o actualizar servicio */
            LogInstall("Registrando servicio en Service Control Manager...");
            // The same command line is used for both create and config, so an existing
            // registration is repointed to the freshly copied binary.
            string quotedServicePath = $"\"{ServiceExePath}\" --service";

            if (!IsServiceInstalled())
            {
                // sc.exe takes options as 'name= value', with a space after the equals sign; the
                // service is registered to start automatically.
                using var createProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = $"create {ServiceName} binPath= \"{quotedServicePath}\" start= auto displayname= \"{ServiceDisplayName}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                createProc?.WaitForExit();
                // If Process.Start returned null, ExitCode through ?. is null, which is not equal
                // to 0, so that case also throws, with an empty code in the message.
                if (createProc?.ExitCode != 0) throw new InvalidOperationException($"sc.exe create terminó con el código {createProc?.ExitCode}.");
            }
            else
            {
                // An already registered service is reconfigured instead, with the same path, start
                // type and display name.
                using var configProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = $"config {ServiceName} binPath= \"{quotedServicePath}\" start= auto displayname= \"{ServiceDisplayName}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                configProc?.WaitForExit();
                if (configProc?.ExitCode != 0) throw new InvalidOperationException($"sc.exe config terminó con el código {configProc?.ExitCode}.");
            }

            using var descProc = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = $"description {ServiceName} \"Servicio de conexion VPN institucional MELSARIX para usuarios sin privilegios\"",
                CreateNoWindow = true,
                UseShellExecute = false
            });
            // The description is cosmetic; its exit code is not checked.
            descProc?.WaitForExit();

            /* 4. Configurar permisos SDDL */
            LogInstall("Configurando permisos de seguridad SDDL para usuarios estándar...");
            try
            {
                // Replaces the service's security descriptor with the SDDL string below; any
                // failure, including a non-zero exit, is ignored and the install goes on.
                using var accessProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = $"sdset {ServiceName} \"D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPWPDTLOCRRC;;;AU)(A;;CCLCSWRPWPDTLOCRRC;;;IU)\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                accessProc?.WaitForExit();
            }
            catch { }

            /* 5. Iniciar servicio */
            LogInstall($"Iniciando servicio {ServiceName}...");
            // Starts the service through sc.exe only when it is not running yet, then waits up to
            // 6 seconds; a timed-out wait is swallowed because the check after this block decides.
            if (!IsServiceRunning())
            {
                using var startProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = $"start {ServiceName}",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                startProc?.WaitForExit();

                /* Esperar a que el servicio llegue al estado Running (máx 6s) */
                try
                {
                    using (var sc = new ServiceController(ServiceName))
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(6));
                    }
                }
                catch { }
            }
            // This final check makes the method fail whenever the service never reached Running,
            // whatever sc.exe reported.
            if (!IsServiceRunning()) throw new InvalidOperationException("El servicio no llegó a ejecutarse.");

            LogInstall("Servicio instalado e iniciado exitosamente.");
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            LogInstall("ERROR durante la instalación: " + ex.Message);
            return false;
        }
    }

    public static bool UninstallService(out string errorMessage)
    {
        // Runs sc.exe stop and then sc.exe delete, waiting for each without checking exit codes,
        // so the method returns true even when no service existed; false comes only when sc.exe
        // cannot be started.
        errorMessage = string.Empty;
        try
        {
            using (var proc = Process.Start(new ProcessStartInfo { FileName = "sc.exe", Arguments = $"stop {ServiceName}", CreateNoWindow = true, UseShellExecute = false }))
            {
                proc?.WaitForExit();
            }
            using (var proc = Process.Start(new ProcessStartInfo { FileName = "sc.exe", Arguments = $"delete {ServiceName}", CreateNoWindow = true, UseShellExecute = false }))
            {
                proc?.WaitForExit();
            }
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Dispara la elevación UAC y monitorea en tiempo real el archivo de log de instalación
    /// escribiendo cada línea en el callback proporcionado.
    /// </summary>
    public static bool RequestElevatedInstall(Action<string>? progressCallback = null)
    {
        try
        {
            string? currentExePath = Environment.ProcessPath;
            // The same executable is relaunched, so its path is required; an empty path ends in
            // false.
            if (currentExePath == null) currentExePath = Environment.GetCommandLineArgs()[0];

            if (string.IsNullOrEmpty(currentExePath)) return false;

            /* Borrar el log de instalación anterior para que el monitor solo muestre líneas nuevas */
            string logFile = Path.Combine(SharedProgramDataDir, "install.log");
            try { if (File.Exists(logFile)) File.Delete(logFile); } catch { }

            if (progressCallback != null)
                progressCallback("[SISTEMA] Solicitando permisos de Administrador a Windows (UAC)...");

            // The 'runas' verb needs UseShellExecute and makes Windows show the UAC prompt. Output
            // cannot be redirected in this mode, so progress arrives only through the log file.
            var startInfo = new ProcessStartInfo
            {
                FileName = currentExePath,
                // The installer skips this process when it closes the other VpnClient processes.
                Arguments = $"--install-service {Environment.ProcessId}",
                Verb = "runas",
                UseShellExecute = true
            };

            Process? proc;
            try
            {
                // Declining the UAC prompt surfaces as a Win32Exception from Process.Start, which
                // is reported as a cancellation and returned as false.
                proc = Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                if (progressCallback != null) progressCallback("[AVISO] Se canceló la solicitud de permisos en la pantalla de Windows.");
                return false;
            }

            // Shell execution can return no process object; that is treated as failure.
            if (proc == null) return false;
            using var elevatedProcess = proc;

            if (progressCallback != null)
                progressCallback("[SISTEMA] Permisos de Administrador concedidos. Instalando servicio...");

            /* Monitorear el proceso elevado mientras escribe líneas al log */
            // A log that could not be deleted above is read from its current end.
            long lastPos = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            // Polls every 250 ms, forwarding lines the elevated installer appended since lastPos.
            // It reads once more after exit so lines written just before the end are not lost.
            // With no callback, ReadNewLogLines returns at once and this loop only waits for the
            // exit.
            while (!proc.HasExited)
            {
                proc.WaitForExit(250);
                ReadNewLogLines(logFile, ref lastPos, progressCallback);
            }
            ReadNewLogLines(logFile, ref lastPos, progressCallback);

            // The installer's exit code is only reported; success is judged by the checks below.
            if (progressCallback != null)
                progressCallback($"[SISTEMA] Proceso instalador finalizado (código: {proc.ExitCode}).");

            /* Verificar que el servicio realmente quedó corriendo */
            if (progressCallback != null)
                progressCallback("[SISTEMA] Verificando disponibilidad del servicio y canal IPC (NamedPipe)...");

            // Makes up to 15 rounds; each needs the service running and a pipe answer from
            // VpnTunnelClient.IsServiceAvailable with the argument 1000. Failed rounds sleep 400
            // ms, so at least 6 seconds pass before the fallback.
            for (int i = 0; i < 15; i++)
            {
                if (VpnTunnelServiceManager.IsServiceRunning() && VpnTunnelClient.IsServiceAvailable(1000))
                {
                    if (progressCallback != null)
                        progressCallback("[SISTEMA] Servicio verificado y canal IPC activo.");
                    return true;
                }
                Thread.Sleep(400);
            }

            /* Fallback: el servicio está corriendo aunque el pipe aún no conecte */
            if (VpnTunnelServiceManager.IsServiceRunning())
            {
                if (progressCallback != null)
                    progressCallback("[SISTEMA] Servicio detectado en ejecución.");
                return true;
            }

            // Reaching this point means the service is not running, whatever exit code the
            // installer returned.
            if (progressCallback != null)
                progressCallback("[ERROR] El servicio no se encuentra en ejecución tras la instalación.");
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception goes to the callback, if there is one, and gives false.
            if (progressCallback != null)
                progressCallback("[ERROR] Error durante la elevación: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Lee líneas nuevas del archivo de log desde la última posición conocida
    /// y las envía al callback de progreso.
    /// </summary>
    private static void ReadNewLogLines(string logFile, ref long lastPos, Action<string>? callback)
    {
        // Without a callback nothing is read and lastPos stays put; a missing file simply waits
        // for the next poll.
        if (callback == null || !File.Exists(logFile)) return;
        try
        {
            // FileShare.ReadWrite lets the log be opened while the elevated installer keeps
            // appending to it; each call reopens the file.
            using var fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Only growth past lastPos is read, so a shorter log, for example a recreated one,
            // yields nothing until it grows beyond the old offset. Example: with lastPos 120 and
            // length 180, bytes 120 to 179 are read and lastPos becomes 180.
            if (fs.Length > lastPos)
            {
                fs.Seek(lastPos, SeekOrigin.Begin);
                using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines are dropped; every other line goes to the callback unchanged,
                    // timestamp included.
                    if (!string.IsNullOrWhiteSpace(line)) callback(line);
                }
                // Once ReadLine returns null the reader has consumed the stream to its end, so the
                // stream position is the right new offset even though StreamReader reads ahead in
                // blocks.
                lastPos = fs.Position;
            }
        }
        catch { }
    }
}
