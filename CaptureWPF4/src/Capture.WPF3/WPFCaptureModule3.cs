using System;
using System.Windows;
using System.Windows.Interop;
using Capture.DNET2;
using Capture.Utility3;

namespace Capture.WPF3
{
	/// <summary>
	/// WPF Capture Module Version 3. Captures a WPF window of the application it runs in: its visual
	/// tree wrapped through the element factory, each element's information collected and its control
	/// commands performed, then the tree filtered children first.
	/// </summary>
	public class WPFCaptureModule3 : ICaptureModule
	{
		readonly string dllPath;
		readonly IWPFElementFactory elementFactory;

		public WPFCaptureModule3(string dllPath)
		{
			this.dllPath = dllPath;
			this.elementFactory = CreateWPFElementFactory();
		}

		protected virtual IWPFElementFactory CreateWPFElementFactory()
		{
			return new WPFElementFactory3();
		}

		static FrameworkElement RootOf(IntPtr hwnd)
		{
			HwndSource source = HwndSource.FromHwnd(hwnd);
			return source == null ? null : source.Dispatcher.Invoke(() => source.RootVisual as FrameworkElement);
		}

		public bool IsNETControl(IntPtr hwnd)
		{
			return RootOf(hwnd) != null;
		}

		public int CreateCaptureElement(IntPtr hwnd, IntPtr captureConfigHandle, ref CaptureElement capElement)
		{
			FrameworkElement root = RootOf(hwnd);
			int errorCode = NativeMethods.ERROR_SUCCESS;
			if (root != null)
			{
				WPFElement rootElement = null;
				// WPF elements are only touched on their own thread.
				root.Dispatcher.Invoke(() =>
				{
					rootElement = Wrap(root, hwnd.ToString());
					errorCode = Collect(rootElement, captureConfigHandle);
					if (errorCode == NativeMethods.ERROR_SUCCESS)
					{
						errorCode = rootElement.PostCollectFilter();
					}
				});
				capElement = rootElement;
			}
			return errorCode;
		}

		/// <summary>
		/// WPF windows have no HTML: nothing is written.
		/// </summary>
		public int WriteControlHTML(IntPtr hwnd, IntPtr stream, string controlId)
		{
			return NativeMethods.ERROR_SUCCESS;
		}

		/// <summary>
		/// The element and its visual descendants; a child's ControlID is its parent's, a slash and
		/// its name, or its index when it has none.
		/// </summary>
		WPFElement Wrap(FrameworkElement frameworkElement, string controlId)
		{
			WPFElement element = elementFactory.CreateWPFElement(new WPFElementInfo(frameworkElement));
			element.ControlID = controlId;
			int index = 0;
			foreach (DependencyObject child in VisualTreeUtility.GetChildren(frameworkElement))
			{
				FrameworkElement frameworkChild = child as FrameworkElement;
				if (frameworkChild != null)
				{
					string name = String.IsNullOrEmpty(frameworkChild.Name) ? index.ToString() : frameworkChild.Name;
					element.ChildElements.Add(Wrap(frameworkChild, controlId + "/" + name));
				}
				index++;
			}
			return element;
		}

		/// <summary>
		/// Collects the information of the element and performs its control commands, then those of
		/// its children; the first error ends the walk.
		/// </summary>
		static int Collect(WPFElement element, IntPtr captureConfigHandle)
		{
			int errorCode = element.CollectInformation(captureConfigHandle);
			if (errorCode == NativeMethods.ERROR_SUCCESS)
			{
				errorCode = element.PerformControlCommands(captureConfigHandle);
			}
			foreach (WPFElement child in element.ChildWPFElements)
			{
				if (errorCode != NativeMethods.ERROR_SUCCESS)
				{
					break;
				}
				errorCode = Collect(child, captureConfigHandle);
			}
			return errorCode;
		}
	}
}
