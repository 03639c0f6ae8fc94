using System;
using System.Runtime.InteropServices;

namespace OutputUtils
{
	/// <summary>
	/// The native calls UtilityMethods makes: WinINet's option setter and the COM service provider
	/// a browser document offers.
	/// </summary>
	internal static class NativeMethods
	{
		[DllImport("wininet.dll", SetLastError = true)]
		public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

		[ComImport]
		[Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IOleServiceProvider
		{
			[PreserveSig]
			int QueryService([In] ref Guid guidService, [In] ref Guid riid, [MarshalAs(UnmanagedType.IDispatch)] out object ppvObject);
		}
	}
}
