/*
 * Defines one service contract over an Azure storage account: blob uploads, queue messages for new
 * deployment and purchase requests, and get, save, delete and backup calls on table entities.
 * Callers set the service up first, either from environment settings or from an AzureSasResponse
 * produced by GenerateTableSasUriForWebClient, and can read IsInitialized and SasExpiryDateTime to
 * see that state. Queue work runs in two steps: a Process call hands back QueueMessage objects and
 * the matching Remove call takes one back once it has been handled. Each Task-returning member
 * takes an optional CancellationToken.
 */
using Azure.Data.Tables;
using Azure.Storage.Blobs;
using Azure.Storage.Queues.Models;
using Lumagate.Data.TableStorage;
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.StringHelpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Queues;
using Azure;
using System.Text.Json;
using System.Security.AccessControl;

namespace DorneNo.Common.Services
{
    /// <summary>
    /// Callers depend on this contract rather than on a concrete class, so one implementation
    /// serves table, queue and blob work together. Read methods take optional filter arguments that
    /// default to null, and the save, delete, backup, restore, sync and drop methods report their
    /// outcome as Task&lt;bool&gt; rather than returning the stored entity.
    /// </summary>
    public interface IAzureStorageService
    {
        /// <summary>
        /// The whole file arrives as one in-memory byte array, so its size is bounded by what the
        /// caller can hold. The container name defaults to downloads when none is given, and the
        /// result comes back as a string.
        /// </summary>
        Task<string> UploadFileAsync(byte[] fileData, string fileName, string containerName = "downloads", CancellationToken cancellationToken = default);
        /// <summary>
        /// Read-only through this contract; callers can test it before issuing table, queue or blob
        /// calls.
        /// </summary>
        bool IsInitialized { get; }
        /// <summary>
        /// Nullable, so callers must handle the case where no expiry is reported, and should
        /// compare it against the current DateTimeOffset before relying on a SAS-based setup.
        /// </summary>
        DateTimeOffset? SasExpiryDateTime { get; }

        //Table client
        AzureSasResponse GenerateTableSasUriForWebClient(int validHours = 2);
        /// <summary>
        /// Async form of the SAS setup. The AzureSasResponse it consumes is the type
        /// GenerateTableSasUriForWebClient returns, with validHours defaulting to 2, so the output
        /// of that call can be fed straight into this one.
        /// </summary>
        Task InitializeTableClientFromSasUriAsync(AzureSasResponse sasResponse, CancellationToken cancellationToken = default);
        /// <summary>
        /// Blocking counterpart of the method above, taking the same AzureSasResponse; it has no
        /// CancellationToken, so a caller cannot cancel it once it has started.
        /// </summary>
        void InitializeTableClientFromSasUri(AzureSasResponse sasResponse);

        //Connection
        Task InitializeFromEnvironmentAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Blocking counterpart of InitializeFromEnvironmentAsync. It takes no arguments and no
        /// CancellationToken, so every setting comes from outside the call and the call cannot be
        /// cancelled.
        /// </summary>
        void InitializeFromEnvironment();

