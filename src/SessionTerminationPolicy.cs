/*
 * Selects whether the session is ended after an operation.
 */
namespace CodeLoaderManagers
{
	public enum SessionTerminationPolicy
	{
		ExitCodeloader,
		StayInCodeLoader
	}
}
