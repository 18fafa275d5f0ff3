/*
 * Builds a profiling analysis that splits one case or event attribute into categories, one per
 * distinct value, each counted by the size of its id set. GetAnalysis first settles which
 * attribute to use. It checks a requested id against the model, or picks a default by name when
 * none is given, and writes the result back into the shared parameters dictionary. It then fills,
 * sorts and trims the categories, copies in the object counts, and returns either the analysis or
 * its tabular form.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
	public class ProfilingAnalysis
	{
		internal static GenericAnalysis GetAnalysis(InMemoryCore core, EventLog eventLog, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters)
		{
			var settings = new ProfilingAnalysisSettings(parameters);
			var selectedAttributeTypeId = settings.SelectedAttributeTypeId;

			// long.Parse throws if this parameter is present but not numeric. If it is absent, the
			// default enum value means "any attribute type".
			var selectedAttributeType = parameters.ContainsKey("ExtraAttributeType") ? (ExtraAttributeType)long.Parse(parameters["ExtraAttributeType"]) : default(ExtraAttributeType);
			// An id of 0 means no attribute is selected. A rejected id becomes 0 and leads to
			// empty categories; a default is not tried in its place.
			if (selectedAttributeTypeId != 0)
			{
				selectedAttributeTypeId = ValidateSelectedAttributeTypeId(eventLog, selectedAttributeType, selectedAttributeTypeId);
			}
			else
			{
				selectedAttributeTypeId = GetDefaultAttributeTypeId(eventLog, selectedAttributeType);
			}

			if (settings.AnalysisType != AnalysisType.Profiling)
				throw UnsupportedOperation.Make("Unsupported analysis type: " + settings.AnalysisType, "Unsupported operation.");

			// The resolved id is stored in the parameters before they are handed to the analysis
			// constructor on the next step.
			if (selectedAttributeTypeId != 0)
				parameters["SelectedAttributeType"] = selectedAttributeTypeId.ToString(CultureInfo.InvariantCulture);

			var profilingAnalysis = new Common.Analysis.ProfilingAnalysis(core, translator, parameters, null);
			if (selectedAttributeTypeId != 0)
			{
				// This lookup can still return null for enum values that the validation switch
				// does not handle, because those ids are passed through unchecked.
				var selectedAttributeType1 = eventLog.ModelInformation.AttributeTypes.FirstOrDefault(item => item.Id == selectedAttributeTypeId);
				if (selectedAttributeType1 != null)
				{
					profilingAnalysis.AttributeName = selectedAttributeType1.Name;
					IDictionary<object, HashSet<long>> attributeValues;
					switch (selectedAttributeType1.Type)
					{
						case ExtraAttributeType.EventAttribute:
							attributeValues = eventLog.GetEventAttributeValuesAsObjects(selectedAttributeTypeId);
							break;
						case ExtraAttributeType.CaseAttribute:
							attributeValues = eventLog.GetCaseAttributeValuesAsObjects(selectedAttributeTypeId);
							break;
						default:
							throw new NotImplementedException(string.Format("WIP: Unsupported attribute type {0}.", selectedAttributeType1.Type));
					}
					// Each category counts the ids recorded for one value, and a null value is
					// shown as "(blank)".
					profilingAnalysis.Categories =
						attributeValues
							.Select(item => new Common.Analysis.ProfilingAnalysis.Category(item.Key ?? "(blank)", item.Value.Count))
							.ToArray();

					// Order and then apply maximum count, if defined
					profilingAnalysis.Categories = profilingAnalysis.Categories.OrderByDescending(item => item.Count).ThenBy(item => (item.Value as DateTime?)?.ToString("s") ?? item.Value.ToString()).ToArray();
					// A MaximumCount of zero or less means no limit. For example, with counts
					// 5,3,3,1 and a maximum of 2, the first two are kept and "(others)" gets
					// 3+1=4.
					if (settings.MaximumCount > 0 && settings.MaximumCount < profilingAnalysis.Categories.Count)
					{
						// The remainder is summed before Take discards it. If ShowOthersGroup is
						// false, that remainder is dropped from the result entirely.
						var others = new Common.Analysis.ProfilingAnalysis.Category("(others)", profilingAnalysis.Categories.Skip(settings.MaximumCount).Sum(item => item.Count));
						profilingAnalysis.Categories = profilingAnalysis.Categories.Take(settings.MaximumCount).ToList();
						if (settings.ShowOthersGroup)
						{
							profilingAnalysis.Categories.Add(others);
						}
					}
				}
				else
				{
					profilingAnalysis.Categories = new List<Common.Analysis.ProfilingAnalysis.Category>();
				}
			}
			else
			{
				profilingAnalysis.Categories = new List<Common.Analysis.ProfilingAnalysis.Category>();
			}

			profilingAnalysis.ObjectCounts.OverrideWithValuesFrom(objectCounts);
			if (profilingAnalysis.Settings.ForceAnalysisResultType == AnalysisResultType.Tabular)
			{
				return profilingAnalysis.ConvertToTabularResult();
			}
			return profilingAnalysis;
		}

		/// <summary>
		/// Returns the id unchanged if the model has an attribute with that id and the requested
		/// type (any type for the default value), otherwise returns 0. Enum values outside the
		/// three cases skip the check.
		/// </summary>
		static long ValidateSelectedAttributeTypeId(EventLog eventLog, ExtraAttributeType selectedAttributeType, long selectedAttributeTypeId)
		{
			switch (selectedAttributeType)
			{
				case ExtraAttributeType.CaseAttribute:
					if (eventLog.ModelInformation.AttributeTypes.FirstOrDefault(item => item.Id == selectedAttributeTypeId && item.Type == ExtraAttributeType.CaseAttribute) == null)
					{
						selectedAttributeTypeId = 0;
					}
					break;
				case ExtraAttributeType.EventAttribute:
					if (eventLog.ModelInformation.AttributeTypes.FirstOrDefault(item => item.Id == selectedAttributeTypeId && item.Type == ExtraAttributeType.EventAttribute) == null)
					{
						selectedAttributeTypeId = 0;
					}
					break;
				case default(ExtraAttributeType):
					if (eventLog.ModelInformation.AttributeTypes.FirstOrDefault(item => item.Id == selectedAttributeTypeId) == null)
					{
						selectedAttributeTypeId = 0;
					}
					break;
			}
			return selectedAttributeTypeId;
		}

		/// <summary>
		/// Returns the id of the alphabetically first attribute of the requested type, or 0 if the
		/// model has none. The warning is posted on every call, whether or not one was found.
		/// </summary>
		static long GetDefaultAttributeTypeId(EventLog eventLog, ExtraAttributeType selectedAttributeType)
		{
			long selectedAttributeTypeId = 0;

			switch (selectedAttributeType)
			{
				case ExtraAttributeType.CaseAttribute:
					var attributeType1 = eventLog.ModelInformation.AttributeTypes.OrderBy(item => item.Name).FirstOrDefault(item => item.Type == ExtraAttributeType.CaseAttribute);
					if (attributeType1 != null)
					{
						selectedAttributeTypeId = attributeType1.Id;
					}

					break;
				case ExtraAttributeType.EventAttribute:
					var attributeType2 = eventLog.ModelInformation.AttributeTypes.OrderBy(item => item.Name).FirstOrDefault(item => item.Type == ExtraAttributeType.EventAttribute);
					if (attributeType2 != null)
					{
						selectedAttributeTypeId = attributeType2.Id;
					}

					break;
				case default(ExtraAttributeType):
					var attributeType = eventLog.ModelInformation.AttributeTypes.OrderBy(item => item.Name).FirstOrDefault();
					if (attributeType != null)
					{
						selectedAttributeTypeId = attributeType.Id;
					}

					break;
			}

			ProgressHelper.AddMessage(string.Format("Profiling analysis without selected attributeId. Analysis will use default attribute in model '{0}' (Id={1})", eventLog.ModelInformation.Name, eventLog.ModelInformation.Id), ErrorCode.Warning);
			return selectedAttributeTypeId;
		}
	}
}
