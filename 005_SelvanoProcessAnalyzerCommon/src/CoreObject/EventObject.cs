/*
 * Mostly read-only view of one event: case, event type, start time and costs, plus the extra
 * attributes inherited from BaseObject. Most data members are backed by readonly fields and have
 * empty setters, so values assigned through them are discarded and only the constructor sets them;
 * CaseCost, CaseName and ActivityId stay writable. Name is derived from Id, as in "Event id: 42",
 * and each event is constructed with model id 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Analysis;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
	[DataContract(Namespace = "http://www.vendor.example/ns/")]
	public class EventObject : BaseObject, IFilterableRowDataObject
	{
		[DataMember]
		public string Name
		{ 
			get { return string.Format("Event id: {0}", Id);}
			set { }
		}

		[DataMember]
		public object Order
		{ 
			get { return Name; }
			set { }
		}

		private readonly long caseId;

		[DataMember]
		public long CaseId
		{
			get { return caseId; }
			set { }
		}

		[DataMember]
		public string CaseName;

		[DataMember]
		public long ActivityId;

		private readonly string activityName;

		[DataMember]
		public string ActivityName
		{
			get { return activityName;}
			set { }
		}

		private readonly DateTime startTime;

		[DataMember]
		public DateTime StartTime
		{
			get { return startTime;}
			set { }
		}
		
		[DataMember]
		public double CaseCost { get; set; }

		private readonly double cost;

		[DataMember]
		public double Cost
		{
			get { return cost; }
			set { }
		}

		public EventObject(long id, long caseId, long activityId, DateTime startTime, double cost, double caseCost, string caseName, string activityName)
			: base(0, id)
		{
			this.caseId = caseId;
			ActivityId = activityId;
			CaseName = caseName;
			this.activityName = activityName;
			this.startTime = startTime;
			this.cost = cost;
			CaseCost = caseCost;
		}

		public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
		{
			// Always throws, so event rows must not be routed through WriteRow.
			throw UnsupportedOperation.Make("This function should not called. EventAnalysis result is already tabular format.", "Unsupported operation.");
		}

		public static EventObject CreateFromServiceObject(Service.Client.ServiceReference.EventObject obj)
		{
			var result = new EventObject(obj.Id, obj.CaseId, obj.ActivityId, obj.StartTime, obj.Cost, obj.CaseCost, obj.CaseName, obj.ActivityName);
			// Extra attributes are copied into new local objects only when the service object has
			// them; otherwise the list stays null.
			if (obj.ExtraAttributes != null)
			{
				result.ExtraAttributes = new List<ExtraAttribute>();
				foreach (var item in obj.ExtraAttributes)
				{
					result.ExtraAttributes.Add(new ExtraAttribute(item.AttributeTypeId, item.Value));
				}
			}
			return result;
		}
	}
}
