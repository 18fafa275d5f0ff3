namespace Selvano.Utils.Calc
{
	/// <summary>
	/// Contains various 'constant' values used throughout the library.
	/// </summary>
	public static class Constants
	{
		/// <summary>Name of the calculation's input variable in configuration settings (ie. "_")</summary>
		public const string CALC_DEFAULT_INPUT_VARIABLE_NAME = "_";

		/// <summary>Reference prefix when referring to variables (ie. "&amp;")</summary>
		public const string CALC_REFERENCE_VARIABLE_PREFIX = "&";

		/// <summary>Name for agglomerative linkage criteria in configuration settings.</summary>
		public const string PARAMETER_AGGLOMERATIVE_LINKAGE_CRITERIA = "LinkageCriteria";

		/// <summary>Name for whether to compute covariance in configuration settings.</summary>
		public const string PARAMETER_CLUSTERING_COMPUTE_COVARIANCE = "ComputeCovariance";

		/// <summary>Name for number of trees in configuration settings.</summary>
		public const string PARAMETER_NUMBER_OF_TREES = "NumberOfTrees";

		/// <summary>Default number of trees by default in random forests.</summary>
		public const int PARAMETER_DEFAULT_NUMBER_OF_TREES = 10;

		/// <summary>Name for random forest sample ratio in configuration settings.</summary>
		public const string PARAMETER_RANDOM_FOREST_SAMPLE_RATIO = "SampleRatio";

		/// <summary>Default sample ratio for random forests.</summary>
		public const double PARAMETER_RANDOM_FOREST_DEFAULT_SAMPLE_RATIO = 0.632;

		/// <summary>Name given built-in script code.</summary>
		public const string BUILT_IN_CODE_AS_STRING = "<built-in>";

		/// <summary>Name of the base calculation context type.</summary>
		public const string BASE_CALCULATION_CONTEXT_NAME = "Base";
	}
}
