/*
 * Registers the plugin with the host, supplying its fixed id and name, an icon read from an
 * embedded resource, and the modules it provides.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using TechSmith.ExtensibilityFramework;
using TechSmith.ExtensibilityFramework.Plugins;

namespace GoogleDrive
{
    public sealed class GoogleDrivePlugin : TechSmithPlugin
    {
        public override string Id => "{94330D48-EB33-49BB-87F1-AD8C0352C010}";
        public override string Name => "Google Drive";
        public override Icon PluginIcon
        {
            get
            {
                // Every get creates a new Icon from the embedded stream, and the stream is
                // disposed once the constructor returns.
                using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"GoogleDrive.GoogleDrive.ico"))
                {
                    return new Icon(iconStream);
                }
            }
        }

        /// <summary>
        /// The plugin exposes two modules, the Drive output and the Drive import.
        /// </summary>
        protected override IEnumerable<IFeatureModule> CreateModules(string moduleId)
        {
            // Both modules receive the same plugin, context provider and module id.
            return new List<IFeatureModule>
            {
                new GoogleDriveOutput(this, ContextProvider, moduleId),
                new GoogleDriveImport(this, ContextProvider, moduleId)
            };
        }
    }
}
