namespace PrireRel.Joysticks
{
	/// <summary>
	/// Which axis of a joystick reading is meant.
	/// </summary>
	public enum JoystickAxis
	{
		/// <summary>
		/// None is the default value, meaning no axis.
		/// </summary>
		None,
		X,
		Y,
		Z,
		Rx,
		Ry,
		Rz
	}
}
