/*
 * Exports one project's metadata to indented JSON and restores projects from such JSON into the
 * database. Serialize loads a snapshot through MetadataSnapshottingService and wraps it in a
 * MetadataSnapshot container, which is the same shape Deserialize reads back. Deserialize parses
 * the text and runs EnsureContainerIsValid over the whole container before any database work. It
 * then restores each project inside one transaction run by the EF Core execution strategy.
 * Failures leave as exceptions built by MetadataImportError.Make: JSON parse errors carry their
 * path and position, and any other unexpected exception is wrapped as an import exception.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Script;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql.DataServices;
using Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Serialization;


internal class JsonProjectSerializer
{
    /// <summary>
    /// Each Serialize and Deserialize call opens its own PaContext from this string and disposes it
    /// before returning, so an instance holds no open context between calls.
    /// </summary>
    private readonly string connectionString;

    /// <summary>
    /// Omits properties that hold null or their type's default value, e.g. a false flag or a zero
    /// count is not written; when the file is read back, such a property simply takes its default
    /// again.
    /// </summary>
    private static readonly JsonSerializerSettings SerializerSettings = new()
    {
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore,
    };

    public JsonProjectSerializer(string connectionString)
    {
        this.connectionString = connectionString;
    }

    public string Serialize(long projectId)
    {
        using (var db = PaContext.CreateContextForConnectionString(connectionString))
        {
            // Export builds the snapshot of the single project, and the result goes into a
            // one-element Projects array so the output has the container shape Deserialize
            // expects.
            var projectSnapshot = new MetadataSnapshottingService(db).Export(projectId);
            var container = new MetadataSnapshot
                            {
                                Projects = new[]
                                           {
                                               projectSnapshot,
                                           },
                            };

            return JsonConvert.SerializeObject(container, Newtonsoft.Json.Formatting.Indented, SerializerSettings);
        }
    }

    /// <summary>
    /// Restores every project in the JSON under parentId for userId, passing globalPermissions
    /// through to each restore, and returns the new project ids. Either all projects are committed,
    /// or, if any restore throws, the transaction is disposed uncommitted and none are.
    /// </summary>
    public MetadataRestoreReport Deserialize(long? parentId, int userId, string jsonString, HashSet<PermissionType> globalPermissions)
    {
        MetadataSnapshot container;
        MetadataSnapshottingService restoreService;
        List<long> projects;

        try
        {
            // Malformed text surfaces here as JsonReaderException and type mismatches as
            // JsonSerializationException; both are turned into InvalidJsonFormat below.
            container = JsonConvert.DeserializeObject<MetadataSnapshot>(jsonString,
                        new CustomJsonConverter());

            // DeserializeObject yields null when the text holds no object, e.g. the literal null,
            // and that case is reported as EmptyJsonString.
            if (container is null)
                throw MetadataImportError.Make(MetadataRestoreErrorCode.EmptyJsonString);

            // Validation runs before the context is created, so a bad name, type or filter in any
            // project fails without touching the database.
            EnsureContainerIsValid(container);

            projects = [];
            using var db = PaContext.CreateContextForConnectionString(connectionString);
            restoreService = new MetadataSnapshottingService(db);

            // The transaction is begun inside the strategy's delegate because EF Core requires
            // user-started transactions to be wrapped this way under a retrying strategy, so the
            // strategy can rerun the whole unit on a transient failure.
            db.Database.CreateExecutionStrategy().Execute(db, db =>
                {
                    using var tr = db.Database.BeginTransaction();

                    foreach (var projectSnapshot in container.Projects)
                    {
                        if (string.IsNullOrWhiteSpace(projectSnapshot.Name))
                            throw MetadataImportError.Make(MetadataRestoreErrorCode.ProjectNameRequired);

                        // Restore returns the id of the created project, and ids are collected in
                        // the order the projects appear in the file.
                        var projectId = restoreService.Restore(parentId, userId, projectSnapshot, globalPermissions);

                        projects.Add(projectId);
                    }

                    // Reaching Commit means every project was restored; an exception before this
                    // point leaves tr uncommitted, and its disposal rolls all of them back.
                    tr.Commit();
                });

            return new MetadataRestoreReport
                   {
                       ProjectIds = projects.ToArray(),
                   };
        }
        catch (FaultException<MetadataImportError>)
        {
            // A FaultException<MetadataImportError> is rethrown as is. Without this catch, the
            // general Exception handler below would wrap it again as ImportException and bury its
            // code in the inner exception.
            throw;
        }
        catch (JsonSerializationException ex)
        {
            Log.WriteLogEntryForException(ex);

            throw MetadataImportError.Make(MetadataRestoreErrorCode.InvalidJsonFormat,
                new Dictionary<string, object>
                {
                    ["Path"] = ex.Path,
                    ["LineNumber"] = ex.LineNumber,
                    ["LinePosition"] = ex.LinePosition,
                    ["Message"] = ex.Message,
                });
        }
        catch (JsonReaderException ex)
        {
            Log.WriteLogEntryForException(ex);

            // This is the same report as above; JsonReaderException covers text that is not
            // well-formed JSON, such as a missing closing brace.
            throw MetadataImportError.Make(MetadataRestoreErrorCode.InvalidJsonFormat,
                new Dictionary<string, object>
                {
                    ["Path"] = ex.Path,
                    ["LineNumber"] = ex.LineNumber,
                    ["LinePosition"] = ex.LinePosition,
                    ["Message"] = ex.Message,
                });
        }
        catch (Exception ex)
        {
            Log.WriteLogEntryForException(ex);

            // Any other failure, including database errors raised by Restore, is logged and
            // wrapped with code ImportException, with the original kept as the inner exception.
            throw MetadataImportError.Make(MetadataRestoreErrorCode.ImportException, ex);
        }
    }

    /// <summary>
    /// Walks each project's data tables, then its models with their attributes and filters, then
    /// dashboards and scripts, and throws on the first rule broken. The parameters name the project
    /// and, where relevant, the model, attribute, filter or script that failed.
    /// </summary>
    private static void EnsureContainerIsValid(MetadataSnapshot container)
    {
        foreach (var project in container.Projects)
        {
            if (string.IsNullOrWhiteSpace(project.Name))
                throw MetadataImportError.Make(MetadataRestoreErrorCode.ProjectNameRequired);

            foreach (var dt in project.DataTables)
            {
                if (string.IsNullOrWhiteSpace(dt.Name))
                {
                    throw MetadataImportError.Make(MetadataRestoreErrorCode.DataTableNameRequired,
                        new Dictionary<string, object>
                        {
                            ["Project"] = project.Name,
                        });
                }
            }

            foreach (var model in project.Models)
            {
                if (string.IsNullOrWhiteSpace(model.Name))
                {
                    throw MetadataImportError.Make(MetadataRestoreErrorCode.ModelNameRequired,
                        new Dictionary<string, object>
                        {
                            ["Project"] = project.Name,
                        });
                }

                foreach (var attribute in model.Attributes)
                {
                    if (string.IsNullOrWhiteSpace(attribute.Name))
                    {
                        throw MetadataImportError.Make(MetadataRestoreErrorCode.ModelAttributeNameRequired,
                            new Dictionary<string, object>
                            {
                                ["Project"] = project.Name,
                                ["Model"] = model.Name,
                            });
                    }

                    if (string.IsNullOrWhiteSpace(attribute.Type))
                    {
                        throw MetadataImportError.Make(MetadataRestoreErrorCode.ModelAttributeTypeRequired,
                            new Dictionary<string, object>
                            {
                                ["Project"] = project.Name,
                                ["Model"] = model.Name,
                                ["Attribute"] = attribute.Name,
                            });
                    }

                    // Parsing ignores case, so any casing of a ModelAttributeType member name is
                    // accepted, and the parsed value is discarded. As with any Enum.TryParse, a
                    // numeric string also parses.
                    if (!Enum.TryParse(attribute.Type, true, out ModelAttributeType _))
                    {
                        throw MetadataImportError.Make(MetadataRestoreErrorCode.ModelAttributeTypeNotSupported,
                            new Dictionary<string, object>
                            {
                                ["Project"] = project.Name,
                                ["Model"] = model.Name,
                                ["Attribute"] = attribute.Name,
                            });
                    }

                    // Only a null Content is rejected here.
                    if (attribute.Content is null)
                    {
                        throw MetadataImportError.Make(MetadataRestoreErrorCode.ModelAttributeContentRequired,
                            new Dictionary<string, object>
                            {
                                ["Project"] = project.Name,
                                ["Model"] = model.Name,
                                ["Attribute"] = attribute.Name,
                            });
                    }
                }

                // hasDefaultAttribute records whether an earlier filter of this model was already
                // marked default, and it starts false for each model.
                var hasDefaultAttribute = false;
                foreach (var filter in model.Filters)
                {
                    if (string.IsNullOrWhiteSpace(filter.Name))
                    {
                        throw MetadataImportError.Make(MetadataRestoreErrorCode.FilterNameRequired,
                            new Dictionary<string, object>
                            {
                                ["Project"] = project.Name,
                                ["Model"] = model.Name,
                            });
                    }

                    // PublishMode must be default or public in any casing; a null value fails here
                    // too, because string.Equals against null is false.
                    if (!(string.Equals(filter.PublishMode, "default", StringComparison.OrdinalIgnoreCase) || string.Equals(filter.PublishMode, "public", StringComparison.OrdinalIgnoreCase)))
                    {
                        throw MetadataImportError.Make(MetadataRestoreErrorCode.FilterPublishModeNotSupported,
                            new Dictionary<string, object>
                            {
                                ["Project"] = project.Name,
                                ["Model"] = model.Name,
                                ["Filter"] = filter.Name,
                            });
                    }

                    // Example: for filters with modes public, Default and DEFAULT, the second sets
                    // the flag and the third throws MultipleDefaultFiltersNotSupported.
                    if (string.Equals(filter.PublishMode, "default", StringComparison.OrdinalIgnoreCase))
                    {
                        if (hasDefaultAttribute)
                        {
                            throw MetadataImportError.Make(MetadataRestoreErrorCode.MultipleDefaultFiltersNotSupported,
                                new Dictionary<string, object>
                                {
                                    ["Project"] = project.Name,
                                    ["Model"] = model.Name,
                                    ["Filter"] = filter.Name,
                                });
                        }

                        hasDefaultAttribute = true;
                    }
                }
            }

            foreach (var dashboard in project.Dashboards)
            {
                if (string.IsNullOrWhiteSpace(dashboard.Name))
                {
                    throw MetadataImportError.Make(MetadataRestoreErrorCode.DashboardNameRequired,
                        new Dictionary<string, object>
                        {
                            ["Project"] = project.Name,
                        });
                }
            }

            foreach (var script in project.Scripts)
            {
                if (string.IsNullOrWhiteSpace(script.Name))
                {
                    throw MetadataImportError.Make(MetadataRestoreErrorCode.ScriptNameRequired,
                        new Dictionary<string, object>
                        {
                            ["Project"] = project.Name,
                        });
                }

                if (string.IsNullOrWhiteSpace(script.Language))
                {
                    throw MetadataImportError.Make(MetadataRestoreErrorCode.ScriptLanguageRequired,
                        new Dictionary<string, object>
                        {
                            ["Project"] = project.Name,
                            ["Script"] = script.Name,
                        });
                }

                if (!Enum.TryParse(script.Language, true, out ScriptLanguage _))
                {
                    throw MetadataImportError.Make(MetadataRestoreErrorCode.ScriptLanguageNotSupported,
                        new Dictionary<string, object>
                        {
                            ["Project"] = project.Name,
                            ["Script"] = script.Name,
                        });
                }

                if (script.Configuration is not null)
                {
                    bool valid;
                    try
                    {
                        // ToJson turns the configuration into compact JSON text, which
                        // System.Text.Json reads back as ScriptConfiguration, and that object's
                        // IsValid decides acceptance.
                        var conf = System.Text.Json.JsonSerializer.Deserialize<ScriptConfiguration>(script.Configuration.ToJson(Newtonsoft.Json.Formatting.None));
                        valid = conf.IsValid();
                    }
                    catch (Newtonsoft.Json.JsonException) {
                        // A parse error from either library counts as invalid, so it is reported
                        // as ScriptConfigurationIsNotValid and does not reach the generic
                        // ImportException handler.
                        valid = false;
                    }
                    catch (System.Text.Json.JsonException) {
                        valid = false;
                    }

                    if (!valid)
                    {
                        throw MetadataImportError.Make(MetadataRestoreErrorCode.ScriptConfigurationIsNotValid,
                            new Dictionary<string, object>
                            {
                                ["Project"] = project.Name,
                                ["Script"] = script.Name,
                            });
                    }
                }

                // McpPrimitiveType is optional: null skips the check, while any non-null value
                // must name a McpPrimitiveTypeType member, with case ignored.
                if (script.McpPrimitiveType is not null && !Enum.TryParse(script.McpPrimitiveType, true, out McpPrimitiveTypeType _))
                {
                    throw MetadataImportError.Make(MetadataRestoreErrorCode.ScriptMcpPrimitiveTypeNotSupported,
                            new Dictionary<string, object>
                            {
                                ["Project"] = project.Name,
                                ["Script"] = script.Name,
                            });
                }
            }
        }
    }
}
