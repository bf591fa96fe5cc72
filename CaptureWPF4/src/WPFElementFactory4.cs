/*
 * Chooses the capture wrapper for a WPF element. Each Calendar, DatePicker and DataGrid part type
 * tested here gets its own class, and every other element goes to WPFElementFactory3. Because the
 * tests use is, subclasses of these controls match too: a class derived from DataGrid gets a
 * WPFDataGrid.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using Capture.WPF3;

namespace Capture.WPF4
{
	public class WPFElementFactory4 : WPFElementFactory3
	{
		public WPFElementFactory4()
		{
		}

		#region IWPFElementFactory Members

		public override WPFElement CreateWPFElement(WPFElementInfo elementInfo)
		{
			WPFElement wpfElement = null;

			// None of the tested WPF types derives from another, so the order of these tests does
			// not change the result.
			if (elementInfo.FrameworkElement is Calendar)
			{
				wpfElement = new WPFCalendar(elementInfo);
			}
			else if (elementInfo.FrameworkElement is CalendarDayButton)
			{
				wpfElement = new WPFCalendarDayButton(elementInfo);
			}
			else if (elementInfo.FrameworkElement is CalendarButton)
			{
				wpfElement = new WPFCalendarButton(elementInfo);
			}
			else if (elementInfo.FrameworkElement is CalendarItem)
			{
				wpfElement = new WPFCalendarItem(elementInfo);
			}
			else if (elementInfo.FrameworkElement is DatePicker)
			{
				wpfElement = new WPFDatePicker(elementInfo);
			}
			else if (elementInfo.FrameworkElement is DataGrid)
			{
				wpfElement = new WPFDataGrid(elementInfo);
			}
			else if (elementInfo.FrameworkElement is DataGridColumnHeader)
			{
				wpfElement = new WPFDataGridColumnHeader(elementInfo);
			}
			else if (elementInfo.FrameworkElement is DataGridRowHeader)
			{
				wpfElement = new WPFDataGridRowHeader(elementInfo);
			}
			else if (elementInfo.FrameworkElement is DataGridRow)
			{
				wpfElement = new WPFDataGridRow(elementInfo);
			}
			else if (elementInfo.FrameworkElement is DataGridCell)
			{
				wpfElement = new WPFDataGridCell(elementInfo);
			}
			else if (elementInfo.FrameworkElement is DataGridCellsPanel)
			{
				wpfElement = new WPFDataGridCellsPanel(elementInfo);
			}
			else if (elementInfo.FrameworkElement is DataGridDetailsPresenter)
			{
				wpfElement = new WPFDataGridDetailsPresenter(elementInfo);
			}
			else
			{
				// Types matched above never reach the base factory, so these wrappers take
				// precedence over whatever it would create.
				wpfElement = base.CreateWPFElement(elementInfo);
			}
			return wpfElement;
		}

		#endregion
	}
}
