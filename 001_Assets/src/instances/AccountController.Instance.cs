/*
 * Gives services.AccountController a static Instance that reads aux.Singleton on every access.
 */
namespace services
{
	partial class AccountController
	{
		/// <summary>The scene's one AccountController (aux.Singleton).</summary>
		public static AccountController Instance
		{
			get { return aux.Singleton<AccountController>.Instance; }
		}
	}
}
