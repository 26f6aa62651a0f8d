/*
 * Fades an element's opacity from one value to another over durationMs, starting beginMs after the
 * call.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace VideoConverter
{
	public static class MyAnimations
	{
		public static void AnimateOpacity(UIElement element, double from, double to, double durationMs, double beginMs)
		{
			// Starting another opacity animation on the same element replaces this one.
			element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs))
			{
				BeginTime = TimeSpan.FromMilliseconds(beginMs)
			});
		}
	}
}
