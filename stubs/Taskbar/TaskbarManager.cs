// Stand-in for the Windows API Code Pack's taskbar wrapper, a Windows shell wrapper that no
// registry serves here. No shell stands behind it, so it reports no support and callers skip it.
using System;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public enum TaskbarProgressBarState
    {
        NoProgress,
        Indeterminate,
        Normal,
        Error,
        Paused
    }

    public sealed class TaskbarManager
    {
        private static TaskbarManager _instance;

        private TaskbarManager()
        {
        }

        public static bool IsPlatformSupported => false;

        public static TaskbarManager Instance => _instance ?? (_instance = new TaskbarManager());

        public void SetProgressState(TaskbarProgressBarState state)
        {
        }

        public void SetProgressValue(int currentValue, int maximumValue, IntPtr windowHandle)
        {
        }
    }
}
