/*
 * Wraps a DataGrid row details presenter as a GenericControl with no extra properties.
 */
using Capture.DNET2;
using Capture.WPF3;
using System.Windows.Controls;
using System.Windows;

namespace Capture.WPF4
{
	public class WPFDataGridDetailsPresenter : WPFElement
	{
		public WPFDataGridDetailsPresenter(WPFElementInfo info)
			: base(info, "GenericControl")
		{
		}
	}
}
