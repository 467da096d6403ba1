/*
 * Sets up and uses Azure Storage tables, blob containers and two queues, either from a connection
 * string in configuration or from a table SAS passed in by the caller. The connection-string
 * initializers build all three kinds of client, create any missing tables, containers and queues,
 * and make sure the table service has a CORS rule for the azurewebsites wildcard origin. The SAS
 * initializers build only the table client, over a named HttpClient. IsInitialized,
 * SasExpiryDateTime and the cached SAS string are shared by these paths, and
 * GenerateTableSasUriForWebClient returns the same AzureSasResponse shape the SAS initializers
 * accept. The upload and queue methods run the async connection-string initializer when
 * IsInitialized is false, skip their work if the client they need is still null, and log errors
 * instead of throwing them.
 */
namespace DorneNo.Common.Services;

using Azure;
using Azure.Core.Pipeline;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using Azure.Data.Tables.Sas;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Azure.Storage.Queues;
using Azure.Storage.Sas;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Provides methods to use various Azure Storage services including Blobs and Tables.
/// </summary>
public partial class AzureStorageService : IAzureStorageService
{
    #region Constants
    /// <summary>
    /// Table names are compared with == against the listed tables during initialization, so a case
    /// difference from the stored name makes that table count as missing and triggers a create
    /// call.
    /// </summary>
    private const string ALERTS_TABLE_NAME = "alerts";
    private const string APPS_TABLE_NAME = "apps";
    private const string APP_TAGS_TABLE_NAME = "appTags";
    private const string APP_TAG_ASSIGNMENTS_TABLE_NAME = "appTagAssignments";
    private const string APP_LOCATION_ASSIGNMENTS_TABLE_NAME = "appLocationAssignments";
    private const string ASSET_MGMT_SYSTEMS_TABLE_NAME = "assetMgmtSystems";
    private const string BACKUP_APPS_TABLE_NAME = "backupApps";
    private const string BACKUP_CONFIGURATION_TABLE_NAME = "backupConfiguration";
    private const string BACKUP_DEVICES_TABLE_NAME = "backupDevices";
    private const string BACKUP_DEVICE_GROUPS_TABLE_NAME = "backupDeviceGroups";
    private const string BACKUP_USERS_TABLE_NAME = "backupUsers";
    private const string CONFIGURATION_TABLE_NAME = "configuration";
    private const string CONFIG_ITEMS_TABLE_NAME = "configItems";
    private const string DEVICES_TABLE_NAME = "devices";
    private const string DEVICE_GROUPS_TABLE_NAME = "deviceGroups";
    private const string DEVICE_GROUP_ASSIGNMENTS_TABLE_NAME = "deviceGroupAssignments";
    private const string DEVICE_TAGS_TABLE_NAME = "deviceTags";
    private const string DEVICE_TAG_ASSIGNMENTS_TABLE_NAME = "deviceTagAssignments";
    private const string DEPLOYMENT_REQUESTS_TABLE_NAME = "deploymentRequests";
    private const string DEPLOYMENT_REQUEST_APP_STATUSES_TABLE_NAME = "deploymentRequestAppStatuses";
    private const string DEPLOYMENT_REQUEST_DEVICE_STATUSES_TABLE_NAME = "deploymentRequestDeviceStatuses";
    private const string EMAIL_TEMPLATES_TABLE_NAME = "emailTemplates";
    private const string ENROLLMENT_PROFILES_TABLE_NAME = "enrollmentProfiles";
    private const string LOCATIONS_TABLE_NAME = "locations";
    private const string LOGS_TABLE_NAME = "logs";
    private const string PURCHASE_REQUESTS_TABLE_NAME = "purchaseRequests";
    private const string PURCHASE_REQUEST_APPS_TABLE_NAME = "purchaseRequestApps";
    private const string PURCHASE_REQUEST_APP_STATUSES_TABLE_NAME = "purchaseRequestAppStatuses";
    private const string PURCHASE_REQUEST_DEVICE_STATUSES_TABLE_NAME = "purchaseRequestDeviceStatuses";
    private const string SCOPE_TAGS_TABLE_NAME = "scopeTags";
    private const string SENT_NOTIFICATIONS_TABLE_NAME = "sentNotifications";
    private const string USERS_TABLE_NAME = "users";
    private const string APP_TOKENS_TABLE_NAME = "vppTokens";
    private const string APP_TOKEN_LOCATION_ASSIGNMENTS_TABLE_NAME = "vppTokenLocationAssignments";

