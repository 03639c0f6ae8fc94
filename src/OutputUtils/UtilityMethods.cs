/*
 * Static helpers for WPF windows and files that share no state. They pass a WinINet option through
 * native memory, set every page a WebBrowser loads to silent through COM, pick an upload name from
 * a file path, run work on the thread pool, and read the main module's product version.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Navigation;

namespace OutputUtils
{
	public static class UtilityMethods
	{
		public static void SuppressCookiePersistence(Window window)
		{
			// Allocates room for one Int32 in COM task memory, because the native call takes a
			// pointer to its value.
			IntPtr optionPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(Int32)));
			Marshal.StructureToPtr(3, optionPtr, true);

			// A null handle sets the option for the whole process; a window handle is no WinINet handle.
			NativeMethods.InternetSetOption(IntPtr.Zero,
			81, optionPtr, sizeof(int));

			Marshal.FreeCoTaskMem(optionPtr);
		}

		public static void SuppressScriptErrors(WebBrowser browser)
		{
			// Each call adds another handler, so calling this twice on one browser sets Silent
			// twice per navigation.
			browser.Navigated += OnScriptSuppressedBrowserNavigated;
		}

		private static void OnScriptSuppressedBrowserNavigated(object sender, NavigationEventArgs e)
		{
			// Returns quietly when the sender is not a WebBrowser or its document exposes no COM
			// service provider.
			if (!(sender is WebBrowser wb)) return;
			if (!(wb.Document is NativeMethods.IOleServiceProvider sp)) return;

			Guid serviceGuid = new Guid("0002DF05-0000-0000-C000-000000000046");
			Guid iid = new Guid("D30C1661-CDAF-11d0-8A3E-00C04FC9E26E");
			// The object returned for these two GUIDs, if any, is the one whose Silent property is
			// set below.
			sp.QueryService(ref serviceGuid, ref iid, out var objWebBrowser);

			// Sets Silent to true through a late-bound property put; a null result from
			// QueryService skips this.
			objWebBrowser?.GetType().InvokeMember("Silent",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.PutDispProperty,
				null, objWebBrowser, new object[] { true });
		}

		public static string GetUploadFileName(string filePath)
		{
			var fileName = Path.GetFileNameWithoutExtension(filePath);
			// The directory gets a backslash appended because GetTempPath ends in a separator:
			// C:\Temp\a.mp4 matches a temp path of C:\Temp\.
			var isTempDirectory = Path.GetDirectoryName(filePath) + "\\" == Path.GetTempPath();

			// file.file_name_output can either be a GUID or the full file name
			var isFileNameAGuid = Guid.TryParse(fileName, out _);
			// Other names come back without their extension: C:\Videos\Demo.mp4 gives Demo.
			if (!(isFileNameAGuid || isTempDirectory))
			{
				return fileName;
			}

			var fileInfo = new FileInfo(filePath);
			// The quoted separators are literal, so the culture's date separator never enters the
			// name, and a colon never appears.
			return fileInfo.CreationTime.ToString("yyyy'-'MM'-'dd'_'HH'-'mm'-'ss");
		}

		/// <summary>
		/// Runs the function on a thread-pool thread and returns its task.
		/// </summary>
		public static Task<T> CallOnBackgroundThreadAsync<T>(Func<T> function)
		{
			return Task.Run(function);
		}

		public static string GetProductVersion()
		{
			var module = Process.GetCurrentProcess().MainModule;
			if (module == null) return string.Empty;
			return new Version(module.FileVersionInfo.ProductVersion).ToString(3);
		}
	}
}
