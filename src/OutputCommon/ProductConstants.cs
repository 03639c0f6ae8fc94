/*
 * Holds one product name string as a compile-time constant.
 */
namespace OutputCommon
{
	internal static class ProductConstants
	{
		public const string CamtasiaProductName = "camtasiastudio";
	}
}
