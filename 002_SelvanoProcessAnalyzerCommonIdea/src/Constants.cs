namespace Selvano.ProcessAnalyzer.Common.IdeaFeed {
	/// <summary>
	/// Constants do not reflect any selvano managed database field ids. These are general constant values used as parameter keys
	/// and such.
	/// </summary>
	public static class Constants {
		public const string PARAMETER_IDEA_FEED_ID = "IdeaFeedId";
		public const string PARAMETER_IDEA_TYPE = "IdeaType";
		public const string PARAMETER_ID_TYPE = "IdType";
		public const string PARAMETER_FEED_TYPE = "FeedType";
		public const string IDEA_TABLE = "PA_IDEA";
	}
}
