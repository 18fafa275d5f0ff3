using System.Collections.Generic;

namespace Selvano.Utils.ObjectQuery
{

	/// <summary>
	/// Interface that is used to query objects and their properties
	/// </summary>
	public interface IQueryHandler
	{
		/// <summary>
		/// Object identifier
		/// </summary>
		string UniqueId { get; }

		/// <summary>
		/// Retrieve demanded property of the object
		/// </summary>
		/// <param name="propertyName">Name of the property</param>
		/// <param name="parameters">Parameters of the property</param>
		QueryProperty GetQueryObjectProperty(string propertyName, IDictionary<string, string> parameters = null);
	}

	/// <summary>
	/// Designates different object types that handler uses
	/// </summary>
	public enum ObjectType
	{
		/// <summary>
		/// Undefined is the zero value, so an uninitialized ObjectType reads as Undefined.
		/// </summary>
		Undefined,
		Project,
		DataTable,
		Model,
		Filter,
		Bookmark
	}
}
