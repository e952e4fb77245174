/*
 * Shows a notification-area icon with a context menu and turns menu clicks and a double-click into
 * events that the owner handles. UpdateState is the entry point for state changes: it redraws the
 * icon, rewrites the status label and tooltip, toggles the disconnect item and shows a balloon on
 * Connected. The icon is drawn at runtime into a 32x32 bitmap and converted to an Icon whose
 * previous copy is disposed on each redraw. Dispose hides the icon and releases the menu and the
 * last icon, and it runs only once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VpnClient.Models;

namespace VpnClient.Services
{
    /// <summary>
    /// Gestiona el icono persistente en la bandeja del sistema (System Tray), 
    /// dibujado programáticamente con GDI+ sin dependencias externas,
    /// y provee un menú contextual nativo.
    /// </summary>
    public sealed class TrayIconManager : IDisposable
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _contextMenu;
        private readonly ToolStripMenuItem _statusItem;
        private readonly ToolStripMenuItem _openItem;
        private readonly ToolStripMenuItem _consoleItem;
        private readonly ToolStripMenuItem _disconnectItem;
        private readonly ToolStripMenuItem _exitItem;

        /// <summary>
        /// Owned clone of the icon on display; it is replaced and disposed on each successful
        /// redraw, and disposed again only by Dispose.
        /// </summary>
        private Icon? _currentIcon;
        private bool _disposed;

        public event Action? OpenWindowRequested;
        public event Action? OpenConsoleRequested;
        public event Action? DisconnectRequested;
        public event Action? ExitRequested;
        public event Action? InstallServiceRequested;

        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon creates, because an Icon made with
        /// Icon.FromHandle does not own that handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        public TrayIconManager()
        {
            _contextMenu = new ContextMenuStrip
            {
                RenderMode = ToolStripRenderMode.System,
                ShowImageMargin = false
            };

            // Título / Info
            _statusItem = new ToolStripMenuItem("Estado: Desconectado")
            {
                Enabled = false,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };

            _openItem = new ToolStripMenuItem("Abrir VPN MELSARIX", null, (_, _) => OpenWindowRequested?.Invoke())
            {
                Font = new Font("Segoe UI", 9f, FontStyle.Regular)
            };

            _consoleItem = new ToolStripMenuItem("Consola de registro", null, (_, _) => OpenConsoleRequested?.Invoke());
            // Starts disabled to match the initial Disconnected state; only UpdateState enables it
            // again.
            _disconnectItem = new ToolStripMenuItem("Desconectar", null, (_, _) => DisconnectRequested?.Invoke()) { Enabled = false };
            
            // Kept as a local rather than a field, so nothing after construction changes this
            // item's text or enabled state.
            var installSvcItem = new ToolStripMenuItem("Configurar servicio de red (Admin)...", null, (_, _) => InstallServiceRequested?.Invoke());
            
            _exitItem = new ToolStripMenuItem("Salir", null, (_, _) => ExitRequested?.Invoke());

            _contextMenu.Items.Add(_statusItem);
            _contextMenu.Items.Add(new ToolStripSeparator());
            _contextMenu.Items.Add(_openItem);
            _contextMenu.Items.Add(_consoleItem);
            _contextMenu.Items.Add(_disconnectItem);
            _contextMenu.Items.Add(installSvcItem);
            _contextMenu.Items.Add(new ToolStripSeparator());
            _contextMenu.Items.Add(_exitItem);

            // Made visible before an icon is assigned; the SetTrayIcon call below supplies the
            // first image.
            _notifyIcon = new NotifyIcon
            {
                Text = "VPN MELSARIX",
                ContextMenuStrip = _contextMenu,
                Visible = true
            };

            // Mostrar icono base desconectado
            SetTrayIcon(ConnectionState.Disconnected);

            // Abrir la ventana al hacer doble clic
            _notifyIcon.DoubleClick += (_, _) => OpenWindowRequested?.Invoke();
        }

        /// <summary>
        /// Actualiza el icono y los datos de estado en la bandeja.
        /// </summary>
        public void UpdateState(ConnectionState state, string statusText)
        {
            SetTrayIcon(state);

            // Disconnected, and any state not listed here, falls to the default label.
            var label = state switch
            {
                ConnectionState.Connected => "● Conectado",
                ConnectionState.Connecting => "○ Conectando...",
                ConnectionState.SelectingGroup => "○ Seleccionando grupo...",
                ConnectionState.Disconnecting => "○ Desconectando...",
                ConnectionState.Error => "✕ Error de conexión",
                _ => "○ Desconectado"
            };

            _statusItem.Text = $"Estado: {label}";
            // Disconnect can be used while connected or mid-connection, including group selection,
            // but not while Disconnecting, in Error or when Disconnected.
            _disconnectItem.Enabled = state is ConnectionState.Connected or ConnectionState.Connecting or ConnectionState.SelectingGroup;

            string tooltip = $"VPN MELSARIX: {label}";
            // The prefix is 14 characters and the longest label here is 24, so the tooltip is 38
            // characters and this cut applies only to longer labels; 60 characters plus "..."
            // gives exactly 63.
            if (tooltip.Length > 63) // Límite de caracteres de NotifyIcon.Text es 63
            {
                tooltip = tooltip.Substring(0, 60) + "...";
            }
            _notifyIcon.Text = tooltip;

            // Si acaba de conectar con éxito, lanzar un pequeño globo informativo
            if (state == ConnectionState.Connected)
            {
                // Shown on every call that passes Connected, not only on a change into that state.
                _notifyIcon.ShowBalloonTip(2000, "VPN MELSARIX", "Conectado exitosamente a vpn.melsarix.example", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Any exception from the balloon call is swallowed, so callers can notify without guarding
        /// against shell errors.
        /// </summary>
        public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info, int timeoutMs = 3000)
        {
            try
            {
                _notifyIcon.ShowBalloonTip(timeoutMs, title, message, icon);
            }
            catch { /* Fallos silentes de notificación de Windows */ }
        }

        /// <summary>
        /// Genera un icono dinámico de 32x32 con GDI+.
        /// </summary>
        private void SetTrayIcon(ConnectionState state)
        {
            // Colours only the status dot: Connected, Connecting and Error have their own colours,
            // while SelectingGroup, Disconnecting and Disconnected share the dark grey default.
            Color bgColor = state switch
            {
                ConnectionState.Connected => Color.FromArgb(34, 197, 94),    // Esmeralda
                ConnectionState.Connecting => Color.FromArgb(161, 161, 170), // Gris claro
                ConnectionState.Error => Color.FromArgb(220, 38, 38),        // Rojo peligro
                _ => Color.FromArgb(113, 113, 122)                           // Gris zinc apagado
            };

            using var bmp = new Bitmap(32, 32);
            // If any drawing or conversion step throws, the error is swallowed and the tray keeps
            // its previous icon, or none if this is the first call.
            try
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Clearing to transparent leaves the pixels outside the rounded plate
                    // see-through in the tray.
                    g.Clear(Color.Transparent);

                    // Fondo del escudo/plaqueta Zinc 950
                    using var bgBrush = new SolidBrush(Color.FromArgb(18, 19, 22));
                    using var borderPen = new Pen(Color.FromArgb(63, 63, 70), 1.5f);
                    // The plate spans 2 to 30 on both axes, leaving a 2-pixel margin; a radius of
                    // 5 gives corner arcs 10 pixels wide.
                    g.FillRoundedRectangle(bgBrush, 2f, 2f, 28f, 28f, 5f);
                    g.DrawRoundedRectangle(borderPen, 2f, 2f, 28f, 28f, 5f);

                    // Texto 'VPN' en la parte superior
                    using var font = new Font("Arial", 8.5f, FontStyle.Bold);
                    using var textBrush = new SolidBrush(Color.FromArgb(244, 244, 245));
                    using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    // The text is centred in a band from y 4 to y 18 across the full 32-pixel
                    // width.
                    g.DrawString("VPN", font, textBrush, new RectangleF(0, 4f, 32f, 14f), sf);

                    // Circulito indicador de estado en la base del escudo (Verde/Gris/Rojo)
                    using var stateBrush = new SolidBrush(bgColor);
                    // The 8-pixel dot spans x 12 to 20, so it is centred on 16, and y 19 to 27,
                    // below the text and inside the plate's bottom edge at 30.
                    g.FillEllipse(stateBrush, 12, 19, 8, 8);
                }

                // Convertir el Bitmap a Icon y liberar el handle de GDI manualmente (.Clone() para prevenir fuga GDI)
                IntPtr hIcon = bmp.GetHicon();
                try
                {
                    // This wrapper does not own hIcon, so Clone makes an icon that stays valid
                    // after DestroyIcon frees the handle in the finally block.
                    using var iconFromHandle = Icon.FromHandle(hIcon);
                    var oldIcon = _currentIcon;
                    _currentIcon = (Icon)iconFromHandle.Clone();
                    _notifyIcon.Icon = _currentIcon;
                    // The old icon is disposed only after the NotifyIcon points at the new one, so
                    // the tray never holds a disposed icon.
                    oldIcon?.Dispose();
                }
                finally
                {
                    DestroyIcon(hIcon);
                }
            }
            catch { /* Fallback silencioso en caso de error con GDI+ en Windows Server core */ }
        }

        /// <summary>
        /// Hiding the icon before disposing it removes it from the tray; the flag makes a second
        /// call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _contextMenu.Dispose();
            _currentIcon?.Dispose();
        }
    }

    /// <summary>
    /// Extensiones de utilidad para dibujar esquinas redondeadas en GDI+.
    /// </summary>
    internal static class GraphicsExtensions
    {
        public static void FillRoundedRectangle(this Graphics g, Brush brush, float x, float y, float width, float height, float radius)
        {
            using var path = CreateRoundedRectanglePath(x, y, width, height, radius);
            g.FillPath(brush, path);
        }

        public static void DrawRoundedRectangle(this Graphics g, Pen pen, float x, float y, float width, float height, float radius)
        {
            using var path = CreateRoundedRectanglePath(x, y, width, height, radius);
            g.DrawPath(pen, path);
        }

        /// <summary>
        /// Adds one quarter arc per corner, clockwise from the top-left at 180 degrees, and
        /// CloseFigure draws the straight edges between them. For the plate (2, 2, 28, 28, radius
        /// 5), d is 10, and the corner boxes start at 2 and 20 on each axis.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectanglePath(float x, float y, float width, float height, float radius)
        {
            float d = radius * 2;
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(x, y, d, d, 180, 90);
            path.AddArc(x + width - d, y, d, d, 270, 90);
            path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
            path.AddArc(x, y + height - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
