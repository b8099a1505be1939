/*
 * Reads, writes and deletes entities in Azure Table storage, choosing each table by name. Every
 * operation goes through GetTable, which parses the connection string from the app settings and
 * makes sure the table exists. The queries join a PartitionKey filter with an optional equality
 * filter on one property and return materialised lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Azure Table storage of the app setting "StorageConnectionString"; tables are made when first used.
    /// </summary>
    public class TableStorageManager : ITableStorageManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public TableStorageManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public T GetEntityByPartitionKeyAndRowKey<T>(string partitionKey, string rowKey, string tableName) where T : ITableEntity, new()
        {
            // When no entity has these keys, Result is null, so the caller gets null.
            return (T)GetTable(tableName).Execute(TableOperation.Retrieve<T>(partitionKey, rowKey)).Result;
        }

        public IEnumerable<T> GetEntitiesByPartitionKey<T>(string partitionKey, string tableName) where T : ITableEntity, new()
        {
            return Query<T>(tableName, PartitionKeyIs(partitionKey));
        }

        public IEnumerable<T> GetEntitiesByParitionKeyAndProperty<T>(string partitionKey, string propertyName, object value, string tableName) where T : ITableEntity, new()
        {
            // The filter helper is chosen by the value's runtime type, so the filter compares with
            // the matching typed value. Any other type is compared as its ToString text, and a
            // null value throws there.
            var property = value is bool
                ? TableQuery.GenerateFilterConditionForBool(propertyName, QueryComparisons.Equal, (bool)value)
                : value is int ? TableQuery.GenerateFilterConditionForInt(propertyName, QueryComparisons.Equal, (int)value)
                : value is long ? TableQuery.GenerateFilterConditionForLong(propertyName, QueryComparisons.Equal, (long)value)
                : value is double ? TableQuery.GenerateFilterConditionForDouble(propertyName, QueryComparisons.Equal, (double)value)
                : value is DateTime ? TableQuery.GenerateFilterConditionForDate(propertyName, QueryComparisons.Equal, (DateTime)value)
                : value is DateTimeOffset ? TableQuery.GenerateFilterConditionForDate(propertyName, QueryComparisons.Equal, (DateTimeOffset)value)
                : value is Guid ? TableQuery.GenerateFilterConditionForGuid(propertyName, QueryComparisons.Equal, (Guid)value)
                : TableQuery.GenerateFilterCondition(propertyName, QueryComparisons.Equal, value.ToString());
            // For example, partition key "p", property Active and value true give the filter:
            // PartitionKey eq 'p' and Active eq true.
            return Query<T>(tableName, TableQuery.CombineFilters(PartitionKeyIs(partitionKey), TableOperators.And, property));
        }

        public void InsertOrUpdate(ITableEntity entity, string tableName)
        {
            // InsertOrReplace writes the entity as given. Properties that are missing from it are
            // removed from the stored row.
            GetTable(tableName).Execute(TableOperation.InsertOrReplace(entity));
        }

        public void DeleteEntity<T>(string partitionKey, string rowKey, string tableName) where T : ITableEntity, new()
        {
            // The entity is read first, so deleting keys that are missing does nothing.
            var entity = GetEntityByPartitionKeyAndRowKey<T>(partitionKey, rowKey, tableName);
            if (entity != null)
            {
                Delete(GetTable(tableName), entity);
            }
        }

        public void DeleteEntitiesByPartitionKey<T>(string partitionKey, string tableName) where T : ITableEntity, new()
        {
            var table = GetTable(tableName);
            foreach (var entity in GetEntitiesByPartitionKey<T>(partitionKey, tableName))
            {
                Delete(table, entity);
            }
        }

        // Deletes whatever version the entity has now: the ETag read with it is not sent back. Gone already (404) is
        // deleted too: the client retries a request whose answer was lost, and the first try may have deleted it.
        private static void Delete(CloudTable table, ITableEntity entity)
        {
            entity.ETag = "*";
            try
            {
                table.Execute(TableOperation.Delete(entity));
            }
            catch (StorageException ex) when (ex.RequestInformation.HttpStatusCode == 404)
            {
            }
        }

        private static string PartitionKeyIs(string partitionKey)
        {
            return TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey);
        }

        private IEnumerable<T> Query<T>(string tableName, string filter) where T : ITableEntity, new()
        {
            // ToList runs the query at once and reads every result page, so the caller gets a
            // finished list.
            return GetTable(tableName).ExecuteQuery(new TableQuery<T>().Where(filter)).ToList();
        }

        private CloudTable GetTable(string tableName)
        {
            // Each call parses the connection string again and sends a create-if-missing request
            // before the actual operation.
            var table = CloudStorageAccount.Parse(_appSettingsManager.GetAppSetting("StorageConnectionString")).CreateCloudTableClient().GetTableReference(tableName);
            table.CreateIfNotExists();
            return table;
        }
    }
}
