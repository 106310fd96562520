/*
 * Main window code-behind that tells a MainViewModel data context to close when the application's
 * main window starts closing.
 */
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

            // Subscribes to whichever window is Application.Current.MainWindow at construction
            // time, not necessarily this instance.
            Application.Current.MainWindow.Closing += MainWindow_Closing;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (this.DataContext is MainViewModel)
            {
                ((MainViewModel)this.DataContext).RequestClose();
            }
        }
    }
}
