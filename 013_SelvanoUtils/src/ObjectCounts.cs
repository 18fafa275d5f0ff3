/*
 * Carries nullable counts of cases, events, event types, activities and variations in total,
 * sampled and visible groups, serialized as a data contract. Null means a count is not known, so
 * OverrideWithValuesFrom merges another instance by taking only its non-null counts, and the copy
 * constructor builds on that. ToPrettyString renders the visible counts plus a sampling percentage
 * for display.
 */
using System.Runtime.Serialization;

namespace Selvano.Utils {
	[DataContract(Namespace = Log.Namespace)]
	public class ObjectCounts {
#pragma warning disable 1591
		[DataMember] public long? NTotalCases { get; set; }
		[DataMember] public long? NTotalEvents { get; set; }
		[DataMember] public long? NTotalEventTypes { get; set; }
		[DataMember] public long? NTotalVariations { get; set; }

		[DataMember] public long? NValidCases { get; set; }
		[DataMember] public long? NSampledCases { get; set; }
		[DataMember] public long? NSampledEvents { get; set; }
		[DataMember] public long? NSampledEventTypes { get; set; }

		[DataMember] public long? NVisibleCases { get; set; }
		[DataMember] public long? NVisibleEvents { get; set; }
		[DataMember] public long? NVisibleActivities { get; set; }
		[DataMember] public long? NVisibleVariations { get; set; }
#pragma warning restore 1591

		/// <summary>
		/// Default constructor -- all counts are null.
		/// </summary>
		public ObjectCounts() {}

		/// <summary>
		/// Copy values from another object, leaving null values untouched.
		/// </summary>
		public ObjectCounts(ObjectCounts from) {
			OverrideWithValuesFrom(from);
		}

		/// <summary>
		/// Copy values from another object, leaving null values untouched.
		/// </summary>
		public void OverrideWithValuesFrom(ObjectCounts from) {
			// A null source leaves every count as it is, so the copy constructor then yields an
			// all-null object.
			if(from == null)
				return;
			// The source wins only when it has a value: source null and current 5 keeps 5, source
			// 7 replaces it.
			NTotalCases = from.NTotalCases ?? NTotalCases;
			NTotalEvents = from.NTotalEvents ?? NTotalEvents;
			NTotalEventTypes = from.NTotalEventTypes ?? NTotalEventTypes;
			NTotalVariations = from.NTotalVariations ?? NTotalVariations;

			NValidCases = from.NValidCases ?? NValidCases;
			NSampledCases = from.NSampledCases ?? NSampledCases;
			NSampledEvents = from.NSampledEvents ?? NSampledEvents;
			NSampledEventTypes = from.NSampledEventTypes ?? NSampledEventTypes;

			NVisibleCases = from.NVisibleCases ?? NVisibleCases;
			NVisibleEvents = from.NVisibleEvents ?? NVisibleEvents;
			NVisibleActivities = from.NVisibleActivities ?? NVisibleActivities;
			NVisibleVariations = from.NVisibleVariations ?? NVisibleVariations;
		}

		public string ToPrettyString(Translator translator) {
			// The percentage shows only when the sampled and valid counts differ; integer division
			// truncates, so 50 of 200 gives " (25%)" and 1 of 3 gives " (33%)".
			string samplingInfo = NSampledCases != NValidCases
				? string.Format(" ({0:N0}%)", (100 * NSampledCases / NValidCases))
				: "";
			return string.Format(translator.Translate("Cases: {0:N0}{2}, Events: {1:N0}"),
				NVisibleCases ?? 0, NVisibleEvents ?? 0, samplingInfo);

		}
	}
}
