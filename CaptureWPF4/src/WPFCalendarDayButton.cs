using Capture.WPF3;
using System.Windows;
using System.Windows.Controls;

namespace Capture.WPF4
{
	/// <summary>
	/// Wraps and handles data access to <see cref="System.Windows.Controls.Primitives.CalendarDayButton"/> elements.
	/// </summary>
	public class WPFCalendarDayButton : WPFButton
	{

		/// <summary>
		/// All capture behaviour comes from WPFButton; this type exists so the factory can tell day
		/// buttons apart by type.
		/// </summary>
		public WPFCalendarDayButton(WPFElementInfo elementInfo)
			: base(elementInfo)
		{
		}

	}
}
