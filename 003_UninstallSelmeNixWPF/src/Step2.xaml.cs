/*
 * User control whose content is defined wholly in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace UninstallSelmeNix_WPF
{
    /// <summary>
    /// Step2.xaml 的互動邏輯
    /// </summary>
    public partial class Step2 : UserControl
    {
        public Step2()
        {
            // Builds the markup's elements; named elements stay null until this runs.
            InitializeComponent();
        }
        
    }
}
