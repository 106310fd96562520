using System.Windows;
using System.Windows.Controls;

namespace WelviVik.Components
{
    /// <summary>
    /// Interaction logic for PrinterView.xaml
    /// </summary>
    public partial class PrinterView : ContentControl
    {
        /// <summary>
        /// View for one printer; its DataContext is set by PrinterViewModel.View.
        /// </summary>
        public PrinterView()
        {
            InitializeComponent();
        }
    }
}
