using System;

namespace PrireRel.Communication
{
	/// <summary>
	/// The port a firmware load works through: text written to the motor, and what the motor sends back
	/// handed to the receiver attached until <see cref="Detach"/> is called.
	/// </summary>
	internal interface IFirmwarePort
	{
		/// <summary>
		/// Checked before writing; a firmware load has a NotConnected outcome.
		/// </summary>
		bool IsConnected { get; }
		void Write(string text);
		/// <summary>
		/// Received bytes go to this receiver until Detach is called.
		/// </summary>
		void Attach(Action<byte[]> receive);
		void Detach();
	}
}
