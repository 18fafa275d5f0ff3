/*
 * Sends SQL statements to Snowflake's SQL REST endpoint and reads back rows of a single element
 * type. The target host, database, schema and warehouse come from environment variables read once
 * in the constructor. Each call builds a fresh client carrying an OAuth bearer token and posts the
 * statement with its named bindings as JSON. A non-success status throws SnowflakeApiException
 * carrying the response body.
 */
using System.Net.Http.Json;
using static Selvano.Utils.Calc.Context.SnowflakeConnection;

namespace Selvano.ProcessAnalyzer.Common.NativeApp;

public class SnowflakeApi
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly string database;
    private readonly string queryUri;
    private readonly string schema;
    private readonly string warehouse;

    public SnowflakeApi(IHttpClientFactory httpClientFactory)
    {
        this.httpClientFactory = httpClientFactory;
        this.database = Environment.GetEnvironmentVariable("SNOWFLAKE_DATABASE");
        this.schema = Environment.GetEnvironmentVariable("SNOWFLAKE_SCHEMA");
        // The warehouse name is upper-cased, and an unset variable stays null through the
        // null-conditional call.
        this.warehouse = Environment.GetEnvironmentVariable("SNOWFLAKE_WAREHOUSE")?.ToUpperInvariant();
        this.queryUri = "https://" + Environment.GetEnvironmentVariable("SNOWFLAKE_HOST") + "/api/v2/statements/";
    }

    public static SnowflakeApi Create()
    {
        return new SnowflakeApi(DefaultHttpClientFactory.Instance);
    }

    public async Task ExecuteNonQuery(string query, params QueryParameter[] parameters)
    {
        // The result is discarded; string is only there to satisfy the generic element type.
        await this.Query<string>(query, parameters);
    }

    public async Task<TResult[]> QuerySingleRow<TResult>(string query, params QueryParameter[] parameters)
    {
        var result = await this.Query<TResult>(query, parameters);
        // A null body and a result with zero rows both give an empty array, and any rows after the
        // first are ignored.
        if (result is null || result.Data.Length == 0)
            return [];

        return result.Data[0];
    }

    private async Task<SnowflakeQueryResult<TResult>> Query<TResult>(string query, params QueryParameter[] parameters)
    {
        // The client is disposed after each query, and because GetClient creates a new one every
        // time, the token is read again on every call.
        using var client = this.GetClient();

        using var response = await client.PostAsJsonAsync(this.queryUri, this.CreateRequestObject(query, parameters));
        if (!response.IsSuccessStatusCode) throw new SnowflakeApiException(await response.Content.ReadAsStringAsync());

        return await response.Content.ReadFromJsonAsync<SnowflakeQueryResult<TResult>>();
    }

    private HttpClient GetClient()
    {
        var token = OauthTokenReader.Read();

        var client = this.httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
        client.DefaultRequestHeaders.Add("User-Agent", "SELVANO.ProcessAnalyzer");
        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-Snowflake-Authorization-Token-Type", "OAUTH");

        return client;
    }

    private QueryRequest CreateRequestObject(string query, params QueryParameter[] parameters)
    {
        return new QueryRequest(
            warehouse,
            database,
            schema,
            query,
            parameters.ToDictionary(x => x.Name, x => new QueryBinding(x.Type, x.Value)));
    }

    public record struct QueryParameter(string Name, string Type, object Value);

    private record QueryRequest(
        string Warehouse,
        string Database,
        string Schema,
        string Statement,
        Dictionary<string, QueryBinding> Bindings);

    private record QueryBinding(string Type, object Value);

    private class DefaultHttpClientFactory : IHttpClientFactory
    {
        /// <summary>
        /// The private constructor keeps this shared instance the only one.
        /// </summary>
        public static readonly IHttpClientFactory Instance = new DefaultHttpClientFactory();

        private DefaultHttpClientFactory()
        {
        }

        /// <summary>
        /// The name is ignored and a new HttpClient is returned each time, which Query then
        /// disposes.
        /// </summary>
        public HttpClient CreateClient(string name)
        {
            return new HttpClient();
        }
    }

    private sealed class SnowflakeQueryResult<TResult>
    {
        /// <summary>
        /// Starting as an empty array means a response without a data property reads as zero rows
        /// rather than null.
        /// </summary>
        public TResult[][] Data { get; set; } = [];
    }

    public sealed class SnowflakeApiException : Exception
    {
        public SnowflakeApiException(string message) : base(message)
        {
        }
    }
}
