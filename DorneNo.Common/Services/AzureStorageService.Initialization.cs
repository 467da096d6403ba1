/*
 * Reads a storage connection string from configuration, adds a default endpoint suffix if it has
 * none, then provisions tables, blob containers and queues, keeping the created clients in fields
 * shared with the rest of the partial class. The three stages each run in their own try block that
 * logs and swallows RequestFailedException, so a failed stage does not stop the next one, and
 * IsInitialized is still set afterwards. A later call redoes the work only while the flag is false
 * or any of the four clients is null. Other exceptions, such as cancellation, propagate to the
 * caller.
 */
namespace DorneNo.Common.Services
{
    using Azure;
    using Azure.Data.Tables.Models;
    using Azure.Data.Tables;
    using Azure.Storage.Blobs;
    using Azure.Storage.Blobs.Models;
    using Azure.Storage.Queues;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;

    /// <seealso cref="DorneNo.Common.Services.IAzureStorageService" />
    public partial class AzureStorageService : IAzureStorageService
    {
        #region LIFECYCLE

        /// <summary>
        /// Initializes the tables if not exist.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            string connectionStringValue = configuration.GetValue<string>(CONNECTION_STRING_KEY_NAME);

            // A null or empty value skips all provisioning and leaves IsInitialized unchanged, so
            // a later call can try again.
            if (!string.IsNullOrEmpty(connectionStringValue))
            {
                // The check is a case-insensitive substring match. For example,
                // "AccountName=a;AccountKey=k;" becomes
                // "AccountName=a;AccountKey=k;EndpointSuffix=core.windows.net", and TrimEnd
                // removes every trailing semicolon so no empty segment is produced.
                if (!connectionStringValue.Contains("endpointsuffix", StringComparison.OrdinalIgnoreCase))
                {
                    connectionStringValue = $"{connectionStringValue.TrimEnd(';')};EndpointSuffix=core.windows.net";
                }

                //TablesInitialization
                if (!IsInitialized || tableServiceClient == null || blobServiceClient == null || newDeploymentRequestsQueueClient == null || pendingPurchaseRequestsQueueClient == null)
                {
                    try
                    {
                        tableServiceClient = new TableServiceClient(connectionStringValue);

                        //CORS settings to azure tables
                        var serviceProperties = await tableServiceClient.GetPropertiesAsync(cancellationToken).ConfigureAwait(false);

                        // Origins are compared as one exact string, so a rule that lists several
                        // origins does not match and a new rule is added beside it.
                        if (!serviceProperties.Value.Cors.Where(r => r.AllowedOrigins == "https://*.azurewebsites.net").Any())
                        {
                            serviceProperties.Value.Cors.Add(new TableCorsRule("https://*.azurewebsites.net", "DELETE,GET,HEAD,MERGE,POST,PATCH,OPTIONS,PUT", "*", "*", 200));
                            await tableServiceClient.SetPropertiesAsync(serviceProperties, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            // Only the first matching rule is checked; any further rules with the
                            // same origin are left as they are.
                            var currentRule = serviceProperties.Value.Cors.Where(r => r.AllowedOrigins == "https://*.azurewebsites.net").First();

                            // The rule is replaced rather than edited, and the full service
                            // properties are written back. The new rule allows all listed methods,
                            // all headers, and a preflight max age of 200 seconds.
                            if (!currentRule.AllowedMethods.Contains("PATCH", StringComparison.OrdinalIgnoreCase))
                            {
                                serviceProperties.Value.Cors.Remove(currentRule);
                                serviceProperties.Value.Cors.Add(new TableCorsRule("https://*.azurewebsites.net", "DELETE,GET,HEAD,MERGE,POST,PATCH,OPTIONS,PUT", "*", "*", 200));
                                await tableServiceClient.SetPropertiesAsync(serviceProperties, cancellationToken).ConfigureAwait(false);
                            }
                        }

                        // Every page is collected so the name lookup below covers all tables in
                        // the account, not just the first page.
                        List<TableItem>? existentTables = new List<TableItem>();

                        await foreach (Page<TableItem> page in tableServiceClient.QueryAsync(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                        {
                            existentTables.AddRange(page.Values);
                        }

                        foreach (string tableName in tableNames)
                        {
                            // Names are compared with ordinal, case-sensitive equality.
                            // CreateTableIfNotExistsAsync still guards against a table that was
                            // missed here.
                            if (existentTables.FirstOrDefault(x => x.Name == tableName) == null)
                            {
                                await tableServiceClient.CreateTableIfNotExistsAsync(tableName, cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }
                    catch (Azure.RequestFailedException ex)
                    {
                        // The table client stays assigned even when this stage fails, so only
                        // IsInitialized or a null client can trigger a retry.
                        logger.LogErrorMessage(ex, $"Error initializing tables! {ex.Message}");
                    }
                    
                    //BlobsInitialization
                    try
                    {
                        blobServiceClient = new BlobServiceClient(connectionStringValue);

                        var existentContainers = new List<BlobContainerItem>();

                        await foreach (Page<BlobContainerItem> page in blobServiceClient.GetBlobContainersAsync(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                        {
                            existentContainers.AddRange(page.Values);
                        }

                        // The backup container is created with no public access type, while the
                        // web packages container below allows anonymous reads of individual blobs
                        // but not listing. The existence checks avoid the error
                        // CreateBlobContainerAsync raises for an existing container.
                        if (!existentContainers.Where(r => r.Name == BACKUP_BLOB_CONTAINER_NAME).Any())
                        {
                            await blobServiceClient.CreateBlobContainerAsync(blobContainerName: BACKUP_BLOB_CONTAINER_NAME, cancellationToken: cancellationToken).ConfigureAwait(false);
                        }

                        if (!existentContainers.Where(r => r.Name == WEB_PACKAGES_CONTAINER_NAME).Any())
                        {
                            await blobServiceClient.CreateBlobContainerAsync(blobContainerName: WEB_PACKAGES_CONTAINER_NAME, publicAccessType: Azure.Storage.Blobs.Models.PublicAccessType.Blob, cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (Azure.RequestFailedException ex)
                    {
                        logger.LogErrorMessage(ex, $"Error initializing blob storage! {ex.Message}");
                    }

                    //Queues initialization
                    try
                    {
                        // Each queue is checked with ExistsAsync and created only when it is
                        // missing.
                        newDeploymentRequestsQueueClient = new QueueClient(connectionStringValue, queueName: NEW_DEPLOYMENT_REQUEST_QUEUE_NAME);

                        var newDeploymentRequestsQueueExists = await newDeploymentRequestsQueueClient.ExistsAsync(cancellationToken).ConfigureAwait(false);

                        if (!newDeploymentRequestsQueueExists)
                        {
                            await newDeploymentRequestsQueueClient.CreateAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                        }

                        // If the first queue step throws, this client is never built and may stay
                        // null, which makes the next InitializeAsync call run all three stages
                        // again.
                        pendingPurchaseRequestsQueueClient = new QueueClient(connectionStringValue, queueName: NEW_PURCHASE_REQUEST_QUEUE_NAME);

                        var pendingPurchaseRequestsQueueExists = await pendingPurchaseRequestsQueueClient.ExistsAsync(cancellationToken).ConfigureAwait(false);

                        if (!pendingPurchaseRequestsQueueExists)
                        {
                            await pendingPurchaseRequestsQueueClient.CreateAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (Azure.RequestFailedException ex)
                    {
                        logger.LogErrorMessage(ex, $"Error initializing queues! {ex.Message}");
                    }
                    //End of queues initialization

                    IsInitialized = true;
                }
            }
            else
            {
                // No clients are created on this path, so methods that depend on these fields have
                // nothing to use until initialization succeeds.
                logger.LogErrorMessage($"No storage connection value found for AzureWebJobsStorage!");
            }
        }
        #endregion
    }
}
