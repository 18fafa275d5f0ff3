/*
 * Builds the error raised when stored data or a database needs a newer program than this one. Each
 * of the three public factories writes its own message and passes it, with the two version
 * numbers, to Make. Make wraps a new instance through CreateException. SupportedVersion and
 * FoundVersion are data members, so they are serialized with the error.
 */
using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     The data was written by a newer version than this one supports.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class IncompatibleClientVersion : ErrorContext
{
    public IncompatibleClientVersion(string message, long supportedVersion, long foundVersion)
        : base(message, null, null, ExceptionCodes.None, null)
    {
        SupportedVersion = supportedVersion;
        FoundVersion = foundVersion;
    }

    [DataMember] public long SupportedVersion { get; private set; }

    [DataMember] public long FoundVersion { get; private set; }

    public static Exception MakeForModelCompatibility(long supportedVersion, long modelVersion)
    {
        return Make($"Model compatibility version {modelVersion} is not supported by this version (supports up to {supportedVersion}).",
            supportedVersion, modelVersion);
    }

    public static Exception MakeForInitializationScript(long supportedVersion, long databaseVersion)
    {
        return Make($"Database was initialized by a newer version (initialization script version {databaseVersion}, this version supports up to {supportedVersion}).",
            supportedVersion, databaseVersion);
    }

    /// <summary>
    /// Here FoundVersion holds the minimum that the database requires; for example, supported 7 and
    /// minimum 9 give FoundVersion 9.
    /// </summary>
    public static Exception MakeForMinimumDatabaseVersion(long supportedVersion, long minimumVersion)
    {
        return Make($"Database requires at least version {minimumVersion} (this version is {supportedVersion}).",
            supportedVersion, minimumVersion);
    }

    private static Exception Make(string message, long supportedVersion, long foundVersion)
    {
        return CreateException(new IncompatibleClientVersion(message, supportedVersion, foundVersion), message);
    }
}
