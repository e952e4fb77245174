using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VpnClient;

public partial class ConsoleWindow : Window
{
    public ConsoleWindow()
    {
        InitializeComponent();
    }

    private void OnLogTextChanged(object sender, TextChangedEventArgs e)
    {
        ((TextBox)sender).ScrollToEnd();
    }

    /// <summary>
    /// Se oculta en lugar de cerrarse, para volver a mostrarla cuando se pida.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }
}
