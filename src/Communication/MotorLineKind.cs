namespace PrireRel.Communication
{
	/// <summary>
	/// What a line the motor has said is for.
	/// </summary>
	public enum MotorLineKind
	{
		/// <summary>a line of writing</summary>
		Text,
		/// <summary>a reading the motor made all by itself</summary>
		Telemetry,
		/// <summary>a reading asked for</summary>
		Poll,
		/// <summary>a polled reading's answer</summary>
		PollReply,
		/// <summary>the command itself coming back</summary>
		Echo
	}
}
