/*
 * Modal dialog that records which of its three buttons was pressed; each handler stores the
 * matching choice, sets DialogResult and closes the window.
 */
using System.Windows;

namespace Updater
{
    public partial class AppRunningDialog : Window
    {
        /// <summary>
        /// Starts as Cancel, so closing the window without pressing any button reports Cancel to
        /// the caller.
        /// </summary>
        public AppRunningChoice UserChoice { get; private set; } = AppRunningChoice.Cancel;

        public AppRunningDialog()
        {
            InitializeComponent();
        }

        private void BtnCloseAndRestart_Click(object sender, RoutedEventArgs e)
        {
            UserChoice = AppRunningChoice.CloseAndRestart;
            DialogResult = true;
            Close();
        }

        private void BtnRunAnother_Click(object sender, RoutedEventArgs e)
        {
            UserChoice = AppRunningChoice.RunAnother;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            UserChoice = AppRunningChoice.Cancel;
            DialogResult = false;
            Close();
        }
    }
}
