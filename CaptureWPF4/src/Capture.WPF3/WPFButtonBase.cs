/*
 * Captured buttons and selectors. WPFButtonBase adds the content's text as a visible "Text"
 * property after the base properties. WPFButton fixes the archetype to Button. WPFSelector only
 * passes its archetype on.
 */
using System;
using System.Windows.Controls.Primitives;

namespace Capture.WPF3
{
	/// <summary>
	/// Buttons of every kind, with their content as "Text".
	/// </summary>
	public class WPFButtonBase : WPFElement
	{
		public WPFButtonBase(WPFElementInfo elementInfo, string archetype)
			: base(elementInfo, archetype)
		{
		}

		public override int CollectInformation(IntPtr captureConfigHandle)
		{
			int errorCode = base.CollectInformation(captureConfigHandle);
			if (errorCode == 0)
			{
				// Content can be any object, and its ToString gives the text, so non-string
				// content yields that object's ToString result.
				object content = ((ButtonBase)ElementInfo.FrameworkElement).Content;
				AddProperty("Text", false, content == null ? String.Empty : content.ToString());
			}
			return errorCode;
		}
	}

	public class WPFButton : WPFButtonBase
	{
		public WPFButton(WPFElementInfo elementInfo)
			: base(elementInfo, "Button")
		{
		}
	}

	public class WPFSelector : WPFElement
	{
		public WPFSelector(WPFElementInfo elementInfo, string archetype)
			: base(elementInfo, archetype)
		{
		}
	}
}
