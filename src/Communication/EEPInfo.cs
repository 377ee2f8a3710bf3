namespace PrireRel.Communication
{
	/// <summary>
	/// One region of the motor's EEP: the kind of region it is, and the addresses at which it begins and ends.
	/// </summary>
	public struct EEPInfo
	{
		/// <summary>
		/// eepStart and eepEnd bound one region.
		/// </summary>
		public int eepType;
		public int eepStart;
		public int eepEnd;
	}
}
