/*
 * Captures a DataGrid column header as a GridHeaderItem. It publishes the column's DisplayIndex
 * under both Column Index and Index, or -1 when the header has no column.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using Capture.DNET2;
using Capture.WPF3;

namespace Capture.WPF4
{
	/// <summary>
	/// Wraps and handles data access to <see cref="System.Windows.Controls.DataGrid"/> column headers.
	/// </summary>
	public class WPFDataGridColumnHeader : WPFButtonBase, IWPFTextElement
	{
		string text = String.Empty;

		public WPFDataGridColumnHeader(WPFElementInfo info)
			: base(info, "GridHeaderItem")
		{
		}

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int errorCode = base.CollectInformation(captureConfigHandle);

			if (errorCode == 0)
			{
				DataGridColumnHeader headerButton = ElementInfo.FrameworkElement as DataGridColumnHeader;
				int columnIndex = -1;
				if (headerButton.Column != null)
				{
					columnIndex = headerButton.Column.DisplayIndex;
				}
				AddProperty("Column Index", false, columnIndex);
				AddProperty("Index", false, columnIndex);
			}
			return errorCode;
		}
		
		#region IHandler Properties

		public string Text
		{
			get
			{
				// The getter rereads the stored Text property on every call and refreshes the
				// field from it, so a value published elsewhere wins over the last assignment.
				text = GetProperty("Text").PropertyValue.ToString();
				return text;				
			}
			set 
			{
				text = value;
				AddProperty("Text", false, text);
			}
		}

		#endregion
	}
}
