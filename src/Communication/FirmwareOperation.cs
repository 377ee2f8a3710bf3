namespace PrireRel.Communication
{
	/// <summary>
	/// Where a firmware load stands.
	/// </summary>
	public enum FirmwareLoadStage
	{
		/// <summary>
		/// The stages run in this order within a single load.
		/// </summary>
		Asking,
		LoadingFlasher,
		WritingFlash,
		Restarting
	}

	/// <summary>
	/// How a firmware load has ended.
	/// </summary>
	public enum FirmwareLoadOutcome
	{
		Loaded,
		NoAnswer,
		Cancelled,
		/// <summary>
		/// Failure is split by whether flash writing had begun, since only the later kind may leave
		/// the motor changed.
		/// </summary>
		FailedBeforeFlash,
		FailedAfterFlash,
		Lost,
		NotConnected
	}
}
