using System.Windows;
using System.Windows.Controls;

namespace LicenseUserSide
{
    /// <summary>
    /// FormMessageWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class FormMessageWindow : Window
    {
        public FormMessageWindow(string message)
        {
            InitializeComponent();
            txtMessage.Text = message;
        }
    }
}
