/*
 * Represents one DataGrid cell under the GridCell name. Its text is not read from the WPF cell; it
 * is assigned through Text, which republishes the Text property on each set. Requested has only a
 * setter, which publishes a property.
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
	/// Handles data access for all cells in a <see cref="WPFDataGrid"/>
	/// </summary>
	public class WPFDataGridCell : WPFElement, IWPFTextElement
	{
		string text = String.Empty;

		public WPFDataGridCell(WPFElementInfo info)
			: base(info, "GridCell")
		{
		}

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int result = base.CollectInformation(captureConfigHandle);
			return result;
		}

#region IHandler Properties

		public string Text
		{
			get { return text; }
			set
			{
				text = value;
				AddProperty("Text", false, text);
			}
		}
		public bool Requested
		{
			set { AddProperty("Requested", true, value); }
		}

#endregion

	}
}
