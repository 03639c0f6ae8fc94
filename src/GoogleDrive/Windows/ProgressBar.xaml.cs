/*
 * Code-behind for a progress window. When the window loads, it removes the window's system menu
 * and sets the taskbar button to normal progress. After that, ReportProgress copies each value to
 * both the window's bar and the taskbar, and UpdateCountLabel shows the item number against the
 * total from SetTotalItems.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.WindowsAPICodePack.Taskbar;

namespace GoogleDrive.Windows
{
    internal partial class ProgressBar 
    {
        /// <summary>
        /// Holds the window handle for the taskbar calls and stays IntPtr.Zero until OnLoaded runs.
        /// </summary>
        private IntPtr _handle;
        private int _totalItems;

        private const int GWL_STYLE = -16,
                          WS_SYSMENU = 0x00080000;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public event RoutedEventHandler Cancel
        {
            add { CancelButton.Click += value; }
            remove { CancelButton.Click -= value; }
        }

        public ProgressBar()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _handle = new WindowInteropHelper(this).Handle;
            // Clearing WS_SYSMENU hides the title-bar menu and close button, which leaves Cancel
            // as the way out.
            SetWindowLong(_handle, GWL_STYLE, GetWindowLong(_handle, GWL_STYLE) & ~WS_SYSMENU);

            if (TaskbarManager.IsPlatformSupported)
            {
                try {
                    TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Normal);
                } catch (COMException) {}
            }
        }

        public void ReportProgress(int progress)
        {
            ProgressBarControl.Value = progress;

            if (TaskbarManager.IsPlatformSupported)
            {
                try {
                    // The taskbar range is fixed at 0 to 100, so progress is read as a percentage:
                    // 50 shows the bar half full.
                    TaskbarManager.Instance.SetProgressValue(progress, 100, _handle);
                } catch (COMException) {}
            }
        }

        public void UpdateCountLabel(int itemNumber)
        {
            // With a total of 10 and item 3 this shows 3/10, but before SetTotalItems is called it
            // shows 3/0.
            CountLabel.Text = $"{itemNumber}/{_totalItems}";
        }

        public void SetTotalItems(int totalItems) { _totalItems = totalItems; }
    }
}
