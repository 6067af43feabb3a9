/*
 * Code-behind for a user control that does nothing beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace fendazaservice.Styles
{
    /// <summary>
    /// Логика взаимодействия для InfoBadge.xaml
    /// </summary>
    public partial class InfoBadge : System.Windows.Controls.UserControl
    {
        public InfoBadge()
        {
            InitializeComponent();
        }
    }
}
