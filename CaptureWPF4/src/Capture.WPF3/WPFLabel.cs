/*
 * Captures TextBlock and Label elements under the archetype Label, adding their text after the
 * base "Focused" property.
 */
using System;
using System.Windows.Controls;

namespace Capture.WPF3
{
	/// <summary>
	/// Text blocks and labels, with their text as "Text".
	/// </summary>
	public class WPFLabel : WPFElement
	{
		public WPFLabel(WPFElementInfo elementInfo)
			: base(elementInfo, "Label")
		{
		}

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int errorCode = base.CollectInformation(captureConfigHandle);
			if (errorCode == 0)
			{
				TextBlock textBlock = ElementInfo.FrameworkElement as TextBlock;
				// A non-TextBlock is cast to Label, so only those two types may reach this class;
				// the factory ensures that.
				object content = textBlock != null ? textBlock.Text : ((Label)ElementInfo.FrameworkElement).Content;
				AddProperty("Text", false, content == null ? String.Empty : content.ToString());
			}
			return errorCode;
		}
	}
}
