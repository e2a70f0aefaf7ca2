/*
 * WPF window hosting the web browser shown for login and signing pages.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelnoRia
{
    public partial class CaldelioBrowser : Window
    {
        public CaldelioBrowser()
        {
            InitializeComponent();
        }
    }
}
