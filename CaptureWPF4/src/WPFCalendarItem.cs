/*
 * Wraps a CalendarItem, the month and year view inside a Calendar, under the GenericControl name.
 * After base filtering succeeds, it runs the adoption helpers for each template part name, for the
 * two calendar button wrapper types and for the Label archetype.
 */
using Capture.WPF3;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

namespace Capture.WPF4
{
	/// <summary>
	/// Handles data access for <see cref="CalendarItem"/> controls.
	/// </summary>
	public class WPFCalendarItem : WPFElement
	{

		public WPFCalendarItem(WPFElementInfo elementInfo)
			: base(elementInfo, "GenericControl")
		{

		}

		#region Descendant Adoption

		protected override int DoPostCollectFiltering()
		{
			int errorCode = base.DoPostCollectFiltering();
			if (errorCode == 0)
			{

				// These calls run in the order written and only when base filtering returned 0.
				AdoptGrandChildrenOfAllChildrenByName("PART_PreviousButton");
				AdoptGrandChildrenOfAllChildrenByName("PART_DisabledVisual");
				AdoptGrandChildrenOfAllChildrenByName("PART_Root");
				AdoptGrandChildrenOfAllChildrenByName("PART_HeaderButton");
				AdoptGrandChildrenOfAllChildrenByName("PART_NextButton");
				AdoptGrandChildrenOfAllChildrenByName("DayTitleTemplate");
				AdoptGrandChildrenOfAllChildrenByName("PART_MonthView");
				AdoptGrandChildrenOfAllChildrenByName("PART_YearView");
				AdoptGrandChildrenOfAllChildrenByType(typeof(WPFCalendarButton));
				AdoptGrandChildrenOfAllChildrenByType(typeof(WPFCalendarDayButton));
				AdoptGrandChildrenOfAllChildrenByArchetype("Label");


			}
			return errorCode;
		}

		#endregion
	}
}
