using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using Capture.DNET2;
using Capture.Utility3;
using Capture.WPF3;

namespace Capture.WPF4
{
	/// <summary>
	/// Handles data access for a <see cref="DatePicker"/>.
	/// Supports single date selection. Use <see cref="DateTime.MinValue"/> or an empty string 
	/// as an argument for <see cref="CaptureControlCommandID.SetDate"/> to clear a selection.
	/// </summary>
	public class WPFDatePicker : WPFElement
	{
		public WPFDatePicker(WPFElementInfo elementInfo)
			: base(elementInfo, "DateTimePicker")
		{

		}

		#region Data

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int errorCode = base.CollectInformation(captureConfigHandle);
			if(errorCode == 0)
			{
				DatePicker datePicker = this.ElementInfo.FrameworkElement as DatePicker;
				string date = string.Empty;
				string time = string.Empty;
				string text = string.Empty;
				string minimumDate = string.Empty;
				string maximumDate = string.Empty;

				// Date and Time stay empty when nothing is selected rather than showing a default
				// date.
				if (datePicker.SelectedDate != null)
				{
					date = datePicker.SelectedDate.Value.ToShortDateString();
					time = datePicker.SelectedDate.Value.ToLongTimeString();
				}
				text = datePicker.Text;

				// Empty limits mean the picker has no bound, unlike WPFCalendar, which reports
				// MinValue and MaxValue.
				if (datePicker.DisplayDateStart != null)
				{
					DateTime displayDateStart = datePicker.DisplayDateStart.Value;
					minimumDate = displayDateStart.ToShortDateString();
				}
				if (datePicker.DisplayDateEnd != null)
				{
					maximumDate = datePicker.DisplayDateEnd.Value.ToShortDateString();
				}
				AddProperty("Date", false, date);
				AddProperty("Time", false, time);
				AddProperty("Text", false, text);
				AddProperty("Minimum Date", false, minimumDate);
				AddProperty("Maximum Date", false, maximumDate);
			}
			return errorCode;
		}

		public override int PerformControlCommands(IntPtr captureConfigHandle)
		{
			int errorCode = base.PerformControlCommands(captureConfigHandle);
			if (errorCode == 0)
			{
				AddSupportedControlCommand("SetDate");
				DatePicker datePicker = this.ElementInfo.FrameworkElement as DatePicker;
				ArrayList controlCommands = CaptureConfiguration.GetControlCommandInfo(ControlID, captureConfigHandle);
				foreach (ControlCommandInfo commandInfo in controlCommands)
				{
					bool handled = false;

					if (commandInfo.Name == "SetDate")
					{
						// DateTime.Now only seeds the ref argument; the parsed date replaces it
						// when parsing succeeds.
						DateTime date = DateTime.Now;
						errorCode = commandInfo.ParseSetDateArgs(ref date);
						if (errorCode == 0)
						{
							DateTime? finalSelectedDate = date;
							// DateTime.MinValue (an empty argument) clears the selection. When a date
							// is already selected its time of day is kept, so SetDate changes only the
							// calendar day. Example: 5 March parsed with 14:30:00 selected gives
							// 5 March 14:30:00.
							if (date == DateTime.MinValue)
							{
								finalSelectedDate = null;
							}
							else if (datePicker.SelectedDate != null)
							{
								finalSelectedDate = MergeDateTime(date, datePicker.SelectedDate.Value);
							}
							// -301 for a date outside the allowed range, -302 for any other
							// failure while setting it.
							errorCode = SetSelectedDate(datePicker, finalSelectedDate, -301, -302);
							handled = errorCode == 0;
						}
					}
					if (handled)
					{
						// A handled command is rewritten to NoOp so it is not applied again, and
						// -521 then ends the loop, signalling that the command was consumed.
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

		#region Helpers

		/// <summary>
		/// Takes the year, month and day from the first argument and the time of day from the
		/// second. DateTime's Year, Month and Day are Gregorian, so they are read back in that calendar
		/// whatever the current culture's calendar is.
		/// </summary>
		private DateTime MergeDateTime(DateTime date, DateTime time)
		{
			DateTime merged = new DateTime(
				date.Year,
				date.Month,
				date.Day,
				time.Hour,
				time.Minute,
				time.Second,
				time.Millisecond
				);
			return merged;
		}

		private int SetSelectedDate(DatePicker datePicker, DateTime? selectedDate, int rangeErrorCode, int unknownErrorCode)
		{
			int errorCode = 0;
			try
			{
				datePicker.SelectedDate = selectedDate;
			}
			catch (ArgumentOutOfRangeException)
			{
				errorCode = rangeErrorCode;
			}
			catch (Exception)
			{
				errorCode = unknownErrorCode;
			}
			return errorCode;
		}
		#endregion

	}
}
