namespace Selvano.Reporting.Word.BusinessLogic.Search
{
	/// <summary>
	/// Enum of available search domains.
	/// </summary>
	public enum SearchRoot
	{
		/// <summary>
		/// No search domain defined
		/// </summary>
		None = 0,

        /// <summary>
        /// Process guide models
        /// </summary>
        ProcessGuide = 1,
		
        /// <summary>
        /// Scorecard models
        /// </summary>
        ScoreCard = 2,

        /// <summary>
        /// Users and groups
        /// </summary>

		UsersAndGroups = 3,

        /// <summary>
        /// Actions in the Trees
        /// </summary>
		Actions = 4
	}

}
