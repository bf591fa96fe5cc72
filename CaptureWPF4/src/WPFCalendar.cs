/*
 * Captures a WPF Calendar. CollectInformation publishes its selection and display bounds as
 * properties, and PerformControlCommands applies SetDate and SetDateRange commands from the
 * capture configuration. Both run the base version first and do their own work only when it
 * returned 0. DoPostCollectFiltering runs the adoption helpers for CalendarItem children. It also
 * clears the calendar's own Focused flag when any descendant reports focus. Every date string
 * comes from ToShortDateString, so its format follows the current culture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Automation;
using System.Windows.Controls;
using Capture.DNET2;
using Capture.WPF3;

namespace Capture.WPF4
{
	/// <summary>
	/// Handles data access for <see cref="Calendar"/> controls.
	/// </summary>
	public class WPFCalendar : WPFElement
	{

		public WPFCalendar(WPFElementInfo elementInfo)
			: base(elementInfo, "Calendar")
		{

		}

		#region Data

		/// <summary>
		/// The minimum and maximum start as DateTime.MinValue and MaxValue and are narrowed to
		/// DisplayDateStart and DisplayDateEnd when those are set. Start and end stay empty strings
		/// when nothing is selected.
		/// </summary>
		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int errorCode = base.CollectInformation(captureConfigHandle);
			if (errorCode == 0)
			{
				string startDate = String.Empty;
				string endDate = String.Empty;

				string minimumDate = System.DateTime.MinValue.ToShortDateString();
				string maximumDate = System.DateTime.MaxValue.ToShortDateString();

				// WPFElementFactory4 creates this wrapper for Calendar elements, so the as-cast is
				// expected to yield a Calendar here.
				Calendar calendar = this.ElementInfo.FrameworkElement as Calendar;
				if (calendar.DisplayDateStart != null)
				{
					DateTime displayDateStart = calendar.DisplayDateStart.Value;

					minimumDate = displayDateStart.ToShortDateString();
				}
				if (calendar.DisplayDateEnd != null)
				{
					maximumDate = calendar.DisplayDateEnd.Value.ToShortDateString();
				}

				// Single-date and no-selection modes read SelectedDate. Range modes take the first
				// and last entries of SelectedDates in collection order: with 3, 4 and 5 May
				// selected in that order, Start Date is 3 May and End Date is 5 May.
				CalendarSelectionMode selectionMode = calendar.SelectionMode;
				if ((selectionMode == CalendarSelectionMode.SingleDate) ||
					(selectionMode == CalendarSelectionMode.None))
				{
					if (calendar.SelectedDate != null)
					{
						startDate = calendar.SelectedDate.Value.ToShortDateString();
					}
					// Initialize end date only after start date has been initialized.
					endDate = startDate;
				}
				else if ((selectionMode == CalendarSelectionMode.SingleRange) ||
						 (selectionMode == CalendarSelectionMode.MultipleRange))
				{
					if (calendar.SelectedDates.Count > 0)
					{
						startDate = calendar.SelectedDates[0].ToShortDateString();
						endDate = calendar.SelectedDates[calendar.SelectedDates.Count - 1].ToShortDateString();
					}
				}
				AddProperty("Start Date", false, startDate);
				AddProperty("End Date", false, endDate);
				// Date repeats the start date, so single-date and range modes expose the same
				// property.
				AddProperty("Date", false, startDate);
				AddProperty("Minimum Date", false, minimumDate);
				AddProperty("Maximum Date", false, maximumDate);
			}
			return errorCode;
		}

		/// <summary>
		/// Registers both commands as supported, then walks the configured commands for this
		/// control. A parse or set failure leaves a nonzero code, which stops the loop and is
		/// returned. A handled command is rewritten to NoOp and the code becomes -521, which is
		/// also nonzero and ends the loop, so at most one command is applied per call.
		/// </summary>
		public override int PerformControlCommands(IntPtr captureConfigHandle)
		{
			int errorCode = base.PerformControlCommands(captureConfigHandle);
			if (errorCode == 0)
			{
				Calendar calendar = this.ElementInfo.FrameworkElement as Calendar;
				AddSupportedControlCommand("SetDate");
				AddSupportedControlCommand("SetDateRange");
				ArrayList controlCommands = CaptureConfiguration.GetControlCommandInfo(ControlID, captureConfigHandle);
				foreach (ControlCommandInfo commandInfo in controlCommands)
				{
					bool handled = false;

					if (commandInfo.Name == "SetDate")
					{
						DateTime date = DateTime.Now;
						errorCode = commandInfo.ParseSetDateArgs(ref date);
						if (errorCode == 0)
						{
							errorCode = SetCalendarDate(calendar, date);
							handled = (errorCode == 0);
						}
					}
					else if (commandInfo.Name == "SetDateRange")
					{
						DateTime startDate = DateTime.Now;
						DateTime endDate = DateTime.Now;
						errorCode = commandInfo.ParseSetDateRangeArgs(ref startDate, ref endDate);
						if (errorCode == 0)
						{
							errorCode = SetCalendarDateRange(calendar, startDate, endDate);
							handled = (errorCode == 0);
						}
					}
					if (handled)
					{
						CaptureConfiguration.UpdateControlCommand(captureConfigHandle, commandInfo, "NoOp", commandInfo.Name, "STRING");
						errorCode = -521;
					}
					if (errorCode != 0)
					{
						break;
					}
				}
			}
			return errorCode;
		}
		#endregion
		
		#region Focus Check
		
		public override bool IsFocused()
		{
			// Reports true when keyboard focus or mouse capture sits on the calendar or on any
			// element inside it, in addition to the base check.
			bool result = base.IsFocused() || this.elementInfo.FrameworkElement.IsKeyboardFocusWithin || this.elementInfo.FrameworkElement.IsMouseCaptureWithin;

			return result;
		}

		#endregion

		#region Descendant Adoption

		protected override int DoPostCollectFiltering()
		{
			int errorCode = base.DoPostCollectFiltering();
			if (errorCode == 0)
			{
				WPFElement.WPFElementActionFn focusPropFn;
				Predicate<WPFElement> notFoundFocusedDescendant;

				AdoptGrandChildrenOfAllChildrenByType(typeof(WPFCalendarItem));
				AdoptGrandChildrenOfAllChildrenByName("PART_CalendarItem");

				bool foundFocusedDescendant = false;
				// Sets the shared flag when a descendant's Focused property is true; the cast
				// requires that property to hold a bool.
				focusPropFn = delegate(WPFElement e, WPFElement pe)
				{
					Capture.DNET2.CapturedProperty prop = e.GetProperty("Focused");
					if ((prop != null) && ((bool)prop.PropertyValue == true))
					{
						foundFocusedDescendant = true;
					}
				};
				// Once the flag is set, this criterion returns false for every later descendant.
				notFoundFocusedDescendant = delegate(WPFElement e)
				{
					return !foundFocusedDescendant;
				};
				ApplyToAllDescendantsByCriteria(focusPropFn, notFoundFocusedDescendant, -1);

				// The calendar's own Focused is replaced with false, so focus is reported on the
				// descendant rather than on the calendar.
				if (foundFocusedDescendant == true)
				{
					this.RemoveProperty("Focused");
					this.AddProperty("Focused", false, false);
				}
			}
			return errorCode;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Returns 0 on success. ArgumentOutOfRangeException, raised for a date outside the display
		/// range or in BlackoutDates, maps to -301, and any other exception maps to -302.
		/// </summary>
		private int SetCalendarDate(Calendar calendar, DateTime date)
		{
			int errorCode = 0;
			try
			{
				calendar.SelectedDate = date;
			}
			catch (ArgumentOutOfRangeException)
			{
				errorCode = -301;
			}
			catch (Exception)
			{
				errorCode = -302;
			}
			return errorCode;
		}

		/// <summary>
		/// AddRange selects every day from startDate through endDate. An out-of-range failure gives
		/// -304, and any other exception gives -305.
		/// </summary>
		private int SetCalendarDateRange(Calendar calendar, DateTime startDate, DateTime endDate)
		{
			int errorCode = 0;
			try
			{
				calendar.SelectedDates.AddRange(startDate, endDate);
			}
			catch (ArgumentOutOfRangeException)
			{
				errorCode = -304;
			}
			catch (Exception)
			{
				errorCode = -305;
			}
			return errorCode;
		}
	
		#endregion
	}
}
