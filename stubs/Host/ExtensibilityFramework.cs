// Stand-in for the host application's plug-in framework. The screen-capture host is not rebuilt:
// this holds the base classes and types the plug-in derives from and calls, and the few public
// entries a host uses to start it (give it its context, get its modules, run an output).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TechSmith.ExtensibilityFramework
{
    /// <summary>What the host tells a module about the window and product it runs in.</summary>
    public interface IPluginContext
    {
        nint GetParentWindowHwnd();
        string GetProductDisplayName();
    }

    /// <summary>The host side a plug-in is given before its modules are created.</summary>
    public interface IAppContextProvider
    {
        IPluginContext PluginContext { get; }
        string SettingsDirectory { get; }
    }

    public interface IFeatureModule
    {
        string ModuleId { get; }
    }
}

namespace TechSmith.ExtensibilityFramework.Plugins
{
    public abstract class TechSmithPlugin
    {
        public abstract string Id { get; }
        public abstract string Name { get; }
        public abstract Icon PluginIcon { get; }

        /// <summary>Set by the host before it asks for the modules.</summary>
        public IAppContextProvider ContextProvider { get; set; }

        public IEnumerable<IFeatureModule> GetModules(string moduleId) => CreateModules(moduleId);

        protected abstract IEnumerable<IFeatureModule> CreateModules(string moduleId);
    }

    /// <summary>Base of every module: its plug-in, id, context and settings folder.</summary>
    public abstract class FeatureModule : IFeatureModule
    {
        protected FeatureModule(TechSmithPlugin plugin, IAppContextProvider appContextProvider, string moduleId)
        {
            Plugin = plugin;
            ModuleId = moduleId;
            PluginContext = appContextProvider.PluginContext;
            SettingsDirectory = appContextProvider.SettingsDirectory;
        }

        public TechSmithPlugin Plugin { get; }
        public string ModuleId { get; }
        protected IPluginContext PluginContext { get; }
        protected string SettingsDirectory { get; }
    }
}

namespace TechSmith.ExtensibilityFramework.Plugins.Output
{
    public enum MenuItemOutputTiming
    {
        Always,
        OnOutput
    }

    public interface IOutputMenuItem
    {
        string Text { get; }
    }

    public sealed class ButtonOutputMenuItem : IOutputMenuItem
    {
        public ButtonOutputMenuItem(string text, Action action, MenuItemOutputTiming timing)
        {
            Text = text;
            Action = action;
            Timing = timing;
        }

        public string Text { get; }
        /// <summary>Null for the item that starts the output itself.</summary>
        public Action Action { get; }
        public MenuItemOutputTiming Timing { get; }
    }

    public sealed class SeparatorOutputMenuItem : IOutputMenuItem
    {
        public string Text => "-";
    }

    /// <summary>A file the host hands to an output: its path and its format (the extension, with the dot).</summary>
    public sealed class FileMetadata
    {
        public FileMetadata(string filePath, string format)
        {
            FilePath = filePath;
            Format = format;
        }

        public string FilePath { get; }
        public string Format { get; }
    }

    public interface IOutputListener
    {
        void ReportProgress(int percentComplete);
    }

    public sealed class OutputResultInfo
    {
        public OutputResultInfo(bool succeeded, string link = null)
        {
            Succeeded = succeeded;
            Link = link;
        }

        public bool Succeeded { get; }
        /// <summary>Where the output can be seen, when it has such a place.</summary>
        public string Link { get; }
    }

    public abstract class TechSmithOutput : FeatureModule
    {
        protected TechSmithOutput(TechSmithPlugin plugin, IAppContextProvider appContextProvider, string moduleId) : base(plugin, appContextProvider, moduleId)
        {
        }

        public virtual bool CanCancel => false;
        public virtual bool CanReportProgress => false;
        public virtual bool CanShowOptions => false;
        public virtual bool HasMenu => false;

        public virtual void ShowOptions()
        {
        }

        public virtual List<IOutputMenuItem> GetMenu() => new List<IOutputMenuItem>();

        protected abstract Task<bool> PrepareOutputAsync(string suggestedFileName, IEnumerable<FileMetadata> files, bool promptlessOutput);

        protected abstract Task<OutputResultInfo> OutputAsync(IEnumerable<FileMetadata> files, IOutputListener listener, CancellationToken cancelToken);

        /// <summary>What the host does to share files: prepare, then output when preparing succeeded.</summary>
        public async Task<OutputResultInfo> RunOutputAsync(string suggestedFileName, IEnumerable<FileMetadata> files, bool promptlessOutput, IOutputListener listener, CancellationToken cancelToken)
        {
            var fileList = files.ToList();
            if (!await PrepareOutputAsync(suggestedFileName, fileList, promptlessOutput))
            {
                return new OutputResultInfo(false);
            }
            return await OutputAsync(fileList, listener, cancelToken);
        }
    }
}

namespace TechSmith.ExtensibilityFramework.Plugins.Import
{
    public interface IImportListener
    {
        void ImportComplete(string[] files, string[] originalNames, bool imported);
    }

    public abstract class TechSmithImport : FeatureModule
    {
        protected TechSmithImport(TechSmithPlugin plugin, IAppContextProvider appContextProvider, string moduleId) : base(plugin, appContextProvider, moduleId)
        {
        }

        public abstract Task ImportFilesAsync(IImportListener listener);
    }
}
