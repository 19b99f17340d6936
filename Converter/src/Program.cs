using System;
using System.Windows.Forms;
using log4net.Config;

namespace Converter
{
    static class Program
    {
        /// <summary>
        /// The converter's start: log4net from the application's config file, then the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
