// The shortest host for the plug-in: it creates GoogleDrivePlugin, gives it its context, gets its
// modules, prints the output menu and shares the file named on the command line through the output
// module without a prompt, printing the link. GOOGLE_API_ROOT points the plug-in at another server.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using GoogleDrive;
using TechSmith.ExtensibilityFramework;
using TechSmith.ExtensibilityFramework.Plugins.Output;

namespace HostExample
{
    internal sealed class HostContext : IAppContextProvider, IPluginContext
    {
        public IPluginContext PluginContext => this;
        public string SettingsDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HostExample", "GoogleDrive");
        public nint GetParentWindowHwnd() => 0;
        public string GetProductDisplayName() => "Host Example";
    }

    internal sealed class ConsoleListener : IOutputListener
    {
        public void ReportProgress(int percentComplete) => Console.WriteLine($"Uploaded {percentComplete}%");
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var plugin = new GoogleDrivePlugin { ContextProvider = new HostContext() };
            Console.WriteLine($"Plug-in: {plugin.Name} {plugin.Id}");
            var output = plugin.GetModules("GoogleDrive").OfType<TechSmithOutput>().Single();
            Console.WriteLine("Output menu:");
            output.GetMenu().ForEach(item => Console.WriteLine("  " + item.Text));

            StartUiThread();
            var file = Path.GetFullPath(args[0]);
            var files = new[] { new FileMetadata(file, Path.GetExtension(file)) };
            var result = output.RunOutputAsync(Path.GetFileNameWithoutExtension(file), files, true, new ConsoleListener(), CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine(result.Succeeded ? "Shared: " + result.Link : "Not shared");
            return result.Succeeded ? 0 : 1;
        }

        /// <summary>
        /// The plug-in shows its windows through the application's dispatcher, which this thread
        /// then runs.
        /// </summary>
        private static void StartUiThread()
        {
            new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        }
    }
}
