/*
 * One event by which a type asks for a text validation update, carrying TextValidationArgs.
 */
using System;

namespace OutputCommon.ValidationRules
{
	internal interface ITextValidationOperation
	{
		event EventHandler<TextValidationArgs> RequestUpdateTextValidation;
	}
}
