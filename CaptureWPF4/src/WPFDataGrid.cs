/*
 * Captures a WPF DataGrid as a Grid. CollectInformation publishes the current cell position and
 * the row and column counts. DoPostCollectFiltering adopts the children of column-header items
 * hosts when no ListViewHeaderItem descendant is found. The column count stored by
 * CollectInformation gates that step, so collection must run first or header adoption is skipped.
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
	/// Handles data access for <see cref="System.Windows.Controls.DataGrid"/> elements.
	/// </summary>
	public class WPFDataGrid : WPFSelector
	{
		/// <summary>
		/// Set by CollectInformation; its start value of zero makes DoPostCollectFiltering skip
		/// header adoption.
		/// </summary>
		int numColumns = 0;
		bool headerDisplayed = true;

		public WPFDataGrid(WPFElementInfo info)
			: base(info, "Grid")
		{
		}

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int errorCode = base.CollectInformation(captureConfigHandle);
			if (errorCode == 0)
			{
				DataGrid dataGrid = ElementInfo.FrameworkElement as DataGrid;

				string text = String.Empty;
				DataGridCellInfo gridCell = dataGrid.CurrentCell;
				// Text is always published empty; the current cell is read only for its column.
				AddProperty("Text", false, text);

				// Stays -1 when there is no current item; IndexOf also gives -1 when the item is
				// missing from Items.
				int currentRow = -1;
				if (dataGrid.CurrentItem != null)
				{
					currentRow = dataGrid.Items.IndexOf(dataGrid.CurrentItem);
				}
				AddProperty("Current Row", false, currentRow);

				// DisplayIndex is the on-screen position, not the index in Columns: a column at
				// Columns[0] dragged to third place reports 2. It falls back to the current cell's
				// column and stays -1 when neither exists.
				int currentColumn = -1;
				if (dataGrid.CurrentColumn != null)
				{
					currentColumn = dataGrid.CurrentColumn.DisplayIndex;
				}
				else
				{
					if (gridCell.Column != null)
					{
						currentColumn = dataGrid.CurrentCell.Column.DisplayIndex;
					}
				}
				AddProperty("Current Column", false, currentColumn);

				numColumns = dataGrid.Columns.Count;
				AddProperty("Number of Columns", false, numColumns);

				int numRows = dataGrid.Items.Count;
				AddProperty("Number of Rows", false, numRows);
				AddProperty("Is Nested Grid", true, false);
			}
			return errorCode;
		}

		#region Descendant Adoption

		static bool ListViewHeaderPredicate(WPFElement descendantWpfElement)
		{
			bool result = (descendantWpfElement.GetArchetype() == "ListViewHeaderItem");
			return result;
		}

		protected override int DoPostCollectFiltering()
		{
			int errorCode = base.DoPostCollectFiltering();
			if (errorCode == 0 && headerDisplayed && (numColumns > 0))
			{
				Predicate<WPFElement> listViewHeaderPredicate = ListViewHeaderPredicate;

				// Passes no action, so matching descendants are only gathered, not changed.
				List<WPFElement> listViewHeaderDescendants = new List<WPFElement>(ApplyToAllDescendantsByCriteria(null, listViewHeaderPredicate, 1));

				if (listViewHeaderDescendants.Count == 0)
				{
					List<WPFElement> itemsHosts = new List<WPFElement>();
					// Finds the items hosts of WPFDataGridColumnHeader elements and adopts their
					// children, skipping null entries.
					FindItemsHosts(this, null, new Type[] { typeof(WPFDataGridColumnHeader) }, itemsHosts);
					foreach (WPFElement itemsHost in itemsHosts)
					{
						if (itemsHost != null)
						{
							AdoptChildren(itemsHost);
						}
					}
				}
			}
			return errorCode;
		}

		#endregion

	}
}
