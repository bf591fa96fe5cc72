using System;
using Capture.WPF3;
using Capture.Utility3;
using Capture.DNET2;

namespace Capture.WPF4
{
	/// <summary>
	/// WPF Capture Module Version 4. Allows capture and resolution of WPF automation elements from a .NET
	/// automation application.
	/// </summary>
	public class WPFCaptureModule4 : WPFCaptureModule3
	{

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="dllPath">
		/// The path where this dll is located on the filesystem. This is required so that
		/// the correct <see cref="IWPFElementFactory"/> can be loaded. The path information
		/// needs to passed to the <see cref="IWPFElementFactory"/>.
		/// </param>
		public WPFCaptureModule4(string dllPath)
			: base(dllPath)
		{
		}

		#region WPFCaptureModule Members

		/// <summary>
		/// Only the element factory changes from version 3, so version 4 adds the calendar types.
		/// </summary>
		protected override IWPFElementFactory CreateWPFElementFactory()
		{
			WPFElementFactory4 elementFactory = new WPFElementFactory4();
			return elementFactory;
		}
		#endregion
	}
}