    /// <summary>
    /// Queue names are kept lowercase because Azure queue names allow only lowercase letters,
    /// digits and hyphens.
    /// </summary>
    private const string NEW_DEPLOYMENT_REQUEST_QUEUE_NAME = "newdeploymentrequests";
    private const string NEW_PURCHASE_REQUEST_QUEUE_NAME = "pendingpurchaserequests";

    private const string INVALID_ROWKEY = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// Configuration key read by IsInitialized, both environment initializers and
    /// GenerateTableSasUriForWebClient; when it is present, the service runs in connection-string
    /// mode.
    /// </summary>
    private const string CONNECTION_STRING_KEY_NAME = "AzureWebJobsStorage";
    /// <summary>
    /// The backups container is created private, while the web packages container is created with
    /// public read access to its blobs.
    /// </summary>
    private const string BACKUP_BLOB_CONTAINER_NAME = "backups";
    private const string WEB_PACKAGES_CONTAINER_NAME = "webpackages";
    #endregion

    #region Private Members
    private readonly ILogger logger;
    private readonly IConfiguration configuration;
    private readonly IHttpClientFactory httpClientFactory;
    /// <summary>
    /// Backing flag for IsInitialized. The getter reads it only when a connection string is
    /// configured; in SAS mode it is ignored.
    /// </summary>
    private bool isInitialized;
    /// <summary>
    /// Last SAS value handed out or consumed; GenerateTableSasUriForWebClient returns it again
    /// while it is still fresh, together with SasExpiryDateTime.
    /// </summary>
    private string webClientSasUri = string.Empty;
    /// <summary>
    /// These clients stay null until an initializer succeeds in building them. The SAS path sets
    /// only tableServiceClient, so blob and queue work is skipped in SAS-only use.
    /// </summary>
    private TableServiceClient? tableServiceClient;
    private BlobServiceClient? blobServiceClient;
    private QueueClient? newDeploymentRequestsQueueClient;
    private QueueClient? pendingPurchaseRequestsQueueClient;
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="AzureStorageService"/> class.
    /// </summary>
    /// <param name="logger"><see cref="ILogger{AzureStorageService}"/></param>
    public AzureStorageService(ILogger<AzureStorageService> logger, IConfiguration configuration, IHttpClientFactory httpClientFactory)
    {
        // A null logger is replaced with a locally created one. configuration is used without a
        // null check by IsInitialized and the initializers, while httpClientFactory is checked
        // before the SAS path uses it.
        this.logger = logger ?? DorneNo.Common.LoggerExtensions.CreateLogger<AzureStorageService>();
        this.configuration = configuration;
        this.httpClientFactory = httpClientFactory;
    }
    #endregion

    #region Properties
    /// <summary>
    /// What IsInitialized means depends on the mode: it reflects the stored flag when a connection
    /// string exists, and it reflects SAS freshness otherwise.
    /// </summary>
    public bool IsInitialized
    {
        get
        {
            // With a connection string configured, the stored flag decides. Without one, the
            // result is true only while the SAS expiry is more than one minute away. Example:
            // expiry 10:00 UTC gives true at 09:58 and false at 09:59:30, and false with no expiry
            // at all.
            string? configurationString = configuration.GetValue<string?>(CONNECTION_STRING_KEY_NAME);
            if (!string.IsNullOrEmpty(configurationString))
            {
                // connection string usually means syncing from the webclient
                return isInitialized;
            }
            else if (SasExpiryDateTime != null && SasExpiryDateTime.Value > DateTime.UtcNow.AddMinutes(1))
            {
                // SAS usually means using the HTTP client
                return true;
            }

            return false;
        }

        set
        {
            // Setting the property only writes the flag, so in SAS mode setting it to true has no
            // effect on the getter.
            isInitialized = value;
        }
    }

    /// <summary>
    /// Shared expiry for the cached or consumed SAS. It drives IsInitialized in SAS mode and the
    /// 30-minute refresh window in GenerateTableSasUriForWebClient.
    /// </summary>
    public DateTimeOffset? SasExpiryDateTime { get; set; }
    #endregion

