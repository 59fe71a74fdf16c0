namespace Keyence.AR.VncClient.Common
{
	using System.Drawing;

	/// <summary>
	/// A copy of the image received from the Vision Sensor.
	/// </summary>
	public class AlternateImage
	{
		/// <summary>
		/// The copy is owned by this object, so it stays valid while newer images arrive.
		/// </summary>
		private Bitmap _image;


		/// <summary>
		/// read only public property.
		/// </summary>
		public Bitmap Image
		{
			get { return this._image; }
		}


		/// <summary>
		/// Constructor of AlternateImage class.
		/// </summary>
		/// <param name="image">Copy of the received image</param>
		internal AlternateImage(Bitmap image)
		{
			this._image = image;
		}
	}
}
