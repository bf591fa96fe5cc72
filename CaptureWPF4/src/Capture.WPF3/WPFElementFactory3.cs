/*
 * Chooses the captured element class for a WPF element by testing its type in order, so a derived
 * type must be tested before its base.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Capture.WPF3
{
	public interface IWPFElementFactory
	{
		WPFElement CreateWPFElement(WPFElementInfo elementInfo);
	}

	/// <summary>
	/// Wraps the WPF 3 controls and text; anything else is a generic control.
	/// </summary>
	public class WPFElementFactory3 : IWPFElementFactory
	{
		public virtual WPFElement CreateWPFElement(WPFElementInfo elementInfo)
		{
			WPFElement wpfElement = null;

			// Button derives from ButtonBase, so it is tested first to get the WPFButton class;
			// both branches use the archetype Button.
			if (elementInfo.FrameworkElement is Button)
			{
				wpfElement = new WPFButton(elementInfo);
			}
			else if (elementInfo.FrameworkElement is ButtonBase)
			{
				wpfElement = new WPFButtonBase(elementInfo, "Button");
			}
			else if (elementInfo.FrameworkElement is Selector)
			{
				// Selector covers ListBox, ComboBox and other item selectors, all captured as
				// List.
				wpfElement = new WPFSelector(elementInfo, "List");
			}
			else if (elementInfo.FrameworkElement is TextBlock || elementInfo.FrameworkElement is Label)
			{
				wpfElement = new WPFLabel(elementInfo);
			}
			else
			{
				wpfElement = new WPFElement(elementInfo, "GenericControl");
			}
			return wpfElement;
		}
	}
}
