/*
 * Gathers the deleted objects into one array. It asks the core for deleted models only and for
 * projects with deleted ones included and non-deleted ones excluded. The filter flags are passed
 * as "True"/"False" text, keyed by the property names. Models come first in the result and
 * projects follow, each group in the order the core returned it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
	[System.Runtime.Serialization.DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class RecycleBin
	{
		public GenericModel[] GetObjects(BaseContext context)
		{
			var sharedParameters = new Dictionary<string, string> { { nameof(Project.IncludeDeletedProjects), true.ToString(System.Globalization.CultureInfo.InvariantCulture) },
				{ nameof(Project.IncludeNonDeletedProjects), false.ToString(System.Globalization.CultureInfo.InvariantCulture) } };

			var modelParameters = new Dictionary<string, string> { { nameof(Model.DeletedModelsOnly), true.ToString(System.Globalization.CultureInfo.InvariantCulture) },
				{ nameof(Model.NonDeletedModelsOnly), false.ToString(System.Globalization.CultureInfo.InvariantCulture) } };

			var models = context.Core.GetModels(null, modelParameters).ToList();
			var projects = context.Core.GetProjects(null, sharedParameters).ToList();
			// The capacity is set to the combined count, so filling the list never needs to grow
			// it.
			var bins = new List<GenericModel>(projects.Count + models.Count);
			FillRecycleBin(models, bins);
			FillRecycleBin(projects, bins);
			return bins.ToArray();
		}

		/// <summary>
		/// Appends each item in enumeration order; the constraint lets models and projects share
		/// one GenericModel list.
		/// </summary>
		static void FillRecycleBin<T>(IEnumerable<T> items, ICollection<GenericModel> recycleBin) where T : CoreObject.GenericModel
		{
			foreach (var analysis in items)
			{
				recycleBin.Add(analysis);
			}
		}
	}
}
