namespace Keyence.AR.VncClient.Common
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public class VncClientLibDrawEventArgs : EventArgs
	{
		/// <summary>
		/// Only the constructor assigns this, so handlers all draw on the one surface that was
		/// passed in.
		/// </summary>
		private Graphics _graphics;
		public Graphics Graphics
		{
			get { return this._graphics; }
		}

		/// <summary>
		///		Constructor of VncClientLibDrawEventArgs class.
		/// </summary>
		/// <param name="graphics">
		///		Specify a graphics object to use for drawing date area on screen.
		///		<see cref="System.Drawing.Graphics"/> class.
		/// </param>
		public VncClientLibDrawEventArgs(Graphics graphics)
		{
			this._graphics = graphics;
		}
	}
}