    #region Methods
    /// <summary>
    /// Initialize 
    /// </summary>
    public void InitializeFromEnvironment()
    {
        // Without a connection string, nothing is built and only an error is logged, so
        // IsInitialized stays as it was.
        string? storageConnectionString = configuration.GetValue<string?>(CONNECTION_STRING_KEY_NAME);

        if (!string.IsNullOrEmpty(storageConnectionString))
        {
            // The check is a case-insensitive substring test. Example: "A=1;B=2;" has its trailing
            // semicolons trimmed and becomes "A=1;B=2;EndpointSuffix=core.windows.net".
            if (!storageConnectionString.Contains("endpointsuffix", StringComparison.OrdinalIgnoreCase))
            {
                storageConnectionString = $"{storageConnectionString.TrimEnd(';')};EndpointSuffix=core.windows.net";
            }

            // Set-up runs again if any of the four clients is null, even after IsInitialized was
            // set. That way a section that failed before gets another attempt on the next call.
            if (!IsInitialized || tableServiceClient == null || blobServiceClient == null || newDeploymentRequestsQueueClient == null || pendingPurchaseRequestsQueueClient == null)
            {
                #region Tables
                try
                {
                    // The client field is assigned before any network call, so it stays non-null
                    // even if a later step in this try block throws.
                    this.tableServiceClient = new TableServiceClient(storageConnectionString);

                    // The whole service properties object is read, changed in memory and written
                    // back with SetProperties, so other CORS rules and settings already present
                    // are sent back unchanged.
                    var response = this.tableServiceClient.GetProperties();

                    // AllowedOrigins is a comma-separated string, so this is a case-insensitive substring
                    // match. A rule listing several origins, one of them this wildcard, also
                    // counts as present.
                    if (!response.Value.Cors.Where(c => c.AllowedOrigins.Contains("https://*.azurewebsites.net", StringComparison.OrdinalIgnoreCase)).Any())
                    {
                        // The arguments are allowed origins, allowed methods, allowed and exposed
                        // headers (both "*"), and a preflight cache age of 200 seconds.
                        response.Value.Cors.Add(new TableCorsRule("https://*.azurewebsites.net", "DELETE,GET,HEAD,MERGE,POST,PATCH,OPTIONS,PUT", "*", "*", 200));
                        this.tableServiceClient.SetProperties(response);
                    }
                    else
                    {
                        // Only the first matching rule is inspected. Its methods are checked with
                        // a case-insensitive substring test for "PATCH"; when PATCH is missing,
                        // that rule is replaced by the full rule.
                        var corsRule = response.Value.Cors.Where(c => c.AllowedOrigins.Contains("https://*.azurewebsites.net", StringComparison.OrdinalIgnoreCase)).First();

                        if (!corsRule.AllowedMethods.Contains("PATCH", StringComparison.OrdinalIgnoreCase))
                        {
                            response.Value.Cors.Remove(corsRule);
                            response.Value.Cors.Add(new TableCorsRule("https://*.azurewebsites.net", "DELETE,GET,HEAD,MERGE,POST,PATCH,OPTIONS,PUT", "*", "*", 200));
                            this.tableServiceClient.SetProperties(response);
                        }
                    }

                    // Existing tables are listed once up front, so only the names missing from
                    // that snapshot get a create call.
                    var tables = this.tableServiceClient.Query().ToList();

                    // Each name in tableNames is checked. The null-forgiving operator means a null
                    // tableNames throws a NullReferenceException, which this try block does not
                    // catch.
                    foreach (var tableName in tableNames!)
                    {
                        if (tables.FirstOrDefault(i => i.Name == tableName) == null)
                        {
                            // The IfNotExists form means a table created by someone else after the
                            // snapshot does not make this call fail.
                            this.tableServiceClient.CreateTableIfNotExists(tableName);
                        }
                    }
                }
                catch (RequestFailedException rfe)
                {
                    // Only RequestFailedException is caught. The blob and queue sections still run
                    // after a table failure, and any other exception type propagates to the
                    // caller.
                    this.logger.LogErrorMessage(rfe, $"Error initializing tables! {rfe.Message}");
                }
                #endregion

                #region Blob Containers
                try
                {
                    this.blobServiceClient = new BlobServiceClient(storageConnectionString);

                    var blobContainerItems = this.blobServiceClient.GetBlobContainers();

                    // The container listing is a lazy pageable, and each Where/Any enumerates it
                    // separately.
                    if (!blobContainerItems.Where(c => c.Name == BACKUP_BLOB_CONTAINER_NAME).Any())
                    {
                        // The backups container is created with no public access, so reading from
                        // it needs credentials.
                        this.blobServiceClient.CreateBlobContainer(BACKUP_BLOB_CONTAINER_NAME, PublicAccessType.None);
                    }

                    if (!blobContainerItems.Where(c => c.Name == WEB_PACKAGES_CONTAINER_NAME).Any())
                    {
                        // The web packages container allows anonymous reads of individual blobs,
                        // but not listing the container.
                        this.blobServiceClient.CreateBlobContainer(WEB_PACKAGES_CONTAINER_NAME, PublicAccessType.Blob);
                    }
                }
                catch (RequestFailedException rfe)
                {
                    this.logger.LogErrorMessage(rfe, $"Error initializing blob storage! {rfe.Message}");
                }
                #endregion

                #region Queues
                try
                {
                    // Each queue is created only when Exists reports it missing.
                    this.newDeploymentRequestsQueueClient = new QueueClient(storageConnectionString, NEW_DEPLOYMENT_REQUEST_QUEUE_NAME);
                    if (!this.newDeploymentRequestsQueueClient.Exists())
                    {
                        this.newDeploymentRequestsQueueClient.Create();
                    }

                    this.pendingPurchaseRequestsQueueClient = new QueueClient(storageConnectionString, NEW_PURCHASE_REQUEST_QUEUE_NAME);
                    if (!this.pendingPurchaseRequestsQueueClient.Exists())
                    {
                        this.pendingPurchaseRequestsQueueClient.Create();
                    }
                }
                catch (RequestFailedException rfe)
                {
                    this.logger.LogErrorMessage(rfe, $"Error initializing queues! {rfe.Message}");
                }
                #endregion

                // This is reached even if one of the three sections logged a failure. In that case
                // a client left null makes the condition above re-run set-up on the next call.
                IsInitialized = true;
            }
        }
        else
        {
            // Callers of the lazy initializer receive no exception here, so afterwards they must
            // check the client they need for null.
            this.logger.LogErrorMessage("No storage connection value found for AzureWebJobsStorage!");
        }
    }

