using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VpnClient.ViewModels;

namespace VpnClient;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox no admite binding: cada cambio se entrega al view model.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext).SetPassword(((PasswordBox)sender).Password);
    }

    /// <summary>
    /// Cerrar la ventana la oculta en la bandeja; "Salir" del menú de bandeja termina el programa.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }
}
