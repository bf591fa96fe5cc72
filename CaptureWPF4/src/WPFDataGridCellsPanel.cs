/*
 * Groups a row's cells in an int-keyed map of text elements, holding one element per key and
 * exposed by reference through Children so callers can add entries. WriteObject emits only through
 * WriteChildren and does not call the base WriteObject.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using Capture.DNET2;
using Capture.WPF3;

namespace Capture.WPF4
{
	/// <summary>
	/// Handles data access for handling all columns in a <see cref="WPFDataGridRow"/>. 
	/// </summary>
	public class WPFDataGridCellsPanel : WPFElement
	{
		Dictionary<int, IWPFTextElement> children = new Dictionary<int, IWPFTextElement>();

		public WPFDataGridCellsPanel(WPFElementInfo info)
			: base(info, "GenericControl")
		{
		}

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int errorCode = base.CollectInformation(captureConfigHandle);
			return errorCode;
		}

		public override void WriteObject(IntPtr stream)
		{
			WriteChildren(stream);
		}
		
		#region Children

		public Dictionary<int, IWPFTextElement> Children
		{
			get { return children; }
		}

		#endregion

	}


}
