/*
 * Describes a title and description form: the two editable texts, their maximum character counts,
 * labels, a required marker and a limit indicator.
 */
namespace OutputCommon.UI
{
	internal interface ITitleAndDescriptionViewModel
	{
		int MaxTitleChars { get; }
		string Title { get; set; }
		string TitleText { get; }
		string Required { get; }
		int MaxDescriptionChars { get; }
		string Description { get; set; }
		string DescriptionText { get; }
		string DescriptionLimitIndicator { get; }
	}
}
