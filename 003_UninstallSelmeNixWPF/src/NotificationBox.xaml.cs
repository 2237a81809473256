using System.Windows;
using System.Windows.Input;

namespace UninstallSelmeNix_WPF;
public partial class NotificationBox : Window
{
    /// <summary>
    /// txtMessage is a control declared in the XAML, so it only exists after InitializeComponent.
    /// </summary>
    public NotificationBox(string Message)
    {
        InitializeComponent();
        txtMessage.Text = Message;
    }

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            this.DragMove();
        }
    }

    /// <summary>
    /// Setting DialogResult is what makes ShowDialog return true.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        Close();
    }

    /// <param name="owner">owner window</param>
    /// <param name="message">message to show</param>
    public static bool Show(Window owner, string message)
    {
        var box = new NotificationBox(message)
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        }.ShowDialog();

        return box ?? false;
    }
}
