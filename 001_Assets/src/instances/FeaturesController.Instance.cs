/*
 * Gives application.logic.FeaturesController a static Instance that reads aux.Singleton on every
 * access.
 */
namespace application.logic
{
	partial class FeaturesController
	{
		/// <summary>The scene's one FeaturesController (aux.Singleton).</summary>
		public static FeaturesController Instance
		{
			get { return aux.Singleton<FeaturesController>.Instance; }
		}
	}
}
