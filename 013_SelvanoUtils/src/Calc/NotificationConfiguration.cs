#pragma warning disable CS1591

namespace Selvano.Utils.Calc
{
	// configuration for create calculated attribute service
	public class CalculatedAttributeConfiguration
	{
		public string Name;
		public string Expression;
		public string ExpressionType;
		/// <summary>
		/// Shape is not fixed here; it is carried through as deserialized.
		/// </summary>
		public object ExpressionParameters;
		public ColumnDataType? DataType = null;
	}

	// Deserializable configuration
	public class Notification
	{
		// Name of the query
		public string Name;

		// Which query to run
		public AnalysisConfiguration Query;

		// Email and other notification configuration
		public EmailConfiguration Email;
	}
	public class EmailConfiguration
	{
		public string From;
		public string[] To;
		public string Subject;
		public string Body;
		public string[] Cc;
		public string[] Bcc;
		/// <summary>
		/// Kept as text like the other option fields, so values are parsed by the consumer.
		/// </summary>
		public string IsBodyHtml;
		public string Sender;
		public string[] ReplyTo;
		public string Priority;
		public string DeliveryNotification;
		public string BodyEncoding;
		public string SubjectEncoding;
	}
}
