/*
 * Holds one tenant's named setting as a table row. It keeps an untyped value plus the name of its
 * runtime type, so that GetSettingValue can convert the value back.
 */
using Lumagate.Data.TableStorage;
using System;
using System.Globalization;

namespace DorneNo.Common.Entities
{
    public class ConfigItemEntity : BaseTableEntity
    {
        public string ValueType { get; set; } = typeof(string).ToString();
        public ConfigItemEntity(string tenantId)
        {
            PartitionKey = tenantId;
            TenantId = tenantId;
        }
        public ConfigItemEntity() { }

        public string TenantId { get; set; }
        private string privateName;
        /// <summary>
        /// RowKey follows the lowercased name, so "MaxDevices" is stored as "maxdevices"; a null
        /// name gives a null RowKey.
        /// </summary>
        public string Name
        {
            get
            {
                return privateName;
            }
            set
            {
                privateName = value;
                RowKey = privateName?.ToLower(CultureInfo.CurrentCulture);
            }
        }

        private object privateValue;
        public object Value
        {
            get
            {
                return privateValue != null ? privateValue : null;
            }
            // Overwrites ValueType, or sets it to null for a null value, so a ValueType assigned
            // earlier is lost and must be set after Value.
            set
            {
                privateValue = value;
                ValueType = privateValue?.GetType().ToString();
            }
        }

        public object GetSettingValue()
        {
            if (!string.IsNullOrEmpty(ValueType) && Value != null)
            {
                // A bare name such as "System.Int32" resolves to a core type, so a Value of "42"
                // then converts to 42; an unresolved name returns null.
                Type type = Type.GetType(ValueType);
                return type != null ? Convert.ChangeType(Value, type, CultureInfo.CurrentCulture) : null;
            }

            return null;

        }
    }
}