    /// <summary>
    /// Initialize 
    /// </summary>
    public async Task InitializeFromEnvironmentAsync(CancellationToken cancellationToken = default)
    {
        // Async twin of InitializeFromEnvironment with the same steps and order. Cancellation is
        // passed to each async service call.
        string? storageConnectionString = configuration.GetValue<string?>(CONNECTION_STRING_KEY_NAME);

        if (!string.IsNullOrEmpty(storageConnectionString))
        {
            if (!storageConnectionString.Contains("endpointsuffix", StringComparison.OrdinalIgnoreCase))
            {
                storageConnectionString = $"{storageConnectionString.TrimEnd(';')};EndpointSuffix=core.windows.net";
            }

            // Same retry rule as the synchronous version: any null client forces a full re-run.
            if (!IsInitialized || tableServiceClient == null || blobServiceClient == null || newDeploymentRequestsQueueClient == null || pendingPurchaseRequestsQueueClient == null)
            {
                #region Tables
                try
                {
                    this.tableServiceClient = new TableServiceClient(storageConnectionString);

                    // The CORS update follows the same read-change-write steps as the synchronous
                    // version, ending with a single SetPropertiesAsync call.
                    var response = await this.tableServiceClient.GetPropertiesAsync(cancellationToken);

                    if (!response.Value.Cors.Where(c => c.AllowedOrigins.Contains("https://*.azurewebsites.net", StringComparison.OrdinalIgnoreCase)).Any())
                    {
                        response.Value.Cors.Add(new TableCorsRule("https://*.azurewebsites.net", "DELETE,GET,HEAD,MERGE,POST,PATCH,OPTIONS,PUT", "*", "*", 200));
                        await this.tableServiceClient.SetPropertiesAsync(response, cancellationToken);
                    }
                    else
                    {
                        var corsRule = response.Value.Cors.Where(c => c.AllowedOrigins.Contains("https://*.azurewebsites.net", StringComparison.OrdinalIgnoreCase)).First();

                        if (!corsRule.AllowedMethods.Contains("PATCH", StringComparison.OrdinalIgnoreCase))
                        {
                            response.Value.Cors.Remove(corsRule);
                            response.Value.Cors.Add(new TableCorsRule("https://*.azurewebsites.net", "DELETE,GET,HEAD,MERGE,POST,PATCH,OPTIONS,PUT", "*", "*", 200));
                            await this.tableServiceClient.SetPropertiesAsync(response, cancellationToken);
                        }
                    }

                    // The table listing here is synchronous and does not receive the cancellation
                    // token.
                    var tables = this.tableServiceClient.Query().ToList();

                    foreach (var tableName in tableNames!)
                    {
                        if (tables.FirstOrDefault(i => i.Name == tableName) == null)
                        {
                            await this.tableServiceClient.CreateTableIfNotExistsAsync(tableName, cancellationToken);
                        }
                    }
                }
                catch (RequestFailedException rfe)
                {
                    this.logger.LogErrorMessage(rfe, $"Error initializing tables! {rfe.Message}");
                }
                #endregion

                #region Blob Containers
                try
                {
                    this.blobServiceClient = new BlobServiceClient(storageConnectionString);

                    // The container listing is also synchronous; the token applies only to its
                    // requests.
                    var blobContainerItems = this.blobServiceClient.GetBlobContainers(cancellationToken: cancellationToken);

                    if (!blobContainerItems.Where(c => c.Name == BACKUP_BLOB_CONTAINER_NAME).Any())
                    {
                        await this.blobServiceClient.CreateBlobContainerAsync(BACKUP_BLOB_CONTAINER_NAME, PublicAccessType.None, null, cancellationToken);
                    }

                    if (!blobContainerItems.Where(c => c.Name == WEB_PACKAGES_CONTAINER_NAME).Any())
                    {
                        await this.blobServiceClient.CreateBlobContainerAsync(WEB_PACKAGES_CONTAINER_NAME, PublicAccessType.Blob, null, cancellationToken);
                    }
                }
                catch (RequestFailedException rfe)
                {
                    this.logger.LogErrorMessage(rfe, $"Error initializing blob storage! {rfe.Message}");
                }
                #endregion

                #region Queues
                try
                {
                    this.newDeploymentRequestsQueueClient = new QueueClient(storageConnectionString, NEW_DEPLOYMENT_REQUEST_QUEUE_NAME);
                    if (!await this.newDeploymentRequestsQueueClient.ExistsAsync(cancellationToken))
                    {
                        await this.newDeploymentRequestsQueueClient.CreateAsync(cancellationToken: cancellationToken);
                    }

                    this.pendingPurchaseRequestsQueueClient = new QueueClient(storageConnectionString, NEW_PURCHASE_REQUEST_QUEUE_NAME);
                    if (!await this.pendingPurchaseRequestsQueueClient.ExistsAsync(cancellationToken))
                    {
                        await this.pendingPurchaseRequestsQueueClient.CreateAsync(cancellationToken: cancellationToken);
                    }
                }
                catch (RequestFailedException rfe)
                {
                    this.logger.LogErrorMessage(rfe, $"Error initializing queues! {rfe.Message}");
                }
                #endregion

                // As in the synchronous version, this is set even when a section failed and its
                // client is null.
                IsInitialized = true;
            }
        }
        else
        {
            this.logger.LogErrorMessage("No storage connection value found for AzureWebJobsStorage!");
        }
    }

