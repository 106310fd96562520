using GalaSoft.MvvmLight;
using NLog;
using System.Windows;
using WelviVik.Core;
using WelviVik.Components;
using MahApps.Metro.Controls;
using System.ComponentModel;

namespace WelviVik
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            Application.Current.MainWindow.Closing += new CancelEventHandler(MainWindow_Closing1);
        }

        /// <summary>
        /// Runs as the window closes; only a MainViewModel data context gets RequestClose, and any
        /// other context is ignored.
        /// </summary>
        private void MainWindow_Closing1(object sender, CancelEventArgs e)
        {
            if (this.DataContext is WelviVik.Components.MainViewModel)
            {
                ((MainViewModel)this.DataContext).RequestClose();
            }
        }
    }
}
