/*
 * Helpers for process-analysis settings and their callers: reading report and sheet parameters,
 * expanding benchmark settings into a list of analyses, and encoding and parsing attribute-value
 * selection strings. The largest method, GenerateBenchmarkableAnalysis, turns one set of analysis
 * settings into many. It does this by combining views, attribute types and the most frequent
 * attribute values, calling a supplied factory once per combination, and handing the whole list to
 * a supplied action. The encoders build "id,value" strings, and the parsers read them back. Other
 * helpers pick a data source type, load native libraries, run scripts with logging, and set
 * configuration properties by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
	public static partial class Utils
	{
	    /// <summary>
	    /// A settings dictionary counts as a report view when it carries a ReportId parameter other
	    /// than zero.
	    /// </summary>
	    public static bool IsReportViewSettings(IDictionary<string, string> settings)
	    {
	        // A missing ReportId falls back to 0, so settings without the key are not report
	        // views.
	        return settings.GetParameterValue("ReportId", 0) != 0;
	    }
        
        /// <summary>
        /// Picks the sheet name from the SheetName parameter, with a default that depends on
        /// whether the settings describe a report view.
        /// </summary>
        public static string GetSheetName(string defaultName, IDictionary<string, string> settings)
        {
            // Report views default to "Report" rather than defaultName when SheetName is absent.
            // For example, settings with ReportId=3 and no SheetName give "Report".
            var result = IsReportViewSettings(settings)
                ? settings.GetParameterValue("SheetName", "Report")
                : settings.GetParameterValue("SheetName", defaultName);
            // An explicitly empty SheetName still falls back to defaultName, even for report
            // views.
            return !string.IsNullOrEmpty(result) ? result : defaultName;
        }

        /// <summary>
        /// Builds every analysis the benchmark settings ask for and passes them, together with the
        /// settings, to generateBenchmarkAnalysesAction. getAnalysisFunc creates one analysis from
        /// a parameter dictionary. With no benchmark entries it is called once. Otherwise it is
        /// called once per view, once per compared view, and once per combination of attribute
        /// values and view. It is also called once per attribute to count values with profiling
        /// analyses, and for that call it must return a ProfilingAnalysis.
        /// </summary>
        public static void GenerateBenchmarkableAnalysis(AnalysisSettings settings, Action<AnalysisSettings, IEnumerable<GenericAnalysis>> generateBenchmarkAnalysesAction, Func<Dictionary<string, string>, GenericAnalysis> getAnalysisFunc)
        {
			// Each entry is one benchmark row. The keys read below are FilterId,
			// SelectedAttributeType, SelectedEventAttributeType and SelectedEndEventAttributeType.
			List<Dictionary<string, string>> benchmarkInfoArray = settings.BenchmarkSettings.ToList();

            // Collects the analyses in creation order. This list is what the final action
            // receives.
            List<GenericAnalysis> analyses = new List<GenericAnalysis>();

            // Without benchmark rows, the settings themselves produce the only analysis.
            if (!benchmarkInfoArray.Any()) //Normal, single analysis instance
	        {
	            // Reserves two progress steps for the single analysis and advances one of them
	            // below.
	            ProgressHelper.IncreaseProgressMaximum(2);
	            var singleAnalysis = getAnalysisFunc(settings);
		        analyses.Add(singleAnalysis);
		        // Merges the analysis's own parameters back into settings, so the final action
		        // sees them.
		        settings.AddRange(singleAnalysis.Parameters);
		        ProgressHelper.AdvanceProgress(1);
	        }
			else 
			{
				// Combine all view ids: main view, compared view if comparison enabled and view ids from benchmark settings.
				var allViewIds = new[] {settings.ModelViewId}
				    .Concat(benchmarkInfoArray.Where(item => item.ContainsKey("FilterId")).Select(item =>
				    { return Functions.ParseSelectedBenchmarkSettingId(item["FilterId"], "FilterId"); })
					    .Select(viewId => settings.ModelViewId.ReplaceViewId(viewId)))
				    .Distinct().ToArray();

			    // Combine all attribute ids.
			    // Case attribute ids.
                var comparisonAttributeTypeIds = benchmarkInfoArray.Where(item => item.ContainsKey("SelectedAttributeType")).Select(item =>
			        Functions.ParseSelectedBenchmarkSettingId(item["SelectedAttributeType"], "SelectedAttributeType")).Distinct().ToArray();
			    // Event attribute ids.
                var comparisonEventAttributeTypeIds = benchmarkInfoArray.Where(item => item.ContainsKey("SelectedEventAttributeType")).Select(item =>
			        Functions.ParseSelectedBenchmarkSettingId(item["SelectedEventAttributeType"], "SelectedEventAttributeType")).Distinct().ToArray();
			    // End event attribute ids.
                var comparisonEndEventAttributeTypeIds = benchmarkInfoArray.Where(item => item.ContainsKey("SelectedEndEventAttributeType")).Select(item =>
			        Functions.ParseSelectedBenchmarkSettingId(item["SelectedEndEventAttributeType"], "SelectedEndEventAttributeType")).Distinct().ToArray();

                // Combine all attribute ids.
                var allAttributeTypeIds = comparisonAttributeTypeIds.Concat(comparisonEventAttributeTypeIds.Concat(comparisonEndEventAttributeTypeIds)).ToArray();

				// Add benchmark settings excluding the main view.
			    settings.AddBenchmarkSettings(allViewIds.Skip(1),
				    comparisonAttributeTypeIds, comparisonEventAttributeTypeIds, comparisonEndEventAttributeTypeIds);
				
				// One dictionary is reused for every analysis after this point. Keys such as
				// FlowchartDetails and the view ids are overwritten before each getAnalysisFunc
				// call, so a key not overwritten or removed keeps its value from the previous
				// iteration.
				var benchmarkParameters = new Dictionary<string, string>();
                benchmarkParameters.AddRange(settings);
                // allViewIds starts with the main view and has had duplicates removed. It
                // therefore has length 1 when every FilterId resolves to the main view or no row
                // has a FilterId.
                var singleView = allViewIds.Length == 1;
				// The compared view is the first benchmark view that differs from the main view,
				// and it is used only when comparison is enabled. With one view it stays null.
				var comparedView = !singleView && settings.BenchmarkComparisonEnabled ? allViewIds[1] : null;

				// Progress reserves two steps per view when views get totals analyses, plus two
				// per attribute type. For example, two views with one attribute and no totals
				// reserve 0 + 2 = 2 steps, and with totals they reserve 4 + 2 = 6.
				var includeTotals = settings.BenchmarkIncludeTotals ||
				                     settings.FlowchartComparisonMode == FlowchartComparisonMode.PerformanceComparisonToTotals;
			    // Add analysis total count to progress maximum. Increase the value by one on each analysis.
			    ProgressHelper.IncreaseProgressMaximum(((!allAttributeTypeIds.Any() || includeTotals ? 2 * allViewIds.Length : 0) + 2 * allAttributeTypeIds.Length));

				// Flows analysis shows the benchmark attributes inline.
				var inlineBenchmark = settings.AnalysisType == AnalysisType.Flows &&
				                      (comparisonAttributeTypeIds.Any() || comparisonEventAttributeTypeIds.Any() || comparisonEndEventAttributeTypeIds.Any());

				// Check that all comparison attribute type id array contain just one item.
			    bool duplicateAttribute = comparisonAttributeTypeIds.Length > 1 ||
			                              comparisonEventAttributeTypeIds.Length > 1 ||
			                              comparisonEndEventAttributeTypeIds.Length > 1;
                // Distinct has already merged rows that repeat the same id. So two rows with the
                // same SelectedAttributeType pass, while two different case attribute ids throw.
                if (duplicateAttribute)
                {
                    throw UnsupportedOperation.Make("Unable to benchmark by more than one attribute at a time of any single attribute category.");
                }

				// The compared view gets its own totals analysis first, labelled "Totals - <view
				// name>".
				if(comparedView != null) //Performance comparison to comparison settings.
				{
                    // Writes the compared view's ids into the shared parameters so this analysis
                    // runs on that view.
                    comparedView.AddIdsToParameterContainer(benchmarkParameters);
                    
                    // The label is built from the translated "Totals" and the view's display name
                    // from ViewCache.
                    var translatedBenchmakExtraName = settings.Translate("Totals") +
							(" - " + ViewCache.Instance.GetViewPrettyNameById(comparedView, settings.Translator));

                    benchmarkParameters["FlowchartDetails"] = translatedBenchmakExtraName;

                    // Created before any other view analysis, so the compared view comes right
                    // after any earlier entries in the list.
                    analyses.Add(getAnalysisFunc(benchmarkParameters));
                    ProgressHelper.AdvanceProgress(1);
				}

			    // This branch runs when there are no extra views and no attributes, so exactly one
			    // totals analysis is made.
			    if (singleView && !allAttributeTypeIds.Any()) // Single view. ModelView parameters already set but BenchmarkSettings parameter must be removed.
			    {
			        // Removing BenchmarkSettings from settings changes what the final action
			        // receives. benchmarkParameters was filled earlier.
			        settings.Remove("BenchmarkSettings");
                    settings.ModelViewId.AddIdsToParameterContainer(benchmarkParameters);
			        analyses.Add(getAnalysisFunc(benchmarkParameters));
			        ProgressHelper.AdvanceProgress(1);
			    }
                else if (!allAttributeTypeIds.Any() || includeTotals)
				{
                    // In this loop, every view except the compared one, which already has an
                    // analysis, gets a totals analysis. This happens when no attribute is
                    // benchmarked or totals are requested.
                    var benchmarkViewIds = allViewIds.Where(item => item != comparedView);
					foreach (var viewId in benchmarkViewIds)
                    {
                        viewId.AddIdsToParameterContainer(benchmarkParameters);
						// With a single view the label is just "Totals". Otherwise the view name
						// is appended, for example "Totals - <view name>".
						var translatedBenchmakExtraName = settings.Translate("Totals") +
							(singleView ? "" : (" - " + ViewCache.Instance.GetViewPrettyNameById(viewId, settings.Translator)));

                        // In these two comparison modes the label also names what it is compared
                        // to. That is "Totals", plus the compared view's name when there is one.
                        if (settings.FlowchartComparisonMode == FlowchartComparisonMode.PerformanceComparison ||
                            settings.FlowchartComparisonMode == FlowchartComparisonMode.PerformanceComparisonToTotalsInOneMap)
                        {
                            translatedBenchmakExtraName += (". Compared to Totals" + (comparedView == null ? "" : 
                                (" - " + ViewCache.Instance.GetViewPrettyNameById(comparedView, settings.Translator))) + ".");
                        }

                        benchmarkParameters["FlowchartDetails"] = translatedBenchmakExtraName;

						analyses.Add(getAnalysisFunc(benchmarkParameters));
                        ProgressHelper.AdvanceProgress(1);
					}
				}


			    // The attribute branch yields one analysis per view in inline mode. Otherwise it
			    // yields one per combination of attribute values and view.
			    if (allAttributeTypeIds.Any())
				{
					// Maps attribute type id to its ordered values. Key 0 is added as a one-null
					// placeholder for categories that have no attribute.
					Dictionary<long, IEnumerable<object>> allSortedValues = new Dictionary<long, IEnumerable<object>>();

                    // Count the attribute values with profiling analyses.
                    if (!inlineBenchmark)
                    {
						// When root event types are known, they are passed as SelectedActivities
						// so the value counts cover the same activities as the analysis.
						IEnumerable<long> modelViewRootEventTypeIds = settings.GetAnalysisRootEventTypeIds();
						foreach (var attributeId in allAttributeTypeIds)
						{
							// Each attribute gets a profiling analysis that returns JSON and has
							// no "others" group. Its size limit is 100 when all values are shown,
							// or the configured maximum otherwise.
							var innerSettings = new ProfilingAnalysisSettings(Translator.GetDefaultTranslator())
							{
								ViewId = settings.ViewId,
								SelectedAttributeTypeId = attributeId,
								ShowOthersGroup = false,
								MaximumCount = settings.BenchmarkCaseAttributesShowAll ? 100 : settings.BenchmarkCaseAttributeMaximumCount,
								ForceAnalysisResultType = AnalysisResultType.Json,
							};

							if (modelViewRootEventTypeIds != null)
							{
								innerSettings["SelectedActivities"] = string.Join(",", modelViewRootEventTypeIds);
							}

							// The double cast compiles for any return type, but it throws
							// InvalidCastException unless the factory returns a ProfilingAnalysis
							// for profiling settings.
							var profilingAnalysis = (ProfilingAnalysis) (object) getAnalysisFunc(innerSettings);

							// The counts are summed by value because the same value can appear in
							// several categories. For example, A:3, B:5 and A:2 become A:5 and
							// B:5.
							var countedValues = new Dictionary<object, long>();
							foreach (var item in profilingAnalysis.Categories)
							{
								var itemValue = item.Value;
								long foundCount;
								if (countedValues.TryGetValue(item.Value, out foundCount))
								{
									countedValues[itemValue] = foundCount + item.Count;
								}
								else
								{
									countedValues[itemValue] = item.Count;
								}
							}

							// Values are ordered from most to least frequent. The query is lazy
							// and is enumerated again by each later Count and loop, which is
							// consistent because countedValues is not changed afterwards.
							var sortedValueEnumerable = countedValues.OrderByDescending(item => item.Value).Select(item => item.Key);
							// When not all values are shown, only the top
							// BenchmarkCaseAttributeMaximumCount values are kept. With a maximum
							// of 3 and counts 9, 7, 4 and 1, the first three values remain.
							if (!settings.BenchmarkCaseAttributesShowAll)
							{
								sortedValueEnumerable = sortedValueEnumerable.Take(settings.BenchmarkCaseAttributeMaximumCount);
							}

							allSortedValues[attributeId] = sortedValueEnumerable;
							ProgressHelper.AdvanceProgress(1);
						}

						// Add a single null value as default.
						allSortedValues[0L] = new object[] { null };

						// If a particular attribute type was not included in the comparison, add the default.
						if (!comparisonAttributeTypeIds.Any()) comparisonAttributeTypeIds = new[] { 0L };
						// These defaults make the nested loops below run once with a null value
						// for a missing category. addAttributeValueSetting then clears that
						// category's parameters.
						if (!comparisonEventAttributeTypeIds.Any()) comparisonEventAttributeTypeIds = new[] { 0L };
						if (!comparisonEndEventAttributeTypeIds.Any()) comparisonEndEventAttributeTypeIds = new[] { 0L };
                    }

					// Inline mode makes one analysis per view. Otherwise the count per view is the
					// product of the value counts per category. For example, 3 case values with no
					// event attributes, where each placeholder has 1 value, give 3 × 1 × 1 = 3.
					int mainViewCount =
						inlineBenchmark
						? 1
	                    : comparisonAttributeTypeIds.Sum(item => allSortedValues[item].Count())
	                      * comparisonEventAttributeTypeIds.Sum(item => allSortedValues[item].Count())
	                      * comparisonEndEventAttributeTypeIds.Sum(item => allSortedValues[item].Count());

					// Add comparisons to progress maximum. Each analysis includes 5 operations.
					ProgressHelper.IncreaseProgressMaximum((allViewIds.Length * comparisonAttributeTypeIds.Length * mainViewCount) * 5);

					// Sets or clears the type-name and value parameters for one attribute category
					// and returns that category's description text. The arguments are the type id,
					// the current value, the attribute kind, the two parameter names and a format
					// template.
					Func<long, object, ExtraAttributeType, string, string, string, string> addAttributeValueSetting = (attributeTypeId, currentValue, attributeType, typeNameParameterName, valueParameterName, conditionTemplateString) =>
					{
						// Id 0 is the placeholder from above and means this category is not part
						// of the combination.
						if (attributeTypeId != 0L)
						{
							var attributeTypeName =
								ObjectCache.Instance.GetAttributeNameForModelViewId(settings.ModelViewId, attributeTypeId, attributeType);
							benchmarkParameters[typeNameParameterName] = attributeTypeName;

							// A null value is shown and stored as "(blank)". This is the token
							// that GetEscapedAttributeValuesList reads back as a null selection.
							var attributeTypeCaseValue = currentValue?.ToString() ?? "(blank)";
							benchmarkParameters[valueParameterName] = attributeTypeCaseValue;

						    // The template gets the attribute name as {0} and the value as {1}.
						    // For example, a case attribute named "Region" with value "North"
						    // gives: Case attribute "Region" equals to: "North".
						    return string.Format(conditionTemplateString, attributeTypeName, attributeTypeCaseValue);
						}

						// Removing both keys stops a value from an earlier combination from
						// reaching an analysis where this category is unused.
						benchmarkParameters.Remove(typeNameParameterName);
						benchmarkParameters.Remove(valueParameterName);
						return "";
					};

				    // The key is cleared so that a value carried over from settings reaches only
				    // inline analyses, which set it again below.
				    benchmarkParameters.Remove("InlineBenchmarkAttributes");
					// The duplicate check and the absence of placeholders here mean each array
					// holds zero or one id. Each id present is named and encoded into
					// InlineBenchmarkAttributes. For example, case id 5 alone gives "avc=5".
					if (inlineBenchmark)
					{
                        var inlineBenchmarkAttributes = "";
                        // The case attribute's display name is stored under
                        // BenchmarkCaseAttributeTypeName, and its id is appended with the case
                        // key.
                        if (comparisonAttributeTypeIds.Length == 1)
                        {
                            var attributeTypeId = comparisonAttributeTypeIds.First();
                            benchmarkParameters["BenchmarkCaseAttributeTypeName"] =
                                ObjectCache.Instance.GetAttributeNameForModelViewId(settings.ModelViewId, attributeTypeId,
                                    ExtraAttributeType.Case);

                            inlineBenchmarkAttributes = AddAttributeIdToSettings(inlineBenchmarkAttributes, attributeTypeId, AttributeValueParameter.Case);
                        }

                        if (comparisonEventAttributeTypeIds.Length == 1)
                        {
                            var attributeTypeId = comparisonEventAttributeTypeIds.First();
                            benchmarkParameters["BenchmarkEventAttributeTypeName"] =
                                ObjectCache.Instance.GetAttributeNameForModelViewId(settings.ModelViewId, attributeTypeId,
                                    ExtraAttributeType.Event);

                            inlineBenchmarkAttributes = AddAttributeIdToSettings(inlineBenchmarkAttributes, attributeTypeId, AttributeValueParameter.Event);
                        }

                        if (comparisonEndEventAttributeTypeIds.Length == 1)
                        {
                            var attributeTypeId = comparisonEndEventAttributeTypeIds.First();
                            benchmarkParameters["BenchmarkEndEventAttributeTypeName"] =
                                ObjectCache.Instance.GetAttributeNameForModelViewId(settings.ModelViewId, attributeTypeId,
                                    ExtraAttributeType.Event);

                            inlineBenchmarkAttributes = AddAttributeIdToSettings(inlineBenchmarkAttributes, attributeTypeId, AttributeValueParameter.EndEvent);
                        }

                        // This string carries all selected attribute ids in one parameter, instead
                        // of one analysis per value.
                        benchmarkParameters["InlineBenchmarkAttributes"] = inlineBenchmarkAttributes;


                        // Inline mode makes one analysis per view, including the compared view,
                        // each labelled only with the view's display name.
                        foreach (var viewId in allViewIds)
						{
                            viewId.AddIdsToParameterContainer(benchmarkParameters);
							var translatedBenchmakExtraName = ViewCache.Instance.GetViewPrettyNameById(viewId, settings.Translator);
							benchmarkParameters["FlowchartDetails"] = translatedBenchmakExtraName;
                            // Each analysis runs inside its own progress level, and four steps of
                            // the outer progress are advanced after it.
                            using (new ProgressLevel())
                            {
                                analyses.Add(getAnalysisFunc(benchmarkParameters));
                            }

						    ProgressHelper.AdvanceProgress(4);
                        }
					}
					else
					{
                        // The nested loops form the cross product of case values, start event
                        // values, end event values and views. For example, 2 case values, no event
                        // attributes and 2 views give 2 × 1 × 1 × 2 = 4 analyses.
                        foreach (var attributeId in comparisonAttributeTypeIds)
                        {
                            foreach (var attributeValue in allSortedValues[attributeId])
                            {
                                var attributeTypeCaseDescription = addAttributeValueSetting(attributeId, attributeValue,
                                    ExtraAttributeType.Case,
                                    "BenchmarkCaseAttributeTypeName",
                                    "BenchmarkCaseAttributeValue",
                                    settings.Translate("Case attribute \"{0}\" equals to: \"{1}\""));

                                // Start event values are set once per case value. Their parameters
                                // stay in place for every end event value and view inside.
                                foreach (var attributeTypeEventId in comparisonEventAttributeTypeIds)
                                {
                                    foreach (var attributeEventValue in allSortedValues[attributeTypeEventId])
                                    {
                                        var eventAttributeDescription = addAttributeValueSetting(attributeTypeEventId,
                                            attributeEventValue, ExtraAttributeType.Event,
                                            "BenchmarkEventAttributeTypeName",
                                            "BenchmarkEventAttributeValue",
                                            settings.Translate("Start event attribute \"{0}\" equals to: \"{1}\""));

                                        // End event values change fastest among the attributes.
                                        // The views loop inside them runs once for each full value
                                        // combination.
                                        foreach (var attributeTypeEndEventId in comparisonEndEventAttributeTypeIds)
                                        {
                                            foreach (var attributeEndEventValue in allSortedValues[attributeTypeEndEventId])
                                            {
                                                var endEventAttributeDescription = addAttributeValueSetting(attributeTypeEndEventId,
                                                    attributeEndEventValue, ExtraAttributeType.Event,
                                                    "BenchmarkEndEventAttributeTypeName",
                                                    "BenchmarkEndEventAttributeValue",
                                                    settings.Translate("End event attribute \"{0}\" equals to: \"{1}\""));

                                                // All views are visited here, including the main
                                                // view and the compared view, unless the one-map
                                                // check below skips the compared view.
                                                foreach (var viewId in allViewIds)
                                                {
                                                    // In the two one-map modes the compared view is left
                                                    // out, because its analysis was already made before
                                                    // this loop.
                                                    if ((settings.FlowchartComparisonMode == FlowchartComparisonMode.PerformanceComparisonToTotalsInOneMap ||
                                                        settings.FlowchartComparisonMode == FlowchartComparisonMode.PerformanceComparisonInOneMap) && viewId == comparedView)
                                                    {
                                                        //This view is already generated
                                                        continue;
                                                    }

                                                    viewId.AddIdsToParameterContainer(benchmarkParameters);

                                                    var translatedBenchmakExtraName =
                                                        ViewCache.Instance.GetViewPrettyNameById(viewId, settings.Translator);

                                                    // The description joins the three category texts,
                                                    // then " - <view name>" when there is more than one
                                                    // view. Empty texts drop out, so a case-only
                                                    // combination starts with the case text.
                                                    var benchmarkDescription =
                                                        attributeTypeCaseDescription + eventAttributeDescription +
                                                        endEventAttributeDescription +
                                                        (!singleView ? (" - " + translatedBenchmakExtraName) : "");

                                                    // In every comparison mode other than None, the
                                                    // description also says what it is compared to.
                                                    if (settings.FlowchartComparisonMode != FlowchartComparisonMode.None)
                                                    {
                                                        benchmarkDescription +=
                                                            (". Compared to Totals" + (comparedView == null ? "" :
                                                                (" - " + ViewCache.Instance.GetViewPrettyNameById(comparedView, settings.Translator))));
                                                    }

                                                    // Every description ends with ". " after the
                                                    // optional comparison part.
                                                    benchmarkDescription += ". ";

                                                    benchmarkParameters["FlowchartDetails"] = benchmarkDescription;

                                                    // A value selection is written only for categories
                                                    // taking part in the combination, in the form
                                                    // "id,value". For example, id 12 with value North
                                                    // gives "12,North", and a null value gives
                                                    // "12,(blank)".
                                                    if (!string.IsNullOrEmpty(attributeTypeCaseDescription))
                                                    {
                                                        benchmarkParameters["SelectedCaseAttributeValues"] =
                                                            AddAttributeIdAndValueToSettings("",
                                                            attributeId, attributeValue);
                                                    }

                                                    if (!string.IsNullOrEmpty(eventAttributeDescription))
                                                    {
                                                        benchmarkParameters["SelectedEventAttributeValues"] =
                                                            AddAttributeIdAndValueToSettings("",
                                                            attributeTypeEventId, attributeEventValue);
                                                    }

                                                    if (!string.IsNullOrEmpty(endEventAttributeDescription))
                                                    {
                                                        benchmarkParameters["SelectedEndEventAttributeValues"] =
                                                            AddAttributeIdAndValueToSettings("",
                                                            attributeTypeEndEventId, attributeEndEventValue);
                                                    }

                                                    // Each attribute combination's analysis also runs in
                                                    // its own progress level, with four outer steps
                                                    // advanced afterwards.
                                                    using (new ProgressLevel())
                                                    {
                                                        analyses.Add(getAnalysisFunc(benchmarkParameters));
                                                    }

                                                    ProgressHelper.AdvanceProgress(4);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
				}
			}

            // The action always runs once, with the settings as changed above and the analyses in
            // the order they were created.
            generateBenchmarkAnalysesAction(settings, analyses);
        }

	    /// <summary>
	    /// Wraps the value in a key=value string for the attribute category and parses it with
	    /// ToStringDictionary.
	    /// </summary>
	    public static Dictionary<string,string> AttributeValuesToDictionary(string value, AttributeValueParameter attribute)
	    {
	        return AttributeValuesWithKeyToString(value, attribute).ToStringDictionary();
	    }

	    /// <summary>
	    /// Prefixes a value with the key for its attribute category. For example, Case and
	    /// "12,North" give "avc=12,North".
	    /// </summary>
	    public static string AttributeValuesWithKeyToString(string value, AttributeValueParameter attribute)
	    {
            string benchmarkCaseAttributeValueKey = "";
			// An enum value not listed here keeps the empty key, so the result starts with "=".
			switch (attribute)
            {
				case AttributeValueParameter.Case: benchmarkCaseAttributeValueKey = "avc"; break;
				case AttributeValueParameter.Event: benchmarkCaseAttributeValueKey = "ave"; break;
				case AttributeValueParameter.EndEvent: benchmarkCaseAttributeValueKey = "avee"; break;
            }
            return benchmarkCaseAttributeValueKey + "=" + value;
        }

        /// <summary>
        /// Appends the attribute type id with its category key, joining with the separator that
        /// IfNotEmptyReturn(";") gives for the existing text. For example, "" plus case id 5 gives
        /// "avc=5".
        /// </summary>
        public static string AddAttributeIdToSettings(string attributeValueSettings, long attributeTypeId, AttributeValueParameter attributeType)
            => attributeValueSettings + attributeValueSettings.IfNotEmptyReturn(";") + AttributeValuesWithKeyToString(AttributeValueToString(attributeTypeId.ToString(CultureInfo.InvariantCulture)), attributeType);

        /// <summary>
        /// Appends one attribute value with its category key.
        /// </summary>
        public static string AddAttributeValueToSettings(string attributeValueSettings, object attributeValue, AttributeValueParameter attributeType)
        {
            // A null value leaves the settings string unchanged.
            if(attributeValue!= null)
			    attributeValueSettings += attributeValueSettings.IfNotEmptyReturn(";") + AttributeValuesWithKeyToString(AttributeValueToString(attributeValue), attributeType);
            return attributeValueSettings;
        }

		/// <summary>
		/// Appends "id,value" with the category key. The value's commas and line breaks are encoded
		/// so the pair can be split on its first comma later. A null value becomes "(blank)".
		/// </summary>
		public static string AddAttributeIdAndValueToSettings(string attributeValueSettings, long attributeTypeId, object attributeValue, AttributeValueParameter attributeType)
        {
            // Only a non-null value is converted and encoded. A null value becomes "(blank)" in
            // the string below.
            string attributeValueString = attributeValue != null ? AttributeValueToString(attributeValue).ToStringWithEncodedContent(",\n\r") : null;
            attributeValueSettings +=
                attributeValueSettings.IfNotEmptyReturn(";") + 
				AttributeValuesWithKeyToString($"{attributeTypeId.ToString(CultureInfo.InvariantCulture)}{','}{(attributeValue == null ? "(blank)" : attributeValueString)}", attributeType);
            return attributeValueSettings;
		}

        /// <summary>
        /// Same format as the overload above but without a category key. This is the form stored in
        /// the Selected*AttributeValues parameters and read by
        /// GetAttributeValuesFromAttributeValueSelection.
        /// </summary>
        public static string AddAttributeIdAndValueToSettings(string attributeValueSettings, long attributeTypeId, object attributeValue)
        {
            string attributeValueString = attributeValue != null ? AttributeValueToString(attributeValue).ToStringWithEncodedContent(",\n\r") : null;
            attributeValueSettings +=
                attributeValueSettings.IfNotEmptyReturn(";") +
                $"{attributeTypeId.ToString(CultureInfo.InvariantCulture)}{','}{(attributeValue == null ? "(blank)" : attributeValueString)}";
            return attributeValueSettings;
        }

        /// <summary>
        /// Converts an attribute value into culture-independent text. category must not be null,
        /// because GetType is called on it, and the callers in this class check for null first.
        /// </summary>
        public static string AttributeValueToString(object category)
        {
            var valueType = category.GetType().UnderlyingSystemType;
            // Dates use a fixed invariant pattern with escaped colons and milliseconds after a
            // comma, so the text does not change with the current culture.
            if (valueType == typeof(DateTime))
            {
                var culture = CultureInfo.InvariantCulture;
				// Backslash is used for escaping special characters.
				return ((DateTime)category).ToString(@"yyyy-MM-ddTHH\:mm\:ss,fff", culture);
            }

            // Floating-point values use the invariant culture, so 1.5 becomes "1.5" and not "1,5".
            // Every other type uses its own ToString.
            return valueType == typeof(double) || valueType == typeof(float)
                ? Convert.ToDouble(category, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
                : category.ToString();
        }

        /// <summary>
        /// Treats a file as compressed only by its extension.
        /// </summary>
        public static bool IsCompressedFile(string fileName)
        {
            var extension = Path.GetExtension(fileName);
            // The extension comparison ignores case, so "model.PACM" matches. A name without an
            // extension gets an empty extension and returns false.
            return extension != null && extension.Equals(".pacm",StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Serializes parameters without the restricted ones, for use as additional data.
        /// </summary>
        public static string GetAdditionalDataString(IDictionary<string, string> parameters)
        {
            // A null dictionary returns null.
            return parameters?.RemoveRestrictedParameters().ToStringWithEncodedContent();
        }

        /// <summary>
        /// Adds the environment of the client (its version, machine and user) to the session parameters.
        /// </summary>
        public static void AddClientEnvironmentParameters(IDictionary<string, string> parameters)
        {
            // GetEntryAssembly can return null, for example when called from unmanaged code. The
            // null-conditional chain then stores null as ClientVersion.
            parameters["ClientVersion"] = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            parameters["MachineName"] = Environment.MachineName;
            parameters["UserName"] = Environment.UserName;
        }

        /// <summary>
        /// The address of the client of a request: the first address of the X-Forwarded-For header when it is to be used, else the remote address.
        /// </summary>
        public static string GetClientIpAddress(Microsoft.AspNetCore.Http.HttpRequest request, bool useXForwardedForAsClientIp)
        {
            // The header can hold a comma-separated list, and only its first entry is used. For
            // example, "first, second" gives "first". A missing or blank header falls back to the
            // connection's remote address.
            if (useXForwardedForAsClientIp && request.Headers.TryGetValue("X-Forwarded-For", out var forwardedFor) && !string.IsNullOrWhiteSpace(forwardedFor.ToString()))
                return forwardedFor.ToString().Split(',')[0].Trim();
            // The result is null when the connection has no remote address.
            return request.HttpContext.Connection.RemoteIpAddress?.ToString();
        }

        /// <summary>
        /// The result is a folder under the machine-wide application data folder. It is joined with
        /// backslashes and ends with a separator, so file names can be appended directly.
        /// </summary>
        public static string GetCommonApplicationRootDirectory()
            => $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\SELVANO Software\SELVANO ProcessAnalyzer\";

        /// <summary>
        /// The same layout as above, but under the current user's local application data folder.
        /// </summary>
        public static string GetLocalApplicationRootDirectory()
            => $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\SELVANO Software\SELVANO ProcessAnalyzer\";

        /// <summary>
        /// Chooses the data source from the ConnectionType parameter, falling back to Service when
        /// the standalone mode is unavailable.
        /// </summary>
        public static DataSourceTypes GetDataSourceType(IDictionary<string, string> connectionParameters, bool standaloneActivated)
        {
            // A missing ConnectionType is treated as empty, which leads to the default case.
            if (!connectionParameters.TryGetValue("ConnectionType", out var connectionType))
                connectionType = "";
            switch (connectionType)
            {
                // An explicit Standalone request ignores standaloneActivated and depends only on
                // whether the standalone mode is available.
                case "Standalone":
                    if (!StandaloneUtils.IsStandaloneAvailable()) return DataSourceTypes.Service;
                    break;
                case "Service":
                    return DataSourceTypes.Service;
                case "Database":
                case "InMemory":
                    return DataSourceTypes.Database;
                default:
                    // With no recognized type, Standalone is chosen only when it is both activated
                    // and available. For example, an unknown type with standaloneActivated false
                    // gives Service.
                    if (!standaloneActivated || !StandaloneUtils.IsStandaloneAvailable())
                        return DataSourceTypes.Service;
                    break;
            }

            return DataSourceTypes.Standalone;
        }

        /// <summary>
        /// Declarations of the kernel32 functions used by LoadWin32Library.
        /// </summary>
        private static class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
            internal static extern IntPtr LoadLibraryEx(string dllFilePath, IntPtr hFile, uint dwFlags);

            [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            internal static extern IntPtr GetModuleHandle(string moduleName);
        }

        /// <summary>
        /// Loads a native DLL from the given folder unless a module with that name is already in
        /// the process.
        /// </summary>
        public static IntPtr LoadWin32Library(string dllBasePath, string libraryName)
        {
            string dllFilePath = dllBasePath + "\\" + libraryName;

            bool libraryLoaded = false;
            IntPtr pDll = IntPtr.Zero;

            // Loading dll files from the app folder is causing problems, because the version loaded and used depend
            // on the order that the dll files are loaded. If the newest version is already loaded, the old version
            // is ignored.
            Log.WriteLogEntry("Loading library: " + dllFilePath);
            // The check is by file name only, so a same-named DLL loaded from another folder
            // counts as loaded and this one is not loaded.
            if (NativeMethods.GetModuleHandle(libraryName) != IntPtr.Zero)
            {
                libraryLoaded = true;
            }

            if (!libraryLoaded)
            { 
                // Loads by full path with the given flag value. SetLastError on this import is
                // what lets GetLastWin32Error below report the failure code.
                pDll = NativeMethods.LoadLibraryEx(dllFilePath, IntPtr.Zero, 8);
                if (pDll == IntPtr.Zero)
                {
                    // The Win32 error code is included in the exception message.
                    var lastError = Marshal.GetLastWin32Error();
                    throw new ApplicationException(
                        $"There was an error during dll loading : {dllFilePath}, error - {lastError}");
                }

                return pDll;
            }

            // When the module was already loaded, the result is IntPtr.Zero. So zero here means
            // "already present", not a loaded handle.
            return pDll;
        }

        /// <summary>
        /// Runs a stored script by id. It sets ScriptId in the dictionary returned by
        /// GetSafeParameters and delegates to the overload below.
        /// </summary>
        public static void RunScriptAndOutputToLog(long scriptId, IDictionary<string, string> connectionSettings, IDictionary<string, string> parameters, Action errorHandler = null)
        {
            var newParams = parameters.GetSafeParameters();
            newParams["ScriptId"] = scriptId.ToString(CultureInfo.InvariantCulture);
            RunScriptAndOutputToLog(connectionSettings, newParams, errorHandler);
        }

        /// <summary>
        /// Connects with connectionSettings and runs either the script named by ScriptId or a
        /// temporary script made from ScriptText. Progress and results go to the log. errorHandler
        /// runs on any failure, and resultAction receives the result of a successful run.
        /// </summary>
        public static void RunScriptAndOutputToLog(IDictionary<string, string> connectionSettings, IDictionary<string, string> parameters, Action errorHandler = null, Action<EtlAnalysis> resultAction = null)
        {
            // Without a handler, a failure ends the process with exit code 1.
            if (errorHandler == null) { errorHandler = () => Environment.Exit(1); }

            using (var launcherDebugTimer = new DebugTimer())
            {
                Log.WriteLogEntry("Starting to run a script...");
                try
                {
                    Log.WriteLogEntry("Connecting...");
                    // Errors while connecting or initializing are not caught by the inner
                    // handlers. They reach the outer catch, which logs them and calls
                    // errorHandler.
                    using (var core = CoreInterface.OpenConnectionInstance(connectionSettings, null, null, null, false))
                    {
                        var errorOccurred = false;
                        try
                        {
                            // Integration is initialized before any script call on this
                            // connection.
                            core.InitializeIntegration();
                            Log.WriteLogEntry("Connection successful.");

                            var progressHandler = new LogWritingProgressHandler(message => Log.WriteLogEntry(message), core.SessionManager);
                            var filterId = parameters.GetFilterIdParameterValue(0L);

                            using (new ComplexOperationWrapper(core.SessionManager.CurrentSession, progressHandler, new ModelViewId(parameters), "ScriptLauncher Run"))
                            {
                                Log.WriteLogEntry("Operation Starting.");

                                // If created, keep store the script object as long as it is used
                                CoreObject.Script tempScriptObject = null;

                                // ScriptId may be absent, in which case ScriptText supplies the
                                // script body.
                                long? scriptId = parameters.GetNullableParameterValue<long>("ScriptId");
                                if (!scriptId.HasValue) // If script is not specified, create a temp script from ScriptText
                                {
                                    Log.WriteLogEntry("ScriptId not set, creating temporary script");
                                    // The title combines the current time with a new GUID, so each
                                    // temporary script gets a distinct title.
                                    tempScriptObject = new CoreObject.Script(parameters.GetParameterValue("ScriptText", "", true))
                                    {
                                        Group = "Temporary script",
                                        Tags = "Temporary",
                                        Title = "ScriptLauncher-" + DateTime.Now.ToString("s") + "-" + Guid.NewGuid().ToString("N"),
                                        UserId = core.SessionManager.CurrentUserId
                                    };
                                }
                                // The outer try catches and logs any failure from saving, running
                                // or deleting the script, and records it as an error instead of
                                // rethrowing.
                                try
                                {
                                    try
                                    {
                                        if (tempScriptObject != null)
                                        {
                                            core.SetScript(tempScriptObject);
                                            scriptId = tempScriptObject.Id;
                                            Log.WriteLogEntry($"Created temporary script having id {scriptId}");
                                        }

                                        if (scriptId.HasValue)
                                        {
                                            Log.WriteLogEntry($"Using script id: {scriptId}");
                                            var safeParams = parameters.GetSafeParameters();
                                            // safeParams is used only for the log line. The script
                                            // itself receives the full parameters.
                                            if (!string.IsNullOrEmpty(parameters.GetParameterValue("ScriptFileName", "", true)))
                                                safeParams.Remove("ScriptText"); // Don't log file script
                                            Log.WriteLogEntry("Parameters: " + safeParams.RemoveRestrictedParameters().ToStringWithEncodedContent());

                                            errorOccurred = RunScriptAndOutputToLog(core, scriptId.Value, resultAction, parameters);
                                        }
                                        else
                                        {
                                            Log.WriteLogEntry("Script not specified.");
                                        }
                                    }
                                    finally
                                    {
                                        // The temporary script is deleted even when the run
                                        // throws. This happens only if it received an Id, which
                                        // the code reads as the script id after SetScript.
                                        if (tempScriptObject != null && tempScriptObject.Id != null)
                                        {
                                            Log.WriteLogEntry("Deleting temporary script having id " + tempScriptObject.Id);
                                            core.DeleteScripts(new[] { tempScriptObject.Id.Value });
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    Log.WriteLogEntryForException(exception);
                                    errorOccurred = true;
                                }
                            }
                            Log.WriteLogEntry("Finalizing and logoff.");
                        }
                        finally
                        {
                            // The handler runs before the completion message is logged, and only
                            // for errors recorded in errorOccurred.
                            if (errorOccurred) errorHandler();
                            Log.WriteLogEntry("Script execution complete. " + launcherDebugTimer.GetElapsedTimeString(), ErrorCode.Info);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions not handled above, such as connection failures, are logged here
                    // and then passed to errorHandler.
                    Log.WriteLogEntryForException(exception);
                    errorHandler();
                }
            }
        }

        /// <summary>
        /// Runs one script and logs its outcome. The return value is true when an error occurred
        /// and false on success.
        /// </summary>
        private static bool RunScriptAndOutputToLog(ICoreInterface core, long scriptId, Action<EtlAnalysis> resultAction = null, IDictionary<string, string> parameters = null)
        {
            Log.WriteLogEntry("Launching script having id: " + scriptId);
            // The parameters are passed to the script run unchanged.
            var scriptLaunchResult = core.RunScript(scriptId, parameters);

            // A null result counts as a failure.
            if (scriptLaunchResult == null)
            {
                Log.WriteLogEntry("Script run failed Result is NULL.", ErrorCode.PasqlError);
                return true;
            }

            Log.WriteLogEntry(scriptLaunchResult.RunSuccessful ? "Script was successfully run" : "Script run failed");
            // A failed run logs both the script log and the runtime error, and resultAction is not
            // called.
            if (!scriptLaunchResult.RunSuccessful)
            {
                Log.WriteLogEntry("LOG: " + scriptLaunchResult.Log.ToString(CultureInfo.InvariantCulture));
                Log.WriteLogEntry($"ERROR: {scriptLaunchResult.RunTimePasqlError}", ErrorCode.PasqlError);
                return true;
            }

            Log.WriteLogEntry("LOG: " + scriptLaunchResult.Log.ToString(CultureInfo.InvariantCulture));
            // resultAction is optional and is called only after a successful run.
            resultAction?.Invoke(scriptLaunchResult);

            return false;
        }

        /// <summary>
        /// Parses "id,category1,category2,..." into an attribute type id and the decoded category
        /// list. It returns null when every value is selected.
        /// </summary>
        public static List<string> GetAttributeValuesFromAttributeValueSelection(string selectedAttributeValues, out long attributeTypeId, out bool includeNullValues, out HashSet<SpecialSelection> includeSpecialValues, out bool hasNonNullValueCategories)
        {
            // Find attribute id starting from parameter's first position and ending to first comma.
            int commaIndex = selectedAttributeValues.IndexOf(',');
            // Only a comma after at least one character splits off the id. Without a comma the
            // whole text is the id.
            bool hasComma = commaIndex > 0;
            // long.Parse uses the current culture and throws on text that is not a number.
            attributeTypeId = hasComma ? long.Parse(selectedAttributeValues.Substring(0, commaIndex)) : long.Parse(selectedAttributeValues);
            // Without a comma the selection becomes "<All>", which makes the call below return
            // false, so this method returns null. For example, "12" gives id 12 and null.
            string categories = hasComma ? selectedAttributeValues.Substring(commaIndex + 1) : "<All>";

            List<string> categoryList = new List<string>();
            // A false result, meaning "<All>", is returned as null rather than as an empty list.
            if (!GetEscapedAttributeValuesList(categories, ref categoryList, out includeNullValues, out includeSpecialValues, out hasNonNullValueCategories))
            {
                return null;
            }

            return categoryList;
        }

        // Parameter: "Category1,Category2,Category3,..."
        public static bool GetEscapedAttributeValuesList(string categories, ref List<string> categoryList, out bool includeNullValues, out HashSet<SpecialSelection> includeSpecialValues, out bool hasNonNullValueCategories)
        {
            // The out values start out meaning "no special selections".
            includeNullValues = false;
            includeSpecialValues = new HashSet<SpecialSelection>();
            hasNonNullValueCategories = false;

            // Splits on commas while respecting the escape given here, so an encoded comma inside
            // a value does not split it.
            var categoriesCorrect = new EscapedStringSplitter(@",","\\\\").Split(categories).ToList();

			// "(empty)" is stored to empty string ("").
			var emptyIndex = categoriesCorrect.IndexOf("(empty)");
			// Only the first "(empty)" token is replaced with an empty string, in the same
			// position.
			if (emptyIndex >= 0)
            {
                categoriesCorrect.RemoveAt(emptyIndex);
                categoriesCorrect.Insert(emptyIndex, "");
            }

			// "<All>" means take all the values hence no filter needs to be applied.
			if (categoriesCorrect.IndexOf("<All>") >= 0)
            {
                // When "<All>" is present no filter applies: the list is left as passed in and
                // false is returned.
                return false;
            }

			// "(blank)" is stored to null.
			int blankIndex = categoriesCorrect.IndexOf("(blank)");
			// "(blank)" selects null values. The token stays in the list, which is why the count
			// below allows for it.
			if (blankIndex >= 0)
            {
                includeNullValues = true;
            }

            if (categoriesCorrect.IndexOf("(false)") >= 0)
            {
                includeSpecialValues.Add(SpecialSelection.False);
            }

            if (categoriesCorrect.IndexOf("(true)") >= 0)
            {
                includeSpecialValues.Add(SpecialSelection.True);
            }

            // Decoding runs after the token checks, so the tokens are matched against the raw
            // split text.
            categoryList = categoriesCorrect.Select(item => item.ToDecodedString()).ToList();
            // At least one real value must remain besides a "(blank)" token. For example,
            // "(blank),x" gives 2 ≥ 2, which is true, and "(blank)" alone gives 1 ≥ 2, which is
            // false.
            hasNonNullValueCategories = categoryList.Count >= (includeNullValues ? 2 : 1);

            return true;
        }

        /// <summary>
        /// Sets an application settings property by name through reflection.
        /// </summary>
        public static void SetConfigProperty(string key, object value)
        {
            var settings = Selvano.ProcessAnalyzer.Common.Properties.Settings.Default;

            // An unknown name or a read-only property is ignored without error.
            var property = settings?.GetType().GetProperty(key);
            // SetValue throws when value does not match the property type.
            if (property != null && property.CanWrite)
            {
                property.SetValue(settings, value);
            }
        }

	    /// <summary>
	    /// Selections for the "(false)" and "(true)" tokens found by GetEscapedAttributeValuesList.
	    /// </summary>
	    public enum SpecialSelection
	    {
	        False,
	        True,
	    }
    }
}