    /// <summary>
    /// Initialize service client using a given SAS URI
    /// </summary>
    /// <param name="sasResponse">SAS URI to use when initializing table client.</param>
    public void InitializeTableClientFromSasUri(AzureSasResponse sasResponse)
    {
        // A null response or an empty Value only logs an error and leaves all state unchanged.
        if (!string.IsNullOrEmpty(sasResponse?.Value))
        {
            // The client is rebuilt only when it is missing or IsInitialized is false. In SAS
            // mode, IsInitialized turns false one minute before expiry, so a fresh SAS passed in
            // near expiry is applied.
            if ((tableServiceClient == null || !IsInitialized) && httpClientFactory != null)
            {
                try
                {
                    // All requests go through the HttpClient registered under this name, and the
                    // table service version is pinned.
                    var client = httpClientFactory.CreateClient("tableClient");
                    var tableOptions = new TableClientOptions(TableClientOptions.ServiceVersion.V2020_12_06)
                    {
                        Transport = new HttpClientTransport(client)
                    };

                    // The value is split on "?": the first piece is the endpoint and the last
                    // piece is the SAS token. For "A?B", the endpoint is A and the credential is
                    // B. For "A?B?C", B is dropped. A value ending in "?" yields an empty
                    // credential and an error log.
                    if (sasResponse.Value.Contains("?", StringComparison.OrdinalIgnoreCase))
                    {
                        var tableEndpoint = sasResponse.Value.Split("?")?.FirstOrDefault() ?? string.Empty;
                        var tableCredential = sasResponse.Value.Split("?")?.LastOrDefault() ?? string.Empty;

                        if (!string.IsNullOrEmpty(tableCredential))
                        {
                            var sasCredential = new AzureSasCredential(tableCredential);

                            if (!string.IsNullOrEmpty(tableEndpoint))
                            {
                                // Building the Uri can throw UriFormatException, which the
                                // RequestFailedException catch below does not handle.
                                tableServiceClient = new TableServiceClient(new Uri(tableEndpoint), sasCredential, tableOptions);
                            }
                            else
                            {
                                logger.LogErrorMessage($"Table endpoint is unavailable, skipping creation of table service client!");
                            }
                        }
                        else
                        {
                            logger.LogErrorMessage($"Table credential is unavailable, skipping creation of table service client!");
                        }
                    }
                    else
                    {
                        // Without "?", the whole value is handed to the connection-string
                        // constructor. It must then be a valid table connection string, for
                        // example one holding SharedAccessSignature and TableEndpoint.
                        tableServiceClient = new TableServiceClient(sasResponse.Value, tableOptions);
                    }

                    // If an earlier client exists and the new value could not be parsed, the
                    // earlier client stays in the field and is used here.
                    if (tableServiceClient != null)
                    {
                        // Missing tables are created through the SAS client, so the SAS must grant
                        // create rights on tables for this to succeed.
                        var tables = tableServiceClient.Query().ToList();

                        foreach (var tableName in tableNames!)
                        {
                            if (tables.FirstOrDefault(i => i.Name == tableName) == null)
                            {
                                logger.LogWarningMessage($"Table {tableName} is missing, creating...");
                                tableServiceClient.CreateTableIfNotExists(tableName);
                            }
                        }

                        // IsInitialized, the expiry and the cached value are updated only after
                        // the table check passes. A RequestFailedException from listing or
                        // creating leaves them unchanged.
                        IsInitialized = true;
                        // This expiry later drives IsInitialized in SAS mode and whether
                        // GenerateTableSasUriForWebClient reuses the cached value.
                        SasExpiryDateTime = sasResponse.ExpiryDateTime;
                        webClientSasUri = sasResponse.Value;
                    }
                }
                catch (RequestFailedException rfe)
                {
                    // Only service request failures are logged here; other exceptions reach the
                    // caller.
                    logger.LogErrorMessage(rfe, $"Error initializing tables! " + rfe.Message);
                }
            }
        }
        else
        {
            logger.LogErrorMessage($"No tableSasUri provided!!");
        }
    }

