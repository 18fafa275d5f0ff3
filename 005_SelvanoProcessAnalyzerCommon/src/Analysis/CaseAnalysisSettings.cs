/*
 * Holds the case-table options as string parameters in the base AnalysisSettings store. These
 * cover selected activity and attribute id lists, flag sets for duration, start and end columns,
 * and booleans for variation columns and showing all cases. Each typed property converts to and
 * from the stored string. Constructors first apply defaults, including a maximum count of 1000,
 * and then any supplied parameters. ValidateFor resets a selection list when it names ids that the
 * model view no longer has.
 */
using Selvano.Utils.Instrumentation.KpiAnalysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
	[Serializable]
	public class CaseAnalysisSettings : AnalysisSettings
	{
		/// <summary>
		/// Same value that InitializeDefaultValues assigns to MaximumCount.
		/// </summary>
		public override int GetDefaultMaximumCount()
		{
			return 1000;
		}

		/// <summary>
		/// Bit values are combined and stored as one integer. For example, Weekday | Year is saved
		/// as "5".
		/// </summary>
		[Flags]
		public enum ShowEndsType
		{
			Weekday = 1,
			Month = 2,
			Year = 4
		}

		[Flags]
		public enum ShowStartsType
		{
			Weekday = 1,
			Month = 2,
			Year = 4
		}

		/// <summary>
		/// Eight independent bits from 1 to 128. Each set bit adds one INT duration-group column to
		/// the case table.
		/// </summary>
		[Flags]
		public enum ShowDurationsType
		{
			Second = 1,
			Minute = 2,
			Hour = 4,
			Day = 8,
			Week = 16,
			Month = 32,
			Quarter = 64,
			Year = 128
		}

		/// <summary>
		/// Stored under the "SelectedActivityCounts" key. The getter falls back to the empty
		/// default when that key is absent.
		/// </summary>
		public IEnumerable<long> SelectedActivityCounts
		{
			get { return GetSelectedIds("SelectedActivityCounts", ""); }
			set { SetSelectedIds("SelectedActivityCounts", value); }
		}

		public IEnumerable<long> SelectedCaseAttributes
		{
			get { return GetSelectedIds("SelectedCaseAttributes", ""); }
			set { SetSelectedIds("SelectedCaseAttributes", value); }
		}

		public IEnumerable<long> SelectedEventAttributes
		{
			get { return GetSelectedIds("SelectedEventAttributes", ""); }
			set { SetSelectedIds("SelectedEventAttributes", value); }
		}

		/// <summary>
		/// A missing key reads as 0, meaning no duration columns. The setter stores the integer
		/// value as text.
		/// </summary>
		public ShowDurationsType ShowDurations
		{
			get { return (ShowDurationsType)this.GetParameterValue("ShowDurations", 0); }
			set { this["ShowDurations"] = ((int)value).ToString(); }
		}

		public ShowStartsType ShowStarts
		{
			get { return (ShowStartsType)this.GetParameterValue("ShowStarts", 0); }
			set { this["ShowStarts"] = ((int)value).ToString(); }
		}

		public ShowEndsType ShowEnds
		{
			get { return (ShowEndsType)this.GetParameterValue("ShowEnds", 0); }
			set { this["ShowEnds"] = ((int)value).ToString(); }
		}

		/// <summary>
		/// Stored as bool.ToString text, "True" or "False", and read back through
		/// GetParameterValueAsBool.
		/// </summary>
		public bool ShowVariationIds
		{
			get { return this.GetParameterValueAsBool("ShowVariationIds"); }
			set { this["ShowVariationIds"] = value.ToString(); }
		}

		public bool ShowVariationPaths
		{
			get { return this.GetParameterValueAsBool("ShowVariationPaths"); }
			set { this["ShowVariationPaths"] = value.ToString(); }
		}

		public bool ShowAllCases
		{
			get { return this.GetParameterValueAsBool("ShowAllCases"); }
			set { this["ShowAllCases"] = value.ToString(); }
		}

		public CaseAnalysisSettings() : base()
		{
			this.InitializeDefaultValues();
		}

		public CaseAnalysisSettings(Translator translator) : base(translator)
		{
			this.InitializeDefaultValues();
		}

		/// <summary>
		/// Defaults are applied before the given parameters, so every supplied key overrides its
		/// default. forDefaultSettings is passed through unchanged.
		/// </summary>
		public CaseAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
		{
			this.InitializeDefaultValues();
			this.InitializeParameters(parameters, forDefaultSettings);
		}

		/// <summary>
		/// This constructor does not run InitializeDefaultValues. Its values are whatever the base
		/// copy constructor sets from the variation settings.
		/// </summary>
		public CaseAnalysisSettings(VariationAnalysisSettings copyFrom) : base(copyFrom)
		{
		}

		protected CaseAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Sealed so that constructors can call it safely. It resets the three selection lists to
		/// the GetSelectedIds("") value, sets MaximumCount to 1000 and turns ShowAll off.
		/// </summary>
		protected sealed override void InitializeDefaultValues()
		{
			base.InitializeDefaultValues();
			this.SelectedActivityCounts = GetSelectedIds("");
			this.SelectedCaseAttributes = GetSelectedIds("");
			this.SelectedEventAttributes = GetSelectedIds("");
			this.MaximumCount = 1000;
			ShowAll = false;
		}

		protected override string GetAnalysisName() { return "Case Table"; }

		protected override AnalysisType GetDefaultAnalysisType()
		{
			return AnalysisType.Cases;
		}

		/// <summary>
		/// Returns a plain AnalysisRowData of this settings' analysis type with null object counts,
		/// not a CaseAnalysis.
		/// </summary>
		protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
		{
			return new AnalysisRowData(core, this.Translator, this.AnalysisType, null, this, childAnalyses);
		}

		/// <summary>
		/// After the base checks, each non-empty selection list is compared with the id keys that
		/// ObjectCache.Instance has for the view. If even one id is missing, the whole list is
		/// reset rather than trimmed.
		/// </summary>
		public override void ValidateFor(Model model, ModelViewId ids, ObjectCache cache)
		{
			base.ValidateFor(model, ids, cache);

			if(SelectedActivityCounts != null && SelectedActivityCounts.Any())
			{
				var eventTypes = ObjectCache.Instance.GetActivityNames(ids).Keys.ToArray();
				if(SelectedActivityCounts.All(item => eventTypes.Contains(item)) == false)
					SelectedActivityCounts = GetSelectedIds("");
			}

			if (SelectedCaseAttributes != null && SelectedCaseAttributes.Any())
			{
				var attributes = ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.CaseAttribute).Keys.ToArray();
				if (SelectedCaseAttributes.All(item => attributes.Contains(item)) == false)
					SelectedCaseAttributes = GetSelectedIds("");
			}

			if (SelectedEventAttributes != null && SelectedEventAttributes.Any())
			{
				var attributes = ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.EventAttribute).Keys.ToArray();
				if (SelectedEventAttributes.All(item => attributes.Contains(item)) == false)
					SelectedEventAttributes = GetSelectedIds("");
			}
		}
	}
}
