using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Converter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// This test assembly run as its own process: under Mono, Application.ExecutablePath is the
    /// process's first argument, so GetMapData finds the maps copied beside this assembly only in
    /// a process started from here. Arguments: product folder target. It makes the main window as
    /// Program.Main does, prints its product list, presses Convert and prints the status line.
    /// </summary>
    public static class StartProcess
    {
        [STAThread]
        public static int Main(string[] args)
        {
            using (var form = new MainForm())
            {
                form.Show();
                var products = (ComboBox)form.Controls["productList"];
                Console.WriteLine(string.Join("|", products.Items.Cast<string>()));
                products.SelectedItem = args[0];
                form.Controls["sourceFolder"].Text = args[1];
                form.Controls["targetFile"].Text = args[2];
                ((Button)form.Controls["convertButton"]).PerformClick();
                Console.WriteLine(form.Controls["statusLine"].Text);
            }
            return 0;
        }
    }

    public class StartTests
    {
        [Fact]
        public void MainWindowListsEveryProductAndConvertsAFolder()
        {
            string folder = Samples.NewFolder();
            Samples.Drake(Path.Combine(folder, "SMITH.DI3"), (48, 0, Samples.DrakeIndividual("123456789", "JOHN", "SMITH", "JANE")), (50, 0, "5000"));
            Samples.Drake(Path.Combine(folder, "JONES.DI3"), (48, 0, Samples.DrakeIndividual("222333444", "MARY", "JONES", "")), (50, 0, "7000"));
            string target = Path.Combine(folder, "target.txt");

            Assert.Equal(new[] {
                "Drake|Drake Business|EvlaVo|EvlaVo Business|ProSeries|ProSeries Business|TaxWise|TaxWise Business",
                "2 returns of 2 converted.  0 conversion errors." },
                TestProcess.Run("Start.Tests.exe", "Drake", folder, target));
            Assert.Equal(2, File.ReadAllLines(target).Length);
        }
    }
}
