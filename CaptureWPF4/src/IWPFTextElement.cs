/*
 * Shared read-write Text contract for grid cells and column headers, which WPFDataGridCellsPanel
 * stores.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using Capture.DNET2;
using Capture.WPF3;

namespace Capture.WPF4
{
	public interface IWPFTextElement
	{
		string Text
		{
			get;
			set;
		}
	}
}
