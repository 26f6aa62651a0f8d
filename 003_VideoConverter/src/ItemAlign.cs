namespace VideoConverter
{
	/// <summary>
	/// Where a text overlay goes in the frame, in the order of TimestampAddCombo and SignAddCombo.
	/// </summary>
	public enum ItemAlign
	{
		None,
		LeftTop,
		RightTop,
		LeftBottom,
		RightBottom
	}
}
