namespace Keyence.AR.VncClient.Common
{
	using System;
	using System.Drawing;

	/// <summary>
	/// event arguments for <see cref="Keyence.AR.VncClient.Controls.VncClientControl"/>'s Alternate Image Event on the Vision Sensor.
	/// </summary>
	public class VncAlternateImageEventArgs : EventArgs
	{
		/// <see cref="Keyence.AR.VncClient.Common.AlternateImage"/>
		private AlternateImage _alternateImage;


		/// <summary>
		/// read only public property.
		/// </summary>
		public AlternateImage Alternate
		{
			get { return this._alternateImage; }
		}


		/// <see cref="Keyence.AR.VncClient.Common.AlternateImage"/>
		public VncAlternateImageEventArgs(AlternateImage ai)
			: base()
		{
				// The reference is kept as given, and a null argument is not rejected.
				this._alternateImage = ai;
		}

		/// <summary>
		/// Leaves Alternate null, so a subclass built through this constructor has no image unless
		/// it sets one itself.
		/// </summary>
		protected VncAlternateImageEventArgs()
		{
			this._alternateImage = null;
		}
	}
}
