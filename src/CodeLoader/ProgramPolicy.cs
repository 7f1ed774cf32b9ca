namespace CodeLoader
{
	/// <summary>
	/// Whether a full update first erases the chip, or leaves on it what the package does not hold.
	/// </summary>
	public enum ProgramPolicy
	{
		Overwrite,
		EraseFirst
	}
}
