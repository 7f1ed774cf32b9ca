using System;

namespace CodeLoader
{
	/// <summary>
	/// Writes go out in blocks of BlockSize bytes with BlockDelay between them.
	/// </summary>
	public record EndpointThrottlingParameters(int BlockSize, TimeSpan BlockDelay);
}
