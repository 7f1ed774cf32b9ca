namespace Neul.Primitives
{
	/// <summary>
	/// The core that an image or a configuration key belongs to.
	/// </summary>
	public enum FirmwareCoreLogical
	{
		Security,
		Protocol,
		Application
	}
}
