/*
 * Captures a DataGrid row header as a GridLeftHeaderItem button, adding nothing beyond the base
 * properties.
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
	public class WPFDataGridRowHeader : WPFButtonBase
	{
		public WPFDataGridRowHeader(WPFElementInfo info)
			: base(info, "GridLeftHeaderItem")
		{
		}

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int errorCode = base.CollectInformation(captureConfigHandle);
			return errorCode;
		}
	}
}
