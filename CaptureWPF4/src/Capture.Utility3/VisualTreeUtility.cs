using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Capture.Utility3
{
	/// <summary>
	/// Walks the WPF visual tree.
	/// </summary>
	public static class VisualTreeUtility
	{
		/// <summary>
		/// The visual children of the element, in order.
		/// </summary>
		public static List<DependencyObject> GetChildren(DependencyObject element)
		{
			List<DependencyObject> children = new List<DependencyObject>();
			if (element is Visual)
			{
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
				{
					children.Add(VisualTreeHelper.GetChild(element, i));
				}
			}
			return children;
		}
	}
}
