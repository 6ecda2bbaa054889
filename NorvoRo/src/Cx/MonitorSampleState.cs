/*
 * Sampling states as 16-bit values. Invalid is -1, and the others run from 0 to 3.
 */
using System;

namespace NorvoRo.Cx
{
	public enum MonitorSampleState: Int16
	{
		Invalid = -1,
		Halted = 0,
		Logging,
		LogsFull,
		TimeSync
	}
}