    /// <summary>
    /// Initialize service client using a given SAS URI
    /// </summary>
    /// <param name="sasResponse">SAS URI to use when initializing table client.</param>
    /// <returns>A task.</returns>
    public async Task InitializeTableClientFromSasUriAsync(AzureSasResponse sasResponse, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrEmpty(sasResponse?.Value))
        {
            // Same guard as the synchronous version: the value must be non-empty, the client
            // missing or not initialized, and a factory available.
            if ((tableServiceClient == null || !IsInitialized) && httpClientFactory != null)
            {
                try
                {
                    var httpClient = httpClientFactory.CreateClient("tableClient");
                    var tableOptions = new TableClientOptions(TableClientOptions.ServiceVersion.V2020_12_06)
                    {
                        Transport = new HttpClientTransport(httpClient)
                    };

                    // Same "?" split as in the synchronous version. Keep both parsers identical.
                    if (sasResponse.Value.Contains("?", StringComparison.OrdinalIgnoreCase))
                    {
                        var tableEndpoint = sasResponse.Value.Split("?")?.FirstOrDefault() ?? string.Empty;
                        var tableCredential = sasResponse.Value.Split("?")?.LastOrDefault() ?? string.Empty;

                        if (!string.IsNullOrEmpty(tableCredential))
                        {
                            var sasCredential = new AzureSasCredential(tableCredential);

                            if (!string.IsNullOrEmpty(tableEndpoint))
                            {
                                tableServiceClient = new TableServiceClient(new Uri(tableEndpoint), sasCredential, tableOptions);
                            }
                            else
                            {
                                logger.LogErrorMessage($"Table endpoint is unavailable, skipping creation of table service client!");
                            }
                        }
                        else
                        {
                            logger.LogErrorMessage($"Table credential is unavailable, skipping creation of table service client!");
                        }
                    }
                    else
                    {
                        tableServiceClient = new TableServiceClient(sasResponse.Value, tableOptions);
                    }

                    if (tableServiceClient != null)
                    {
                        var tables = new List<TableItem>();

                        // Pages are collected into one list so that the missing-table check sees
                        // every table, not only the first page.
                        await foreach (var page in tableServiceClient.QueryAsync(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                            tables.AddRange(page.Values);

                        foreach (var tableName in tableNames!)
                        {
                            if (tables.FirstOrDefault(i => i.Name == tableName) == null)
                            {
                                logger.LogWarningMessage($"Table {tableName} is missing, creating...");
                                await tableServiceClient.CreateTableIfNotExistsAsync(tableName, cancellationToken).ConfigureAwait(false);
                            }
                        }

                        // The same three pieces of shared state are updated as in the synchronous
                        // version, and only after every missing table has been created.
                        IsInitialized = true;
                        SasExpiryDateTime = sasResponse.ExpiryDateTime;
                        webClientSasUri = sasResponse.Value;
                    }
                }
                catch (RequestFailedException rfe)
                {
                    logger.LogErrorMessage(rfe, $"Error initializing tables! " + rfe.Message);
                }
            }
        }
        else
        {
            logger.LogErrorMessage($"No tableSasUri provided!");
        }
    }

    /// <summary>
    /// Generate SAS Uri for the tables.
    /// </summary>
    /// <param name="validHours">Number of hours for which SAS Uri would be valid from the moment this is called. Default is 2.</param>
    /// <returns><see cref="AzureSasResponse"/></returns>
    public AzureSasResponse GenerateTableSasUriForWebClient(int validHours = 2)
    {
        // An empty response is returned when no connection string is configured or when generation
        // throws a RequestFailedException.
        var sasResponse = new AzureSasResponse();
        string? storageConnectionString = configuration.GetValue<string?>(CONNECTION_STRING_KEY_NAME);

        if (!string.IsNullOrEmpty(storageConnectionString))
        {
            if (!storageConnectionString.Contains("endpointsuffix", StringComparison.OrdinalIgnoreCase))
            {
                storageConnectionString = $"{storageConnectionString.TrimEnd(';')};EndpointSuffix=core.windows.net";
            }

            try
            {
                // The cached SAS is reused until 30 minutes before its expiry. Example: with
                // validHours 2, a SAS issued at 12:00 expires at 14:00; calls up to 13:30 return
                // it unchanged, and later calls issue a new SAS.
                if (string.IsNullOrEmpty(webClientSasUri) || (SasExpiryDateTime == null || DateTimeOffset.UtcNow > SasExpiryDateTime.Value.AddMinutes(-30)))
                {
                    // The expiry is counted from the call that issues the SAS, not from any
                    // earlier one. A validHours of 0 or less gives an expiry no later than now, so
                    // the next call issues a new SAS again.
                    var expirationTime = DateTimeOffset.UtcNow.AddHours(validHours);

                    // This replaces the shared table client with one built from the connection
                    // string, including in a service that was set up from a SAS.
                    tableServiceClient = new TableServiceClient(storageConnectionString);
                    // This is an account-level SAS over table and entity resources, without
                    // service-level access, signed with the account key from the connection string.
                    // GenerateSasUri needs a shared key credential.
                    var sasUri = tableServiceClient.GenerateSasUri(TableAccountSasPermissions.All, TableAccountSasResourceTypes.Container | TableAccountSasResourceTypes.Object, expirationTime);

                    // Caching the value and its expiry here also feeds IsInitialized in SAS mode,
                    // where the expiry alone decides the result.
                    webClientSasUri = sasUri.ToString();
                    SasExpiryDateTime = expirationTime;

                    sasResponse.Value = sasUri.ToString();
                    sasResponse.ExpiryDateTime = expirationTime;
                }
                else
                {
                    // SasExpiryDateTime cannot be null on this branch, because the condition above
                    // sends a null expiry to the regenerate path.
                    sasResponse.Value = webClientSasUri;
                    sasResponse.ExpiryDateTime = SasExpiryDateTime.Value;
                }
            }
            catch (RequestFailedException rfe)
            {
                // Only RequestFailedException is caught, so a failure to build the SAS for another
                // reason reaches the caller.
                logger.LogErrorMessage(rfe, $"Error generating SAS URI! " + rfe.Message);
            }
        }

        // Callers should check Value for emptiness, since a failure path returns the response as
        // it was created.
        return sasResponse;
    }

    /// <summary>
    /// Upload file to Azure Blob Storage.
    /// </summary>
    /// <param name="fileData">File data.</param>
    /// <param name="fileName">File name.</param>
    /// <returns><see cref="Task{String}"/></returns>
    public async Task<string> UploadFileAsync(byte[] fileData, string fileName, string containerName = "downloads", CancellationToken cancellationToken = default)
    {
        // The result is the blob URL on success, and an empty string when no blob client exists or
        // any step throws.
        var uploadedFileUrl = string.Empty;

        try
        {
            // In SAS-only use, IsInitialized can be true while blobServiceClient is null, so
            // nothing is uploaded and an empty string is returned.
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            // Without a connection string, the lazy initializer only logs, so this null check is
            // what skips the upload.
            if (blobServiceClient != null)
            {
                var containerClient = blobServiceClient.GetBlobContainerClient(containerName);
                // A container created here allows anonymous blob reads. An existing container
                // keeps its current access level.
                await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: cancellationToken).ConfigureAwait(false);
                var blobClient = containerClient.GetBlobClient(fileName);

                using (var ms = new MemoryStream(fileData, false))
                {
                    // This overload does not overwrite. An existing blob with the same name makes
                    // the call throw, and the catch below turns that into an empty result.
                    await blobClient.UploadAsync(ms, cancellationToken).ConfigureAwait(false);
                    uploadedFileUrl = blobClient.Uri.ToString();
                }
            }
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and swallowed, so callers see
            // only the empty URL.
            logger.LogErrorMessage(ex, ex.Message);
        }

        // The URL is set only after the upload completes, so a failed upload never returns a
        // partial value.
        return uploadedFileUrl;
    }

