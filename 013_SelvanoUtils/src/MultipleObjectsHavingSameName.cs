/*
 * Builds the error for a name that another object of the same type already uses, and keeps the
 * type, name and project id as parameters of the error.
 */
using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     Another object of the same type already has that name in the project.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class MultipleObjectsHavingSameName : ErrorContext
{
    public enum TypeName
    {
        Model
    }

    public MultipleObjectsHavingSameName(string message, Dictionary<string, object> parameters)
        : base(message, null, null, ExceptionCodes.None, parameters)
    {
    }

    public static Exception Make(TypeName type, string name, long? projectId = null, string projectName = null)
    {
        // The project part is added only when projectId is set; for example, Model, "Sales", 4 and
        // "Main" give "Model named 'Sales' already exists in project 'Main' (id=4)."
        var message = $"{type} named '{name}' already exists" +
                      (projectId != null ? $" in project '{projectName}' (id={projectId})." : ".");
        var parameters = new Dictionary<string, object>
            { { "Type", type.ToString() }, { "Name", name }, { "ProjectId", projectId } };
        return CreateException(new MultipleObjectsHavingSameName(message, parameters), message);
    }
}
