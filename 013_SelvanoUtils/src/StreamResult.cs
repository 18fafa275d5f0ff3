namespace Selvano.Utils
{
	using System.IO;
	using System.Runtime.Serialization;

	/// <summary>
	/// External file reference meta data
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class StreamResult
	{
		/// <summary>
		/// File name to stream
		/// </summary>
		[field: DataMember]
		public string FileName;

		/// <summary>
		/// Unique id that defines the stream
		/// </summary>
		[field: DataMember]
		public string StreamId;

		/// <summary>
		/// StreamResult
		/// </summary>
		public StreamResult(string fileName, string streamId)
		{
			// Both values are stored as given. Deserialization sets them without calling this
			// constructor, so either may arrive null.
			this.FileName = fileName;
			this.StreamId = streamId;
		}
	}
}
