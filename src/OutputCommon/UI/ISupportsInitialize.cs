/*
 * Declares a single parameterless Initialize method for types that need an explicit setup call.
 */
namespace OutputCommon.UI
{
	internal interface ISupportsInitialize
	{
		void Initialize();
	}
}
