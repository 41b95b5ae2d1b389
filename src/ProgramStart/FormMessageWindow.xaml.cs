/*
 * Displays a window showing the message text passed in by the caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace LicenseUserSide
{
    /// <summary>
    /// Логика взаимодействия для FormMessageWindow.xaml
    /// </summary>
    public partial class FormMessageWindow : Window
    {
        public FormMessageWindow(string message)
        {
            InitializeComponent();
            // The text is set after InitializeComponent, which loads the XAML that defines
            // txtMessage.
            txtMessage.Text = message;
        }
    }
}
