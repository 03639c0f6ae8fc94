using System;
using Microsoft.Win32;
using SNAGITLib;
using System.Runtime.InteropServices;

namespace GoogleDrive
{
    /// <summary>
    /// This class is the IPackageSetup plug-in that handles the installation and uninstallation
    /// of this output package.
    /// </summary>
    [ClassInterface( ClassInterfaceType.None )]
    [ComVisible( true )]
    [Guid( "56C94D6A-7370-4885-A04E-7097FE4E0BAF" )]
    public class CPackage : MarshalByRefObject, IPackageSetup
    {
        #region IPackageSetup Members

        // IPackageSetup.Install
        [ComVisible( true )]
        public void Install()
        {
        }

        // IPackageSetup.Uninstall
        [ComVisible( true )]
        public void Uninstall()
        {
        }

        #endregion

    }

}
