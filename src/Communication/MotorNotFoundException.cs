/*
 * Defines an exception whose message names a motor serial number, and keeps that number for
 * whoever catches it.
 */
using System;

namespace PrireRel.Communication
{
  public class MotorNotFoundException : Exception
  {
    /// <summary>
    /// A null serial number leaves an empty gap in the message rather than failing.
    /// </summary>
    public MotorNotFoundException(string serialNumber)
      : base("Motor Serial Number " + serialNumber + " does not exist on any available connections")
    {
      SerialNumber = serialNumber;
    }

    public string SerialNumber { get; private set; }
  }
}
