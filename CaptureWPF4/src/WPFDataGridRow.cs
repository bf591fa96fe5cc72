/*
 * Captures a DataGrid row as GridRow with only the base properties. RowHeader and CellsPanel are
 * plain slots that hold the row's header and cells panel wrappers once assigned.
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
	/// Wraps and handles data access to <see cref="DataGridRow"/> elements.
	/// </summary>
	public class WPFDataGridRow : WPFElement
	{
		public WPFDataGridRow(WPFElementInfo info)
			: base(info, "GridRow")
		{
		}

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int errorCode = base.CollectInformation(captureConfigHandle);
			return errorCode;
		}

		public WPFElement RowHeader { get; set; }
		public WPFDataGridCellsPanel CellsPanel { get; set; }
	}


}
