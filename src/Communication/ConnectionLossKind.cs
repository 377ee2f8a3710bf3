namespace PrireRel.Communication
{
	/// <summary>on which side of the link the loss was noticed</summary>
	public enum ConnectionLossKind
	{
		/// <summary>a sent command would not go out — the port's write failed</summary>
		SendFailed,
		/// <summary>a reply would not come in — the port's read failed</summary>
		ReadFailed,
		/// <summary>the motor stopped answering</summary>
		ClosedByMotor,
		/// <summary>the connection's own resources were given up</summary>
		PortClosed
	}
}