        //Migration
        Task<bool> SyncConfigurationFromSourceViaConnectionStringAsync(string storageConnectionString, CancellationToken cancellationToken = default);
        /// <summary>
        /// Like the configuration sync above, it works from the account named by the
        /// storageConnectionString argument and returns a bool outcome. The two calls are separate,
        /// so a migration that needs both configuration and data must call each one.
        /// </summary>
        Task<bool> SyncDataFromSourceViaConnectionStringAsync(string storageConnectionString, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes a connection string of its own rather than using the initialised account, so the
        /// caller chooses which account it acts on; it returns a bool outcome.
        /// </summary>
        Task<bool> DropExistingTablesAsync(string storageConnectionString, CancellationToken cancellationToken = default);

        //Deployment Request Queue
        Task AddNewDeploymentRequestToQueueAsync(DeployRequestEntity deployRequestEntity, CancellationToken cancellationToken = default);
        /// <summary>
        /// Overload that enqueues by row key alone; the one above takes the whole
        /// DeployRequestEntity, so callers holding only the key use this form.
        /// </summary>
        Task AddNewDeploymentRequestToQueueAsync(string rowKey, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns the messages as a list. Each QueueMessage carries the MessageId and PopReceipt
        /// that deleting a message from an Azure queue requires, so keep the same object and pass
        /// it to RemoveNewDeploymentRequestQueueItemAsync after handling it.
        /// </summary>
        Task<List<QueueMessage>> ProcessNewDeploymentRequestQueueAsync(CancellationToken cancellationToken = default);

        //Purchase Request Queue
        Task AddNewPurchaseRequestToQueueAsync(PurchaseRequestEntity purchaseRequestEntity, CancellationToken cancellationToken = default);
        /// <summary>
        /// Same pair as the deployment queue: enqueue by row key when the full
        /// PurchaseRequestEntity is not at hand.
        /// </summary>
        Task AddNewPurchaseRequestToQueueAsync(string rowKey, CancellationToken cancellationToken = default);
        /// <summary>
        /// Mirrors the deployment-queue read; keep each returned QueueMessage so it can be handed
        /// to RemoveNewPurchaseRequestQueueItemAsync.
        /// </summary>
        Task<List<QueueMessage>> ProcessNewPurchaseRequestQueueAsync(CancellationToken cancellationToken = default);

        //Queue Items
        Task RemoveNewDeploymentRequestQueueItemAsync(QueueMessage queueItem, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes a QueueMessage returned by ProcessNewPurchaseRequestQueueAsync. The deployment and
        /// purchase queues have separate remove calls, so a message from the deployment queue
        /// belongs with RemoveNewDeploymentRequestQueueItemAsync.
        /// </summary>
        Task RemoveNewPurchaseRequestQueueItemAsync(QueueMessage queueItem, CancellationToken cancellationToken = default);

        //AppTokenEntity
        Task<List<AppTokenEntity>> GetAppTokensAsync(string tokenId = null, CancellationToken cancellationToken = default);

        //AppTokenLocationAssignmentEntity
        Task<List<AppTokenLocationAssignmentEntity>> GetAppTokenLocationAssignmentsAsync(string assignmentRowKey = null, string locationRowKey = null, string appTokenRowKey = null, CancellationToken cancellationToken = default);

        //AppTagEntity
        Task<List<AppTagEntity>> GetAppTagsAsync(string tagRowKey = null, string tagName = null, CancellationToken cancellationToken = default);

        //AppTagAssignmentEntity
        Task<List<AppTagAssignmentEntity>> GetAppTagAssignmentsAsync(string assignmentRowKey = null, string tagRowKey = null, string appRowKey = null, CancellationToken cancellationToken = default);

        //AppEntity
        Task<List<AppEntity>> GetAppsAsync(string appRowKey = null, string platform = null, bool skipUnlicensedApps = true, string displayName = null, string appTokenRowKey = null, CancellationToken cancellationToken = default);

        //AppLocationAssignment
        Task<List<AppLocationAssignmentEntity>> GetAppLocationAssignmentsAsync(string assignmentRowKey = null, string locationRowKey = null, string appRowKey = null, CancellationToken cancellationToken = default);

        //AppEntity
        Task<Page<AppEntity>> GetAppsPageAsync(string appRowKey = null, string platform = null, bool skipUnlicensedApps = true, string displayName = null, string appTokenRowKey = null, string continuationToken = null, int maxPageSize = 100, CancellationToken cancellationToken = default);

        //AppEntity Backup
        Task<List<AppEntity>> GetBackupAppsAsync(string appId = null, bool skipUnlicensedApps = true, CancellationToken cancellationToken = default);
        /// <summary>
        /// Single-entity save. SaveAppListAsync below takes many apps but reports one bool for the
        /// whole list, so that result alone does not show which item failed.
        /// </summary>
        Task<bool> SaveAppAsync(AppEntity app, CancellationToken cancellationToken = default);
        Task<bool> SaveAppListAsync(IEnumerable<AppEntity> appList, CancellationToken cancellationToken = default);
        Task<bool> SaveAppLocationAssignmentEntityAsync(AppLocationAssignmentEntity appLocationAssignment, CancellationToken cancellationToken = default);
        /// <summary>
        /// Pairs with GetBackupAppsAsync above, which reads backed-up apps by appId rather than by
        /// row key.
        /// </summary>
        Task<bool> BackupAppAsync(AppEntity app, CancellationToken cancellationToken = default);

        // AppToken
        Task<bool> SaveAppTokenAsync(AppTokenEntity appToken, CancellationToken cancellationToken = default);

        // AppTokenLocationAssignment
        Task<bool> SaveAppTokenLocationAssignmentEntityAsync(AppTokenLocationAssignmentEntity appTokenLocationAssignment, CancellationToken cancellationToken = default);

        // AppTagAssignment
        Task<bool> SaveAppTagAssignmentAsync(AppTagAssignmentEntity appTagAssignment, CancellationToken cancellationToken = default);

        // AppTag
        Task<bool> SaveAppTagAsync(AppTagEntity appTag, CancellationToken cancellationToken = default);

        // Delete AppTagAssignment
        Task<bool> DeleteAppTagAssignmentAsync(AppTagAssignmentEntity tag, CancellationToken cancellationToken = default);

        //Delete AppLocationAssignment
        Task<bool> DeleteAppLocationAssignmentAsync(AppLocationAssignmentEntity appLocationAssignment, CancellationToken cancellationToken = default);

        //Delete AppTokenLocationAssignment
        Task<bool> DeleteAppTokenLocationAssignmentAsync(AppTokenLocationAssignmentEntity appTokenLocationAssignment, CancellationToken cancellationToken = default);

        //Delete AppTag
        Task<bool> DeleteAppTagAsync(AppTagEntity tag, CancellationToken cancellationToken = default);

        //AssetMgmtSystemEntity
        Task<List<AssetMgmtSystemEntity>> GetAssetManagementSystemsAsync(string assetMgmtSystemRowKey = null, string assetMgmtSystemName = null, string assetMgmtSystemDisplayName = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Save counterpart to the getter above, which filters by row key, name or display name.
        /// </summary>
        Task<bool> SaveAssetManagementSystemAsync(AssetMgmtSystemEntity assetMgmtSystem, CancellationToken cancellationToken = default);

        //ConfigurationEntity
        Task<ConfigurationEntity> GetConfigurationAsync(string tenantId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Pairs with GetConfigurationAsync above, which returns a single ConfigurationEntity
        /// rather than a list for the optional tenantId.
        /// </summary>
        Task<bool> SaveConfigurationAsync(ConfigurationEntity configuration, CancellationToken cancellationToken = default);
        
        //ConfigItemEntity
        Task<List<ConfigItemEntity>> GetConfigItemsAsync(string tenantId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the list call above, settingName is required here while tenantId stays optional,
        /// and a single ConfigItemEntity comes back.
        /// </summary>
        Task<ConfigItemEntity> GetConfigItemAsync(string settingName, string tenantId = null, CancellationToken cancellationToken = default);
        Task<bool> SaveConfigItemAsync(ConfigItemEntity configItem, CancellationToken cancellationToken = default);

        //DeploymentRequest
        Task<List<DeployRequestEntity>> GetDeploymentRequestsAsync(string requestRowKey = null, string requestorId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// App status rows can be filtered by the request row key, the app row key or both, so a
        /// request's app statuses can be fetched by its key alone.
        /// </summary>
        Task<List<DeployRequestAppStatusEntity>> GetDeploymentRequestAppStatusesAsync(string requestRowKey = null, string appRowKey = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Device-side twin of the app status query, filtering by request row key or device row
        /// key.
        /// </summary>
        Task<List<DeployRequestDeviceStatusEntity>> GetDeploymentRequestDeviceStatusesAsync(string requestRowKey = null, string deviceRowKey = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// The request and its per-app and per-device statuses are saved by separate calls, each
        /// with its own bool outcome, so the caller orders them and checks each result.
        /// </summary>
        Task<bool> SaveDeploymentRequestAsync(DeployRequestEntity request, CancellationToken cancellationToken = default);
        Task<bool> SaveDeploymentRequestAppStatusAsync(DeployRequestAppStatusEntity requestAppStatus, CancellationToken cancellationToken = default);
        Task<bool> SaveDeploymentRequestDeviceStatusAsync(DeployRequestDeviceStatusEntity requestDeviceStatus, CancellationToken cancellationToken = default);

        //DeviceEntity
        Task<int> GetDeviceCountAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes a collection of platforms, where GetDevicesPageAsync below takes a single platform
        /// string. The default odataFilter selects rows whose ManagedDeviceId is not an empty
        /// string, and a caller passing another filter does not get that default expression.
        /// </summary>
        Task<List<DeviceEntity>> GetDevicesAsync(string deviceRowKey = null, IEnumerable<string> platforms = null, string managedDeviceId = null, string serialNumber = null, string displayName = null, string locationRowKey = null, string odataFilter = "ManagedDeviceId ne ''", IEnumerable<string> properties = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns one Azure Page; pass its ContinuationToken back in continuationToken to ask for
        /// the next page. maxPageSize caps each page at 100 by default, so 250 matching devices
        /// need at least three calls.
        /// </summary>
        Task<Page<DeviceEntity>> GetDevicesPageAsync(string deviceRowKey = null, string platform = null, string managedDeviceId = null, string serialNumber = null, string displayName = null, string locationRowKey = null, string odataFilter = "ManagedDeviceId ne ''", IEnumerable<string> properties = null, string continuationToken = null, int maxPageSize = 100, CancellationToken cancellationToken = default);

        //DeviceEntity Backup operations
        Task<List<DeviceEntity>> GetBackupDevicesAsync(string managedDeviceId = null, string serialNumber = null, CancellationToken cancellationToken = default);

        //DeviceGroupAssignmentEntity
        Task<List<DeviceGroupAssignmentEntity>> GetDeviceGroupAssignmentsAsync(string groupAssignmentRowKey = null, string groupRowKey = null, string deviceRowKey = null, CancellationToken cancellationToken = default);

        //DeviceTagAssignmentEntity
        Task<List<DeviceTagAssignmentEntity>> GetDeviceTagAssignmentsAsync(string assignmentRowKey = null, string tagRowKey = null, string deviceRowKey = null, CancellationToken cancellationToken = default);

        //DeviceTagEntity
        Task<List<DeviceTagEntity>> GetDeviceTagsAsync(string tagRowKey = null, string tagName = null, CancellationToken cancellationToken = default);

        //DeviceGroupEntity
        Task<List<DeviceGroupEntity>> GetDeviceGroupsAsync(string groupRowKey = null, string groupName = null, string ownerRowKey = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// validateExisting defaults to false, so a plain call does not ask for whatever check that
        /// flag enables.
        /// </summary>
        Task<bool> SaveDeviceAsync(DeviceEntity device, bool validateExisting = false, CancellationToken cancellationToken = default);
        /// <summary>
        /// Bulk form of SaveDeviceAsync with one bool result for the whole list and no
        /// validateExisting flag.
        /// </summary>
        Task<bool> SaveDeviceListAsync(IEnumerable<DeviceEntity> deviceList, CancellationToken cancellationToken = default);
        Task<bool> BackupDeviceAsync(DeviceEntity device, CancellationToken cancellationToken = default);
        /// <summary>
        /// Table-wide backup and restore take no arguments, unlike BackupDeviceAsync, which handles
        /// one device; GetBackupDevicesAsync reads backed-up rows by managedDeviceId or
        /// serialNumber.
        /// </summary>
        Task<bool> BackupDeviceTableAsync(CancellationToken cancellationToken = default);
        Task<bool> RestoreDeviceTableAsync(CancellationToken cancellationToken = default);
        Task<bool> SaveDeviceGroupAsync(DeviceGroupEntity deviceGroup, CancellationToken cancellationToken = default);
        Task<bool> SaveDeviceGroupAssignmentAsync(DeviceGroupAssignmentEntity deviceGroupAssignment, CancellationToken cancellationToken = default);
        Task<bool> SaveDeviceTagAssignmentAsync(DeviceTagAssignmentEntity deviceTagAssignment, CancellationToken cancellationToken = default);
        Task<bool> SaveDeviceTagAsync(DeviceTagEntity deviceTag, CancellationToken cancellationToken = default);
        Task<bool> DeleteDeviceAsync(DeviceEntity device, CancellationToken cancellationToken = default);
        Task<bool> DeleteDeviceGroupAssignmentAsync(DeviceGroupAssignmentEntity deviceGroupAssignment, CancellationToken cancellationToken = default);
        /// <summary>
        /// Named without the Async suffix yet returns Task&lt;bool&gt; like its neighbours, so it
        /// must still be awaited; it takes many groups, where DeleteDeviceGroupAsync takes one.
        /// </summary>
        Task<bool> DeleteDeviceGroupList(IEnumerable<DeviceGroupEntity> deviceGroupsToDelete, CancellationToken cancellationToken = default);
        Task<bool> DeleteDeviceGroupAsync(DeviceGroupEntity deviceGroup, CancellationToken cancellationToken = default);
        Task<bool> DeleteDeviceTagAssignmentAsync(DeviceTagAssignmentEntity tag, CancellationToken cancellationToken = default);
        Task<bool> DeleteDeviceTagAsync(DeviceTagEntity tag, CancellationToken cancellationToken = default);

        //EnrollmentProfileEntity
        Task<List<EnrollmentProfileEntity>> GetEnrollmentProfileAsync(string profileId = null, string displayName = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// GetEnrollmentProfileAsync above returns a list despite its singular name, filtered by
        /// profileId or displayName.
        /// </summary>
        Task<bool> SaveEnrollmentProfileAsync(EnrollmentProfileEntity enrollmentProfile, CancellationToken cancellationToken = default);

        //LocationEntity
        Task<List<LocationEntity>> GetLocationsAsync(string locationRowKey = null, string locationShortCode = null, string displayName = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// The getter above filters locations by row key, short code or display name; a location
        /// has both a save call and a delete call.
        /// </summary>
        Task<bool> SaveLocationAsync(LocationEntity location, CancellationToken cancellationToken = default);
        Task<bool> DeleteLocationAsync(LocationEntity location, CancellationToken cancellationToken = default);

        //AlertEntity
        Task<List<AlertEntity>> GetAlertsAsync(string alertRowKey = null, CancellationToken cancellationToken = default);
        Task<bool> SaveAlertAsync(AlertEntity alert, CancellationToken cancellationToken = default);
        Task<bool> DeleteAlertAsync(AlertEntity alert, CancellationToken cancellationToken = default);

        //Sent Notifications
        Task<BaseTableEntity> GetNotificationSourceEntityAsync(SentNotificationEntity notificationEntity, CancellationToken cancellationToken = default);
        /// <summary>
        /// The source lookup above returns BaseTableEntity, so callers check or cast to the
        /// concrete type. This list call filters by the notification's own row key or by the source
        /// row key.
        /// </summary>
        Task<List<SentNotificationEntity>> GetSentNotificationsAsync(string sentNotificationRowKey = null, string sourceRowKey = null, CancellationToken cancellationToken = default);
        Task<bool> SaveSentNotificationAsync(SentNotificationEntity sentNotification, CancellationToken cancellationToken = default);
        Task<bool> DeleteSentNotificationAsync(SentNotificationEntity sentNotification, CancellationToken cancellationToken = default);

        //Notification Templates
        Task<List<NotificationTemplateEntity>> GetNotificationTemplatesAsync(string templateRowKey = null, string templateName = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Templates can be looked up by row key or templateName, but this contract gives them only
        /// a save call and no delete call.
        /// </summary>
        Task<bool> SaveNotificationTemplateAsync(NotificationTemplateEntity notificationTemplate, CancellationToken cancellationToken = default);

        //PurchaseRequest
        Task<List<PurchaseRequestEntity>> GetPurchaseRequestsAsync(string requestRowKey = null, string requestorId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Requested apps are filtered by their own row key or displayName rather than by purchase
        /// request, unlike the status queries that follow.
        /// </summary>
        Task<List<RequestedAppEntity>> GetPurchaseRequestAppsAsync(string purchaseRequestAppRowKey = null, string displayName = null, CancellationToken cancellationToken = default);
        Task<List<PurchaseRequestAppStatusEntity>> GetPurchaseRequestAppStatusesAsync(string requestRowKey = null, string appRowKey = null, CancellationToken cancellationToken = default);
        Task<List<PurchaseRequestDeviceStatusEntity>> GetPurchaseRequestDeviceStatusesAsync(string requestRowKey = null, string deviceRowKey = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// As with deployment requests, the request, its requested apps and its per-app and
        /// per-device statuses each have their own save call and bool result.
        /// </summary>
        Task<bool> SavePurchaseRequestAsync(PurchaseRequestEntity request, CancellationToken cancellationToken = default);
        Task<bool> SavePurchaseRequestAppAsync(RequestedAppEntity requestedApp, CancellationToken cancellationToken = default);
        Task<bool> SavePurchaseRequestAppStatusAsync(PurchaseRequestAppStatusEntity requestAppStatus, CancellationToken cancellationToken = default);
        Task<bool> SavePurchaseRequestDeviceStatusAsync(PurchaseRequestDeviceStatusEntity requestDeviceStatus, CancellationToken cancellationToken = default);

        //ScopeTagEntity
        Task<List<ScopeTagEntity>> GetScopeTagsAsync(string scopeTagRowKey = null, string tagName = null, CancellationToken cancellationToken = default);
        Task<bool> SaveScopeTagAsync(ScopeTagEntity scopeTag, CancellationToken cancellationToken = default);
        /// <summary>
        /// Scope tags have get, save and delete calls; the getter filters by row key or tagName.
        /// </summary>
        Task<bool> DeleteScopeTagAsync(ScopeTagEntity scopeTag, CancellationToken cancellationToken = default);

        //UserEntity
        Task<List<UserEntity>> GetUsersAsync(string userRowKey = null, string userId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Users can be fetched by row key or userId and saved, but this contract has no delete
        /// call for them.
        /// </summary>
        Task<bool> SaveUserAsync(UserEntity user, CancellationToken cancellationToken = default);
    }
}
