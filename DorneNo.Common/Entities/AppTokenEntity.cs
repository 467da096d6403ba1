/*
 * Stores one app token as a table row with its display and location names, account, state, expiry
 * and last sync time.
 */
using Lumagate.Data.TableStorage;
using System;
using System.Security.Cryptography.X509Certificates;

namespace DorneNo.Common.Entities
{
    public class AppTokenEntity : BaseTableEntity
    {

        /// <summary>
        /// The token id serves as RowKey and PartitionKey, so each token has its own partition.
        /// </summary>
        public AppTokenEntity(string tokenId)
        {
            TokenId = tokenId;
            RowKey = tokenId;
            PartitionKey = tokenId;
        }
        public AppTokenEntity() { }
        public string DisplayName { get; set; }

        public string LocationName { get; set; }
        public string AppleId { get; set; }
        public string State { get; set; }
        public string TokenId { get; set; }

        public DateTimeOffset? ExpirationDateTime { get; set; }

        public DateTimeOffset? LastSyncDateTime { get; set; }

        /// <summary>
        /// Superseded, per its attribute, by separate token-location assignment rows.
        /// </summary>
        [Obsolete("Use AppTokenLocationAssignment")]
        public string LocationRowKey { get; set; }

        public bool EnableAnonymousAccess { get; set; }

    }
}
