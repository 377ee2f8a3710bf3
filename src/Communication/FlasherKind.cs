namespace PrireRel.Communication
{
	/// <summary>
	/// Which flashing method a firmware load uses.
	/// </summary>
	public enum FlasherKind
	{
		/// <summary>
		/// Unknown is the default value of the enum.
		/// </summary>
		Unknown,
		IG3FLASH,
		IG3SWAPA
	}
}
