/*
 * Reads and writes notification templates and purchase requests in Azure Table storage as part of
 * the storage service class. Each method first runs environment initialization if the service is
 * not yet initialized. If no table service client exists after that, it stops and returns an empty
 * list or false. Template lookups filter by a key value or by a name, or list the whole table. A
 * full listing also seeds seven default templates: all of them when the table is empty, otherwise
 * only those whose name and display name are both absent. Storage request failures are logged and
 * swallowed, so callers get an empty, partial or false result instead of an exception.
 */
using System.Globalization;
using Azure;
using Azure.Data.Tables;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;

namespace DorneNo.Common.Services
{
    /// <summary>
    /// Represents a service that interacts with Azure Storage to manage application configuration and resources.
    /// </summary>
    public partial class AzureStorageService : IAzureStorageService
    {
        /// <summary>
        ///     Gets notification templates.
        /// </summary>
        /// <returns>Notification templates.</returns>
        public async Task<List<NotificationTemplateEntity>> GetNotificationTemplatesAsync(
            string templateRowKey = null, string templateName = null, CancellationToken cancellationToken = default)
        {
            // Created before the try so that whatever has been collected is still returned when a
            // storage request fails partway through paging or seeding.
            var resultList = new List<NotificationTemplateEntity>();
            try
            {
                // Initialization is lazy: the first call on an uninitialized service runs it, and
                // later calls skip it while IsInitialized reports true.
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // Initialization can leave the client unset. In that case no table is touched and
                // the caller receives the empty list rather than an exception.
                if (tableServiceClient is null)
                {
                    return resultList;
                }

                // Getting a table client sends no request, so a missing table or a bad connection
                // only shows up as a RequestFailedException from the queries below, which the
                // catch logs.
                TableClient tableClient = tableServiceClient.GetTableClient(EMAIL_TEMPLATES_TABLE_NAME);

                // The key lookup takes priority over the name lookup: when a usable row key is
                // given, templateName is ignored. A key equal to INVALID_ROWKEY is treated like an
                // absent key and falls through to the name or full-listing branches.
                if (!string.IsNullOrEmpty(templateRowKey) && templateRowKey != INVALID_ROWKEY)
                {
                    // Both PartitionKey and RowKey must equal the given value, so this finds only
                    // templates stored with the same value in both keys. Because the key pair is
                    // unique within a table, the result holds zero or one entity.
                    await foreach (Page<NotificationTemplateEntity> page in tableClient
                                       .QueryAsync<NotificationTemplateEntity>(template
                                           => template.PartitionKey == templateRowKey &&
                                           template.RowKey == templateRowKey,
                                           cancellationToken: cancellationToken)
                                       .AsPages().ConfigureAwait(false))
                    {
                        // The service returns at most 1,000 entities per page, and pages are
                        // appended in the order they arrive, so every matching row is collected.
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(templateName))
                {
                    // The name is compared both as given and lowercased with the current culture,
                    // and the table query compares strings exactly. A match therefore depends on
                    // the stored Name, DisplayName or DisplayNameFr being in one of those forms.
                    string lowerTemplateName =
                        templateName.ToLower(CultureInfo.CurrentCulture);
                    // Example: for "Deployment Started" the filter accepts rows whose Name,
                    // DisplayName or DisplayNameFr equals "Deployment Started" or "deployment
                    // started". The six conditions are joined with OR, so several rows can match
                    // and all of them are returned.
                    await foreach (Page<NotificationTemplateEntity> page in tableClient
                                       .QueryAsync<NotificationTemplateEntity>(template
                                                => template.Name == templateName ||
                                            template.DisplayName == templateName ||
                                            template.DisplayNameFr == templateName ||
                                            template.Name == lowerTemplateName ||
                                            template.DisplayName == lowerTemplateName ||
                                            template.DisplayNameFr == lowerTemplateName,
                                            cancellationToken: cancellationToken)
                                       .AsPages().ConfigureAwait(false))
                    {
                        // Rows from every page of the name query are gathered; no de-duplication
                        // or ordering is applied here.
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // With neither a usable key nor a name, every template in the table is read.
                    // Only this branch writes default templates to storage.
                    await foreach (Page<NotificationTemplateEntity> page in tableClient
                                       .QueryAsync<NotificationTemplateEntity>(
                                           cancellationToken: cancellationToken)
                                       .AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }

                    // This check is reached only after the full read has finished without error.
                    // Zero rows triggers seeding of all seven defaults, and resultList is replaced
                    // with them so this call returns them too.
                    if (resultList.Count == 0)
                    {
                        // Create default templates
                        resultList = new List<NotificationTemplateEntity>
                            {
                                new NotificationTemplateEntity("deploymentRequestReceived")
                                {
                                    // The %…% tokens in the subjects are kept as literal text;
                                    // this method does no substitution on them.
                                    DisplayName = "Deployment Started",
                                    DisplayNameFr = "Déploiement démarré",
                                    Description = "Notification sent to individuals requesting to deploy one or more applications.",
                                    DescriptionFr = "Notification envoyée aux personnes demandant le déploiement d'une ou de plusieurs applications.",
                                    Subject = "Deployment Notification: Request %requestId% %requestStatus%",
                                    SubjectFr = "Notification de déploiement: demande %requestId% %requestStatus%",
                                    Content = "Your request has been received and is **in progress**.",
                                    ContentFr = "Votre demande a été reçue et est **en cours**.",
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                new NotificationTemplateEntity("deploymentRequestApproval")
                                {
                                    DisplayName = "Deployment Approval Request",
                                    DisplayNameFr = "Déploiement démarré",
                                    Description = "Notification sent to deployment approval address(es).",
                                    DescriptionFr = "Notification envoyée aux adresses d'approbation de déploiement.",
                                    Subject = "Deployment Approval Request for %appName%",
                                    SubjectFr = "Demande d'approbation de déploiement pour %appName%",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                new NotificationTemplateEntity("deploymentRequestCompleted")
                                {
                                    DisplayName = "Deployment Completed",
                                    DisplayNameFr = "Déploiement terminé",
                                    Description = "Notification sent to individuals after their request to deploy one or more applications has been processed.",
                                    DescriptionFr = "Notification envoyée aux personnes suite au traitement de leur demande de déploiement d'une ou plusieurs applications.",
                                    Subject = "Deployment Notification: Request %requestId% %requestStatus%",
                                    SubjectFr = "Notification de déploiement: demande %requestId% %requestStatus%",
                                    Content = "Your request has been processed and is now **completed**.",
                                    ContentFr = "Votre demande a été traitée et est maintenant **terminée**.",
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                new NotificationTemplateEntity("purchaseRequestReceived")
                                {
                                    DisplayName = "Purchase Request Received",
                                    DisplayNameFr = "Demande d'achat reçue",
                                    Description = "Notification sent to individuals requesting to purchase an application not in the catalog.",
                                    DescriptionFr = "Notification envoyée aux personnes demandant l'achat d'une application ne figurant pas dans le catalogue.",
                                    Subject = "Purchase Request: %appName%",
                                    SubjectFr = "Demande d'achat: %appName%",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                new NotificationTemplateEntity("purchaseRequestApproval")
                                {
                                    DisplayName = "Purchase Request Approval",
                                    DisplayNameFr = "Approbation de la demande d'achat",
                                    Description = "Notification sent to purchase approval address(es).",
                                    DescriptionFr = "Notification envoyée à l'adresse ou aux adresses d'approbation d'achat.",
                                    Subject = "Purchase Request Approval: %appName%",
                                    SubjectFr = "Approbation de demande d'achat: %appName%",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                new NotificationTemplateEntity("purchaseRequestCompleted")
                                {
                                    DisplayName = "Purchase Request Completed",
                                    DisplayNameFr = "Demande d'achat terminée",
                                    Description = "Notification sent to individuals after their request to purchase an application has been processed.",
                                    DescriptionFr = "Notification envoyée aux particuliers après que leur demande d'achat d'une application a été traitée.",
                                    Subject = "Purchase Request: %appName% has been processed",
                                    SubjectFr = "Demande d'achat : %appName% a été traité",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                new NotificationTemplateEntity
                                {
                                    Name = "elronoAlert",
                                    DisplayName = "DorneNo Alert",
                                    DisplayNameFr = "Alerte DorneNo",
                                    Description = "Notification sent to administrators when an alert is triggered.",
                                    DescriptionFr = "Notification envoyée aux administrateurs lorsqu'une alerte est déclenchée.",
                                    Subject = "DorneNo Alert: %title%",
                                    SubjectFr = "Alerte DorneNo: %title%",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                }
                            };
                        // Defaults are written one at a time in list order. If one write fails,
                        // the catch logs it and the method still returns all seven in-memory
                        // defaults, including any that were not stored.
                        foreach (NotificationTemplateEntity template in resultList)
                        {
                            // An upsert does not fail when a row with the same keys already
                            // exists, for example one written by a concurrent call; it updates
                            // that row in the library's default merge mode.
                            await tableClient.UpsertEntityAsync<NotificationTemplateEntity>(
                                    template, cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Add missing template types
                        if (resultList.FirstOrDefault(i
                            => i.DisplayName == "Deployment Started" || i.Name == "deploymentRequestReceived")
                                is null)
                        {
                            // Each presence check accepts a match on either the English display
                            // name or the internal Name, so a stored row whose display name was
                            // edited still counts as present if its Name is unchanged. Templates
                            // written here are not added to resultList: this call returns only
                            // what was read, and a later full listing reads the new rows from the
                            // table.
                            await tableClient.UpsertEntityAsync<NotificationTemplateEntity>(
                                new NotificationTemplateEntity
                                {
                                    Name = "deploymentRequestReceived",
                                    DisplayName = "Deployment Started",
                                    DisplayNameFr = "Déploiement démarré",
                                    Description = "Notification sent to individuals requesting to deploy one or more applications.",
                                    DescriptionFr = "Notification envoyée aux personnes demandant le déploiement d'une ou de plusieurs applications.",
                                    Subject = "Deployment Notification: Request %requestId% %requestStatus%",
                                    SubjectFr = "Notification de déploiement: demande %requestId% %requestStatus%",
                                    Content = "Your request has been received and is **in progress**.",
                                    ContentFr = "Votre demande a été reçue et est **en cours**.",
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                        // The checks are independent, so any subset of the seven templates can be
                        // written in one call. For example, a table holding only the three
                        // deployment templates receives the four others.
                        if (resultList.FirstOrDefault(i
                            => i.DisplayName == "Deployment Approval Request" ||
                            i.Name == "deploymentRequestApproval")
                                is null)
                        {
                            await tableClient.UpsertEntityAsync<NotificationTemplateEntity>(
                                new NotificationTemplateEntity
                                {
                                    Name = "deploymentRequestApproval",
                                    DisplayName = "Deployment Approval Request",
                                    DisplayNameFr = "Déploiement démarré",
                                    Description = "Notification sent to deployment approval address(es).",
                                    DescriptionFr = "Notification envoyée aux adresses d'approbation de déploiement.",
                                    Subject = "Deployment Approval Request for %appName%",
                                    SubjectFr = "Demande d'approbation de déploiement pour %appName%",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                        // The checks run in sequence. A failed upsert jumps to the catch, so the
                        // templates checked after it are not written on this call and wait for the
                        // next full listing.
                        if (resultList.FirstOrDefault(i
                            => i.DisplayName == "Deployment Completed" ||
                            i.Name == "deploymentRequestCompleted")
                                is null)
                        {
                            await tableClient.UpsertEntityAsync<NotificationTemplateEntity>(
                                new NotificationTemplateEntity
                                {
                                    Name = "deploymentRequestCompleted",
                                    DisplayName = "Deployment Completed",
                                    DisplayNameFr = "Déploiement terminé",
                                    Description = "Notification sent to individuals after their request to deploy one or more applications has been processed.",
                                    DescriptionFr = "Notification envoyée aux personnes suite au traitement de leur demande de déploiement d'une ou plusieurs applications.",
                                    Subject = "Deployment Notification: Request %requestId% %requestStatus%",
                                    SubjectFr = "Notification de déploiement: demande %requestId% %requestStatus%",
                                    Content = "Your request has been processed and is now **completed**.",
                                    ContentFr = "Votre demande a été traitée et est maintenant **terminée**.",
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                        // The checks search only the rows already read into resultList, so a row
                        // written earlier in this branch never affects the checks that follow.
                        if (resultList.FirstOrDefault(i
                            => i.DisplayName == "Purchase Request Received" ||
                            i.Name == "purchaseRequestReceived")
                                is null)
                        {
                            await tableClient.UpsertEntityAsync<NotificationTemplateEntity>(
                                new NotificationTemplateEntity
                                {
                                    Name = "purchaseRequestReceived",
                                    DisplayName = "Purchase Request Received",
                                    DisplayNameFr = "Demande d'achat reçue",
                                    Description = "Notification sent to individuals requesting to purchase an application not in the catalog.",
                                    DescriptionFr = "Notification envoyée aux personnes demandant l'achat d'une application ne figurant pas dans le catalogue.",
                                    Subject = "Purchase Request: %appName%",
                                    SubjectFr = "Demande d'achat: %appName%",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                        // Matching is exact and case sensitive. A stored row named
                        // "PurchaseRequestApproval" is not recognized, and a second row with the
                        // canonical name would be written alongside it.
                        if (resultList.FirstOrDefault(i
                            => i.DisplayName == "Purchase Request Approval" ||
                            i.Name == "purchaseRequestApproval")
                                is null)
                        {
                            await tableClient.UpsertEntityAsync<NotificationTemplateEntity>(
                                new NotificationTemplateEntity
                                {
                                    Name = "purchaseRequestApproval",
                                    DisplayName = "Purchase Request Approval",
                                    DisplayNameFr = "Approbation de la demande d'achat",
                                    Description = "Notification sent to purchase approval address(es).",
                                    DescriptionFr = "Notification envoyée à l'adresse ou aux adresses d'approbation d'achat.",
                                    Subject = "Purchase Request Approval: %appName%",
                                    SubjectFr = "Approbation de demande d'achat: %appName%",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                        // This is the last of the purchase templates. Its presence is judged by
                        // the English display name or Name only; DisplayNameFr is not consulted.
                        if (resultList.FirstOrDefault(i
                            => i.DisplayName == "Purchase Request Completed" ||
                            i.Name == "purchaseRequestCompleted")
                                is null)
                        {
                            await tableClient.UpsertEntityAsync<NotificationTemplateEntity>(
                                new NotificationTemplateEntity
                                {
                                    Name = "purchaseRequestCompleted",
                                    DisplayName = "Purchase Request Completed",
                                    DisplayNameFr = "Demande d'achat terminée",
                                    Description = "Notification sent to individuals after their request to purchase an application has been processed.",
                                    DescriptionFr = "Notification envoyée aux particuliers après que leur demande d'achat d'une application a été traitée.",
                                    Subject = "Purchase Request: %appName% has been processed",
                                    SubjectFr = "Demande d'achat : %appName% a été traité",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                        // The alert template is identified by "elronoAlert" or by the display name
                        // "DorneNo Alert".
                        if (resultList.FirstOrDefault(i
                            => i.DisplayName == "DorneNo Alert" || i.Name == "elronoAlert") is null)
                        {
                            // Written with the same field values as the alert entry in the
                            // empty-table defaults, so both seeding paths store the same subject
                            // and footer text.
                            await tableClient.UpsertEntityAsync<NotificationTemplateEntity>(
                                new NotificationTemplateEntity
                                {
                                    Name = "elronoAlert",
                                    DisplayName = "DorneNo Alert",
                                    DisplayNameFr = "Alerte DorneNo",
                                    Description = "Notification sent to administrators when an alert is triggered.",
                                    DescriptionFr = "Notification envoyée aux administrateurs lorsqu'une alerte est déclenchée.",
                                    Subject = "DorneNo Alert: %title%",
                                    SubjectFr = "Alerte DorneNo: %title%",
                                    Content = string.Empty,
                                    ContentFr = string.Empty,
                                    Footer = "*This address is not monitored.*",
                                    FooterFr = "*Cette adresse n'est pas surveillée.*"
                                },
                                cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (RequestFailedException rex)
            {
                // Only RequestFailedException is caught. Cancellation and any other exception
                // propagate to the caller, and the partially filled list is lost in that case.
                logger.LogErrorMessage(rex, rex.Message);
            }
            // Depending on where a failure occurred, the list is empty, partly filled from earlier
            // pages, or the in-memory defaults.
            return resultList;
        }

        /// <summary>
        /// Saves the provided notification template to the database.
        /// </summary>
        /// <param name="notificationTemplate">The notification template to be saved.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>True if the notification template was successfully saved; otherwise, false.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the provided notification template is null.</exception>
        public async Task<bool> SaveNotificationTemplateAsync(NotificationTemplateEntity notificationTemplate,
            CancellationToken cancellationToken = default)
        {
            // The null check runs before the try, so ArgumentNullException reaches the caller and
            // is never turned into a false result.
            _ = notificationTemplate ?? throw new ArgumentNullException(nameof(notificationTemplate));
            // Stays false on every early exit and on a caught storage failure; only a completed
            // upsert sets it to true.
            bool result = false;
            try
            {
                // Same lazy initialization as the template query, so saving can be the first
                // storage call the service makes.
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (tableServiceClient is null)
                {
                    // Reports failure without logging when initialization leaves no table service
                    // client.
                    return result;
                }

                // Writes go to the same templates table that GetNotificationTemplatesAsync reads,
                // so a saved template appears in its later listings.
                TableClient tableClient = tableServiceClient.GetTableClient(EMAIL_TEMPLATES_TABLE_NAME);

                // Logs the row key and name before the write, so the message appears even when the
                // upsert then fails.
                logger.LogInformationMessage("Updating row " + notificationTemplate.RowKey +
                    " with details for notification template " + notificationTemplate.Name);
                // The upsert creates the row if its keys are new, otherwise it updates the
                // existing row. In the library's default merge mode, stored properties that this
                // object does not carry are kept.
                await tableClient.UpsertEntityAsync<NotificationTemplateEntity>(
                        notificationTemplate, cancellationToken: cancellationToken).ConfigureAwait(false);

                // Set only after the await completes, so true means the service accepted the
                // write.
                result = true;
            }
            catch (RequestFailedException rex)
            {
                // A rejected write, such as one with invalid keys, is logged here and reported to
                // the caller as false.
                logger.LogErrorMessage(rex, rex.Message);
            }
            // Returns false on every path except a completed upsert.
            return result;
        }

        /// <summary>
        ///     Gets purchase requests.
        /// </summary>
        /// <param name="requestRowKey">Purchase request id (using RowKey).</param>
        /// <param name="requestorId">Purchase request requestorId (using RequestorId and PartitionKey).</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Purchase requests.</returns>
        public async Task<List<PurchaseRequestEntity>> GetPurchaseRequestsAsync(string requestRowKey = null,
            string requestorId = null, CancellationToken cancellationToken = default)
        {
            // Like the template query, this list is created outside the try so pages read before a
            // failure are still returned.
            var resultList = new List<PurchaseRequestEntity>();
            try
            {
                if (!IsInitialized)
                {
                    // Same lazy initialization as the template methods.
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (tableServiceClient is null)
                {
                    // With no table service client, no purchase request table is queried and an
                    // empty list is returned.
                    return resultList;
                }

                // Purchase requests live in their own table, separate from the templates table.
                TableClient tableClient = tableServiceClient.GetTableClient(PURCHASE_REQUESTS_TABLE_NAME);

                // Four cases are chosen by which arguments are usable, where null, empty and
                // INVALID_ROWKEY all count as absent. With both usable, the query is a point
                // lookup on PartitionKey = requestorId and RowKey = requestRowKey, returning zero
                // or one entity.
                if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY &&
                    !string.IsNullOrEmpty(requestorId) && requestorId != INVALID_ROWKEY)
                {
                    // Even a point lookup is read through pages, so this branch collects its
                    // result the same way as the others.
                    await foreach (Page<PurchaseRequestEntity> page in tableClient
                                       .QueryAsync<PurchaseRequestEntity>(request
                                        => request.PartitionKey == requestorId &&
                                        request.RowKey == requestRowKey, cancellationToken: cancellationToken)
                                       .AsPages().ConfigureAwait(false))
                    {
                        // At most one entity arrives here, because the partition and row key
                        // together identify a single row.
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(requestorId) && requestorId != INVALID_ROWKEY)
                {
                    // Only requestorId is usable: the partition is selected by requestorId, and
                    // rows must also carry the same value in RequestorId. A row in that partition
                    // with a different RequestorId is left out.
                    await foreach (Page<PurchaseRequestEntity> page in tableClient
                                       .QueryAsync<PurchaseRequestEntity>(request
                                        => request.PartitionKey == requestorId &&
                                        request.RequestorId == requestorId, cancellationToken: cancellationToken)
                                       .AsPages().ConfigureAwait(false))
                    {
                        // Collects every request in that partition, across as many pages as the
                        // service returns.
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY)
                {
                    // Only the row key is usable: the filter names no partition, so the service
                    // searches every partition for that RowKey. More than one row can match when
                    // different partitions hold the same row key value.
                    await foreach (Page<PurchaseRequestEntity> page in tableClient
                                       .QueryAsync<PurchaseRequestEntity>(request
                                        => request.RowKey == requestRowKey, cancellationToken: cancellationToken)
                                       .AsPages().ConfigureAwait(false))
                    {
                        // A cross-partition query can return empty pages with continuation tokens;
                        // paging to the end ensures no match is missed.
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // No usable filter: every purchase request in the table is read into memory.
                    await foreach (Page<PurchaseRequestEntity> page in tableClient
                                       .QueryAsync<PurchaseRequestEntity>(cancellationToken: cancellationToken)
                                       .AsPages().ConfigureAwait(false))
                    {
                        // The full table is gathered page by page; memory use grows with the
                        // table.
                        resultList.AddRange(page.Values);
                    }
                }
            }
            catch (RequestFailedException rex)
            {
                // As with the templates, only storage request failures are logged here;
                // cancellation and other exceptions reach the caller.
                logger.LogErrorMessage(rex, rex.Message);
            }
            // Returns whatever was collected, which can be an empty list or a partial one after a
            // failure.
            return resultList;
        }
    }
}
