namespace PrireRel.Communication
{
	/// <summary>
	/// A curve handed to the motor: its values, the index of the value now in use, the interval each
	/// index stands for, and whether it stops.
	/// </summary>
	public struct Spline
	{
		/// <summary>
		/// CurrentIndex indexes into SplineData.
		/// </summary>
		public int[] SplineData;
		public int CurrentIndex;
		public int Interval;
		public bool Stop;
	}
}
