/*
 * Azure Table Storage row types for the FAQ: sets, categories, questions and views. Each inherits
 * PartitionKey, RowKey, Timestamp and ETag from TableEntity, and its own public properties are
 * stored as columns.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace FAQ.BLL.Models.Dao
{
    public class SetDao : TableEntity
    {
        public string Title { get; set; }
        public bool IsGlobal { get; set; }
    }

    public class CategoryDao : TableEntity
    {
        public string Title { get; set; }
        public bool IsRoot { get; set; }
        public int Order { get; set; }
        public string PictureUrl { get; set; }
    }

    public class QuestionDao : TableEntity
    {
        public string Question { get; set; }
        public string Answer { get; set; }
        public bool IsTopFAQ { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Stored as a plain string, whereas QuestionDto.ModernIcon is an IconDto object with name
        /// and color.
        /// </summary>
        public string ModernIcon { get; set; }
        public int Order { get; set; }
    }

    public class ViewDao : TableEntity
    {
        /// <summary>
        /// Kept as a string here, while the DTOs use Guid ids.
        /// </summary>
        public string SetId { get; set; }
        public bool UseGlobalSet { get; set; }
        public DateTime LastUpdated { get; set; }
        public string PageUrl { get; set; }
    }
}
