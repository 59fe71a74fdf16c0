namespace Keyence.AR.VncClient.Common
{
	using System;
	using System.Drawing;

	public class VncImageAreaEventArgs : EventArgs
	{
		/// <summary>
		/// Rectangle is a value type, so each read of ImageArea returns a separate copy.
		/// </summary>
		private Rectangle _imageArea;


		public Rectangle ImageArea
		{
			get { return this._imageArea; }
		}


		/// <summary>
		/// Constructor of VncImageAreaEventArgs class.
		/// </summary>
		/// <param name="imageArea">
		/// Current image area
		/// </param>
		public VncImageAreaEventArgs(Rectangle imageArea)
		{
			this._imageArea = imageArea;
		}

		/// <summary>
		/// ImageArea stays at the default Rectangle here, with zero position and size.
		/// </summary>
		protected VncImageAreaEventArgs()
		{
		}
	}
}
