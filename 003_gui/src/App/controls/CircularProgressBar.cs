using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BribeRo
{
	// A busy indicator: an open ring that turns while the control is visible (the windows show it while a list loads).
	public class CircularProgressBar : UserControl
	{
		readonly RotateTransform rotation = new RotateTransform();

		public CircularProgressBar()
		{
			Width = 24;
			Height = 24;
			var ring = new Path
			{
				Stroke = SystemColors.HighlightBrush,
				StrokeThickness = 3,
				StrokeStartLineCap = PenLineCap.Round,
				StrokeEndLineCap = PenLineCap.Round,
				Stretch = Stretch.Uniform,
				RenderTransformOrigin = new Point(0.5, 0.5),
				RenderTransform = rotation,
				// three quarters of a circle
				Data = Geometry.Parse("M 10,0 A 10,10 0 1 1 0,10"),
			};
			Content = ring;
			IsVisibleChanged += (sender, e) => turn((bool)e.NewValue);
		}

		void turn(bool on)
		{
			if (on)
				rotation.BeginAnimation(RotateTransform.AngleProperty,
					new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
			else
				rotation.BeginAnimation(RotateTransform.AngleProperty, null);
		}
	}
}
