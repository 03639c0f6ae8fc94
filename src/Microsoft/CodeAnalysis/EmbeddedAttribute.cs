/*
 * Declares an empty sealed attribute that can be placed only on classes, structs, interfaces,
 * enums and delegates.
 */
using System;

namespace Microsoft.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Enum |
	                AttributeTargets.Interface | AttributeTargets.Struct)]
	internal sealed class EmbeddedAttribute : Attribute
	{
	}
}
