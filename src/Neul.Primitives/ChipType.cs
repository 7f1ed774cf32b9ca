namespace Neul.Primitives
{
	/// <summary>
	/// The chip that a package targets; Any is no particular chip.
	/// </summary>
	public enum ChipType
	{
		Any,
		Gen1,
		Gen2
	}
}
