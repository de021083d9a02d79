/*
 * Enumerations for settings choices: server mode, measurement units, interface language and
 * rendering quality level.
 */
namespace settings
{
	public enum ServerModeEnum
	{
		Production,
		Enterprise
	}

	public enum UnitsEnum
	{
		/// <summary>
		/// None is -1, so the real units start at 0 with Feets.
		/// </summary>
		None = -1,
		Feets,
		Meters,
        Millimeters
	}

    public enum SupportedLanguageEnum
    {
        None = -1,
        /// <summary>
        /// Language values are fixed and not consecutive, so integer casts must use these exact
        /// numbers.
        /// </summary>
        Chinese = 6,
        English = 10,
        French = 14,
        German = 15,
        Japanese = 22,
        Portuguese = 28,
        Russian = 30,
        Spanish = 34
    }

    public enum QualityLevel
    {
        None = -1,
        /// <summary>
        /// Quality levels run from 0 to 5, lowest to highest.
        /// </summary>
        Fastest = 0,
        Fast = 1,
        Simple = 2,
        Good = 3,
        Beautiful = 4,
        Fantastic = 5
    }
}
