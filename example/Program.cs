// The host's part for the Monolit plug-in, and no more: loads the plug-in with a settings XML
// file, starts it, runs its periodic process on a timer, shows its control panel in a window and
// opens the host's settings form; with --run it runs one export and exits.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Brarovo.Framework.Common;
using Brarovo.Integration.Monolit;
using Brarovo.IntegrationPlugin;

namespace MonolitHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: MonolitHost.exe SETTINGS.xml [--run]");
                return 2;
            }
            var settingsFile = Path.GetFullPath(args[0]);
            var plugin = new MonolitPlugin();
            plugin.OnError += ex => Console.Error.WriteLine("Plug-in error: " + ex);
            plugin.LoadSettings(File.ReadAllText(settingsFile));

            if (args.Contains("--run"))
            {
                try
                {
                    plugin.ForcedRunProcess();
                    WaitForPoolThreads();
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }

            var period = double.Parse(ConfigurationManager.AppSettings["RunPeriodMinutes"], CultureInfo.InvariantCulture);
            plugin.Start(1, TimeSpan.FromMinutes(period));
            Application.EnableVisualStyles();
            Application.Run(new HostForm(plugin, settingsFile));
            return 0;
        }

        /// <summary>
        /// The plug-in sends its mails on pool threads: they finish before the program exits.
        /// </summary>
        private static void WaitForPoolThreads()
        {
            for (var i = 0; i < 600; i++)
            {
                ThreadPool.GetAvailableThreads(out var available, out _);
                ThreadPool.GetMaxThreads(out var max, out _);
                if (available == max)
                {
                    return;
                }
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// The host's window: the plug-in's control panel and the button that opens its settings.
    /// </summary>
    internal class HostForm : Form
    {
        public HostForm(BaseIntegrationPlugin plugin, string settingsFile)
        {
            Text = plugin.DisplayName;
            var panel = (Control)Activator.CreateInstance(plugin.GetControlPanelType());
            ((IPluginControl)panel).Plugin = plugin;
            panel.Dock = DockStyle.Fill;
            var settingsButton = new Button { Text = "Настройки...", Dock = DockStyle.Bottom };
            settingsButton.Click += (sender, e) => new PropertiesForm(plugin, settingsFile).Show(this);
            Controls.Add(panel);
            Controls.Add(settingsButton);
            ClientSize = new System.Drawing.Size(560, 400);
        }
    }

    /// <summary>
    /// The host's settings form: the plug-in's settings in a property grid; OK writes them into the
    /// settings file and hands them to the plug-in again.
    /// </summary>
    internal class PropertiesForm : Form
    {
        public PropertiesForm(BaseIntegrationPlugin plugin, string settingsFile)
        {
            Name = "PropertiesForm";
            Text = plugin.DisplayName;
            var settings = (BasePluginSettings)Activator.CreateInstance(plugin.Settings.GetType());
            settings.Load(File.ReadAllText(settingsFile));
            var grid = new PropertyGrid { Name = "PropertyGrid", Dock = DockStyle.Fill, SelectedObject = settings };
            var okButton = new Button { Text = "OK", Dock = DockStyle.Bottom };
            okButton.Click += (sender, e) =>
            {
                var document = new XmlDocument();
                document.Load(settingsFile);
                settings.Save(document.DocumentElement);
                document.Save(settingsFile);
                plugin.LoadSettings(File.ReadAllText(settingsFile));
                Close();
            };
            Controls.Add(grid);
            Controls.Add(okButton);
            ClientSize = new System.Drawing.Size(420, 480);
        }
    }
}
