namespace PrireRel.Communication
{
	/// <summary>the quantity that is being followed</summary>
	public enum FollowMode
	{
		/// <summary>a position follows its desired position</summary>
		Position,
		/// <summary>a velocity follows its desired velocity</summary>
		Speed
	}

	/// <summary>
	/// What ended a following.
	/// </summary>
	public enum FollowEnd
	{
		/// <summary>
		/// Stopped is the only entry here that is not a failure or refusal.
		/// </summary>
		Stopped,
		Unsupported,
		NotReady,
		Busy,
		NoReply,
		Alarm,
		MotorStopped,
		TimedOut,
		ConnectionLost
	}
}
