/*
 * Custom WPF element that draws a round banded icon chosen by its Code string. OnRender scales a
 * 24 by 24 design grid to the element's actual size and clips to a circle. It then draws either a
 * base square crossed by four rotated double bars, or three colored bands whose colors and
 * direction depend on Code, with a fallback color set for codes not listed. After popping the clip
 * it strokes a translucent white ring, then pops the scale.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace App.Icons;

public sealed class StatusIcon : FrameworkElement
{
	public StatusIcon()
	{
	}

	/// <summary>
	/// AffectsRender makes any change to Code invalidate rendering, so OnRender runs again.
	/// </summary>
	public static readonly DependencyProperty CodeProperty = DependencyProperty.Register("Code", typeof(string), typeof(StatusIcon), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

	public string Code
	{
		get { return (string)GetValue(CodeProperty); }
		set { SetValue(CodeProperty, value); }
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		// Scale the drawing to fit the control
		drawingContext.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));

		// Clip to a circle
		EllipseGeometry clipGeometry = new EllipseGeometry(new Point(12, 12), 11.5, 11.5);
		// The clip is pushed after the scale, so its 11.5 radius is in grid units; the two Pop
		// calls undo them in reverse order.
		drawingContext.PushClip(clipGeometry);

		if(Code == StringTable.fb(-11767356))
		{
			DrawRotatedRectangle(StringTable.fb(-11767299), 0, 0, 24, 24, drawingContext);
			// Each rotation turns about the centre (12,12): 44 and -44 give the diagonals, 0
			// horizontal, 90 vertical.
			int[] rotations = new int[]{ 44,-44,0,90  };
			foreach(int rotation in rotations)
			{
				drawingContext.PushTransform(new RotateTransform(rotation,12,12));
				// Bars span from -7 to 31, overrunning the square at every angle so the circle
				// clip trims them; both bars are centred on y 12 (9+6/2 and 10.5+3/2).
				DrawRotatedRectangle(StringTable.fb(-11767313), -7, 9, 38, 6, drawingContext);
				DrawRotatedRectangle(StringTable.fb(-11767399), -7,10.5, 38, 3, drawingContext);
				drawingContext.Pop();
			}
		}
		else
		{

			// Define the colors for each "box"
			string[] colors;
			if(Code == StringTable.fb(-11767413))
			{
				colors = [ StringTable.fb(-11767377),  StringTable.fb(-11767313), StringTable.fb(-11767207)];
			}
			else if(Code == StringTable.fb(-11767424))
			{
				colors = [ StringTable.fb(-11767221),  StringTable.fb(-11767313), StringTable.fb(-11767227)];


			}
			else if(Code == StringTable.fb(-11767367))
			{
				colors = [ StringTable.fb(-11767177),  StringTable.fb(-11767313), StringTable.fb(-11767199)];


			}
			else if(Code == StringTable.fb(-11767370))
			{
				colors = [ StringTable.fb(-11767277),  StringTable.fb(-11767177), StringTable.fb(-11767283)];


			}
			else
			{
				colors = [ StringTable.fb(-11767233),  StringTable.fb(-11767255), StringTable.fb(-11767233)];
			}

			// Two codes give vertical bands at x 0, 8, 16; one gives horizontal bands of height 6,
			// 12, 6 at y 0, 6, 18; all others give 8-high bands at y 0, 8, 16.
			for(int i = 0; i < 3; i++)
			{
				if( Code == StringTable.fb(-11767413) ||  Code == StringTable.fb(-11767424) )
				{
					DrawRotatedRectangle(colors[i], i * 8, 0, 8, 24, drawingContext);
				}
				else if(Code == StringTable.fb(-11767077))
				{
					int[] yPositions = new int[]{ 0, 6, 18};
					DrawRotatedRectangle(colors[i], 0, yPositions[i], 24, i == 1 ? 12 : 6, drawingContext);
				}
				else
				{
					DrawRotatedRectangle(colors[i], 0, i * 8, 24, 8, drawingContext);
				}
			}

		}

		// Pop the clipping
		drawingContext.Pop();

		// draw a white border 1px around the circle
		drawingContext.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)), 1), clipGeometry);

		// Pop the transformation
		drawingContext.Pop();
	}

	private static void DrawRotatedRectangle(string color, double x, double y, double width, double height, DrawingContext context)
	{
		// ColorConverter parses the color string, and a new brush is built on every call.
		context.DrawRectangle(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), null, new Rect(x, y, width, height));
	}
}
