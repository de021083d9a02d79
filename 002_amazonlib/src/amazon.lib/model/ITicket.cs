/*
 * Declares the login ticket's shape: a read-only value and a settable secret.
 */
namespace amazon.lib
{
	/// <summary>A login ticket of the web API: its value travels with each request.</summary>
	public interface ITicket
	{
		string Value { get; }
		string Secret { get; set; }
	}
}
