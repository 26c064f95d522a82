using System;
using System.Windows;

namespace DarkwatchDarkerEdition {
    /// <summary>
    /// The launcher's start. A staged launcher release is applied first, and the program that
    /// TryRecover restarts opens the window instead.
    /// </summary>
    public static class Program {
        [STAThread]
        public static int Main() {
            try {
                if (SetupProcess.TryRecover(AppDomain.CurrentDomain.BaseDirectory)) return 0;
                return new Application().Run(new Launcher().Window);
            } catch (Exception ex) { MessageBox.Show(ex.Message, "Darkwatch: Darker Edition", MessageBoxButton.OK, MessageBoxImage.Error); return 1; }
        }
    }
}
