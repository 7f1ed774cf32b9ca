using System;

namespace CodeLoader
{
	/// <summary>
	/// How many times connecting asks for the loader, and how long every answer is waited for.
	/// </summary>
	public record SessionConnectionParameters(int Attempts, TimeSpan ReplyTimeout);
}
