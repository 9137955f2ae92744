using System.Windows;
using System.Windows.Controls;

namespace WindowsCompanion.App;

/// <summary>
/// A decorative banner whose height follows a three-to-one band of its width,
/// clamped to a fixed range; content outside the band is clipped.
/// </summary>
public sealed class FeatureBanner:Decorator
{
	public FeatureBanner()
	{
		ClipToBounds=true;
		Focusable=false;
		IsHitTestVisible=false;
	}

	protected override Size MeasureOverride(Size constraint)
	{
		// An unbounded width, such as inside a horizontal scroller, is treated as 640, which gives
		// a height of about 213.
		var width=double.IsFinite(constraint.Width)?Math.Max(0,constraint.Width):640;
		// The height is width/3 clamped to 100–240: 600 gives 200, 900 gives 240, 240 gives 100.
		var measured=new Size(width,Math.Clamp(width/3,100,240));
		Child?.Measure(measured);
		return measured;
	}

	protected override Size ArrangeOverride(Size arrangeSize)
	{
		Child?.Arrange(new Rect(arrangeSize));
		return arrangeSize;
	}
}
