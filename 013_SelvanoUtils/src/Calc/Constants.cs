/*
 * Holds shared constants for calculations. These are the default input variable name and the
 * reference variable prefix, parameter keys and defaults for clustering and random forests, and
 * labels for built-in code and the base context. The last group caps how many array items,
 * dictionary entries, table rows and string characters a calculation exception message may show.
 */
using log4net;
using System.Security;
using System.Text;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Domain.Optimizations;
using Selvano.Utils.Calc.Grammar;
using Encoding = System.Text.Encoding;

namespace Selvano.Utils.Calc
{
	public static class Constants
	{
		public const string CALC_DEFAULT_INPUT_VARIABLE_NAME = "_";
		public const string CALC_REFERENCE_VARIABLE_PREFIX = "&";

		public const string PARAMETER_AGGLOMERATIVE_LINKAGE_CRITERIA = "LinkageCriteria";
		public const string PARAMETER_CLUSTERING_COMPUTE_COVARIANCE = "ComputeCovariance";
		
		public const string PARAMETER_NUMBER_OF_TREES = "NumberOfTrees";
		public const int PARAMETER_DEFAULT_NUMBER_OF_TREES = 10;
		public const string PARAMETER_RANDOM_FOREST_SAMPLE_RATIO = "SampleRatio";
		public const double PARAMETER_RANDOM_FOREST_DEFAULT_SAMPLE_RATIO = 0.632;

		public const string BUILT_IN_CODE_AS_STRING = "<built-in>";
		public const string BASE_CALCULATION_CONTEXT_NAME = "Base";

		public const int MAX_ARRAY_ITEMS_IN_CALCULATION_EXCEPTION_MESSAGE = 20;
		public const int MAX_DICTIONARY_ENTRIES_IN_CALCULATION_EXCEPTION_MESSAGE = 5;
		public const int MAX_TABLE_ROWS_IN_CALCULATION_EXCEPTION_MESSAGE = 5;
		public const int MAX_STRING_CHARACTERS_IN_CALCULATION_EXCEPTION_MESSAGE = 200;

	}
}
