/*
 * Holds five settable floating-point positions, four numbered points and a center, that callers
 * fill in and read back; the class only stores them and does no checks or calculations.
 */
namespace Keyence.AR.VncClient.Common
{
	using System.Drawing;
	using System.Windows.Forms;

	public class VncCodePosition
	{
		/// <summary>
		/// Each point starts at (-1, -1), so any point never assigned reads back with both
		/// coordinates at -1.
		/// </summary>
		private PointF _point1 = new PointF(-1, -1);
		private PointF _point2 = new PointF(-1, -1);
		private PointF _point3 = new PointF(-1, -1);
		private PointF _point4 = new PointF(-1, -1);
		private PointF _pointCenter = new PointF(-1, -1);

		public PointF Point1
		{
			set { this._point1 = value; }
			get { return this._point1; }
		}
		public PointF Point2
		{
			set { this._point2 = value; }
			get { return this._point2; }
		}
		public PointF Point3
		{
			set { this._point3 = value; }
			get { return this._point3; }
		}
		public PointF Point4
		{
			set { this._point4 = value; }
			get { return this._point4; }
		}
		/// <summary>
		/// PointCenter is stored on its own and is not derived from the four points.
		/// </summary>
		public PointF PointCenter
		{
			set { this._pointCenter = value; }
			get { return this._pointCenter; }
		}
	}
}
