using Capture.WPF3;
using System.Windows;
using System.Windows.Controls;

namespace Capture.WPF4
{
	/// <summary>
	/// Wraps and handles data access to <see cref="System.Windows.Controls.Primitives.CalendarButton"/> elements.
	/// </summary>
	public class WPFCalendarButton : WPFButton
	{

		/// <summary>
		/// Month and year buttons; only the type matters, so parent adoption can target these by
		/// type.
		/// </summary>
		public WPFCalendarButton(WPFElementInfo elementInfo)
			: base(elementInfo)
		{

		}	 
	}
}
