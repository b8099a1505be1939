/*
 * Reads, writes and deletes Azure Table storage entities. Each method names its table. The
 * constraint to ITableEntity with a parameterless constructor lets the generic methods create
 * entities of the requested type.
 */
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage.Table;

namespace Briretro.BLL.Managers
{
    public interface ITableStorageManager
    {
        T GetEntityByPartitionKeyAndRowKey<T>(string partitionKey, string rowKey, string tableName) where T : ITableEntity, new();
        IEnumerable<T> GetEntitiesByPartitionKey<T>(string partitionKey, string tableName) where T : ITableEntity, new();
        /// <summary>
        /// Selects within one partition by the value of one named property.
        /// </summary>
        IEnumerable<T> GetEntitiesByParitionKeyAndProperty<T>(string partitionKey, string propertyName, object value, string tableName) where T : ITableEntity, new();
        /// <summary>
        /// Takes any entity, so it needs no type parameter.
        /// </summary>
        void InsertOrUpdate(ITableEntity entity, string tableName);
        void DeleteEntity<T>(string partitionKey, string rowKey, string tableName) where T : ITableEntity, new();
        void DeleteEntitiesByPartitionKey<T>(string partitionKey, string tableName) where T : ITableEntity, new();
    }
}