    /// <summary>
    /// Add deployment request to the queue to be processed by the sync job.
    /// </summary>
    /// <param name="deployRequestEntity"><see cref="DeployRequestEntity"/></param>
    /// <returns><see cref="Task"/></returns>
    public async Task AddNewDeploymentRequestToQueueAsync(DeployRequestEntity deployRequestEntity, CancellationToken cancellationToken = default)
    {
        // Both overloads queue only the row key as message text; the consumer must load the full
        // request from the table itself.
        try
        {
            // The queue client is set only by the connection-string initializers, so in SAS-only
            // use the lazy call is what can provide it.
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            // A null entity, an empty RowKey or a missing queue client all end in the same error
            // log, with no message sent.
            if (!string.IsNullOrEmpty(deployRequestEntity?.RowKey) && this.newDeploymentRequestsQueueClient != null)
            {
                // The success log is written after the send, so it appears only when the message
                // was accepted.
                await this.newDeploymentRequestsQueueClient.SendMessageAsync(deployRequestEntity.RowKey, cancellationToken).ConfigureAwait(false);
                logger.LogInformationMessage($"Adding deployment request to queue: \n{deployRequestEntity.RowKey}");
            }
            else
            {
                logger.LogErrorMessage($"Deployment request details are missing!");
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so the caller cannot tell whether the request
            // was queued.
            logger.LogErrorMessage(ex, ex.Message);
        }
    }

    /// <summary>
    /// Add deployment request to the queue to be processed by the sync job.
    /// </summary>
    /// <param name="rowKey">Row key associated with the deployment request.</param>
    /// <returns><see cref="Task"/></returns>
    public async Task AddNewDeploymentRequestToQueueAsync(string rowKey, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            // Same checks as the entity overload, applied to the bare row key.
            if (!string.IsNullOrEmpty(rowKey) && this.newDeploymentRequestsQueueClient != null)
            {
                await this.newDeploymentRequestsQueueClient.SendMessageAsync(rowKey, cancellationToken).ConfigureAwait(false);
                logger.LogInformationMessage($"Adding deployment request to queue: \n{rowKey}");
            }
            else
            {
                logger.LogErrorMessage($"Deployment request details are missing!");
            }
        }
        catch (Exception ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
    }
    #endregion
}
