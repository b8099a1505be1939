/*
 * Stores FAQ sets, their categories and questions, and per web part views as rows of one table,
 * with partition keys forming a hierarchy: sets in a fixed partition keyed by set id, categories
 * partitioned by set id, questions by category id, views in a fixed partition keyed by web part
 * id. Saving a set rewrites its whole category and question tree, and reading rebuilds it in
 * stored order. Views are read through the cache with their full set attached, so writes to sets
 * or views clear cached views.
 */
using FAQ.BLL.Models.Dao;
using FAQ.BLL.Models.dto;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Managers;

namespace FAQ.BLL.Managers
{
    public class TableStorageFaqManager: IFaqManager
    {
        private readonly ICacheManager _cacheManager;
        private readonly ITableStorageManager _tableStorageManager;
        private readonly string tableName = "FAQTableStorage";
        private readonly string setPartitionKey = "BriretroSetPartitionKey";
        private readonly string viewPartitionKey = "BriretroViewPartitionKey";
        private const string ViewCacheKey = "Faq:View:";


        public TableStorageFaqManager(ICacheManager cacheManager, ITableStorageManager tableStorageManager)
        {
            _cacheManager = cacheManager;
            _tableStorageManager = tableStorageManager;
        }

        /// <summary>
        /// Upserts the set row, replaces its category tree, then clears cached views. The model is
        /// changed in place (new ids, an added root category) and returned, so callers see the
        /// stored ids.
        /// </summary>
        public SetDto AddOrUpdateSet(SetDto model)
        {
            var existingSet = _tableStorageManager.GetEntityByPartitionKeyAndRowKey<SetDao>(setPartitionKey, model.Id.ToString(), tableName);

            // Only an update of a stored set can fail here; making a set global is done by
            // SetFAQSetAsGlobal.
            if(existingSet != null && existingSet.IsGlobal != model.IsGlobal)
            {
                throw new Exception("IsGlobal cannot be changed with update");
            }

            if (model.Id == Guid.Empty)
            {
                model.Id = Guid.NewGuid();
            }

            var setDao = new SetDao()
            {
                IsGlobal = model.IsGlobal,
                PartitionKey = setPartitionKey,
                RowKey = model.Id.ToString(),
                Title = model.Title
            };

            _tableStorageManager.InsertOrUpdate(setDao, tableName);
            AddOrUpdateCategories(model);

            // RemoveAll gets the prefix shared by every view key, since any cached view may embed
            // this set.
            _cacheManager.RemoveAll(ViewCacheKey);
            return model;
        }

        /// <summary>
        /// Replaces rather than merges: all stored categories of the set and their questions are
        /// deleted, then the model's categories are written, so anything missing from the model is
        /// gone after the save.
        /// </summary>
        private void AddOrUpdateCategories(SetDto model)
        {
            var roodCatIndex = model.Categories.FindIndex(x=> x.IsRoot);

            CategoryDto rootCategory = null;
           
            // Ensures a root category; e.g. categories [A, B] with no root become [root, A, B] and
            // are stored with Order 0, 1, 2.
            if (roodCatIndex == -1)
            {
                rootCategory = new CategoryDto()
                {
                    IsRoot = true,
                    Title = "root",
                    Order = 0,
                    PictureUrl ="",
                    ShowShowAllButton = false,
                    Questions = new List<QuestionDto>(),
                    Id = Guid.NewGuid()
                };

                if (model.Categories.Count == 0)
                {
                    model.Categories.Add(rootCategory);
                }
                else
                {
                    model.Categories.Insert(0, rootCategory);
                }

            }


            // Old category rows are read before their partition is deleted, because their row keys
            // name the question partitions to clear.
            foreach (var c in _tableStorageManager.GetEntitiesByPartitionKey<CategoryDao>(model.Id.ToString(), tableName).ToList())
            {
                _tableStorageManager.DeleteEntitiesByPartitionKey<QuestionDao>(c.RowKey, tableName);
            }
            _tableStorageManager.DeleteEntitiesByPartitionKey<CategoryDao>(model.Id.ToString() , tableName);

            // Stored Order comes from list position, not from the DTO's Order, so the list order
            // sent by the client is what is kept.
            var index=0;
            foreach (var category in model.Categories)
            {

                if (category.Id == Guid.Empty)
                {
                    category.Id = Guid.NewGuid();
                }

                var categoryDao = new CategoryDao()
                {
                    IsRoot = category.IsRoot,
                    PictureUrl = category.PictureUrl,
                    Title = category.Title,
                    PartitionKey = model.Id.ToString(),
                    RowKey = category.Id.ToString(),
                    Order = index
                };

                _tableStorageManager.InsertOrUpdate(categoryDao, tableName);
                _tableStorageManager.DeleteEntitiesByPartitionKey<QuestionDao>(category.Id.ToString(), tableName);

                int qIndex = 0;
                foreach (var q in category.Questions)
                {
                    if (q.Id == Guid.Empty)
                    {
                        q.Id = Guid.NewGuid();
                    }

                    var questionDao = new QuestionDao()
                    {
                        Question = q.Question,
                        Answer = q.Answer,
                        IsTopFAQ = q.IsTopFAQ,
                        Icon = q.Icon,
                        ModernIcon = q.ModernIcon ==null? "" : JsonConvert.SerializeObject(q.ModernIcon),
                        Order = qIndex,
                        PartitionKey = category.Id.ToString(),
                        RowKey = q.Id.ToString()
                    };

                    _tableStorageManager.InsertOrUpdate(questionDao, tableName);
                    qIndex++;

                }

                index++;
            }
        }

        private SetDto GetSet(Guid setId)
        {
            var existingSet = _tableStorageManager.GetEntityByPartitionKeyAndRowKey<SetDao>(setPartitionKey, setId.ToString(), tableName);

            if(existingSet != null)
            {
                return AddSetData(existingSet);
            }
        

            return null;
        }

        /// <summary>
        /// Rebuilds a full set DTO: one query for categories, then one per category for its
        /// questions, each list sorted by stored Order. Row keys must parse as GUIDs or the Guid
        /// constructor throws.
        /// </summary>
        private SetDto AddSetData(SetDao obj )
        {
            var setDto = new SetDto()
            {
                Id = new Guid(obj.RowKey),
                IsGlobal = obj.IsGlobal,
                Title = obj.Title
            };

            var categories = _tableStorageManager.GetEntitiesByPartitionKey<CategoryDao>(obj.RowKey.ToString(), tableName).ToList();

            setDto.Categories = categories.Select(x=> new CategoryDto()
            {
               Id = new Guid(x.RowKey),
               IsRoot = x.IsRoot,
               PictureUrl = x.PictureUrl,
               Title = x.Title,
               Order = x.Order
            }).OrderBy(x => x.Order).ToList();


            foreach (var category in setDto.Categories)
            {
                var questions = _tableStorageManager.GetEntitiesByPartitionKey<QuestionDao>(category.Id.ToString(), tableName).ToList();

                category.Questions = questions.Select(x => new QuestionDto()
                {
                    Answer = x.Answer,
                    Icon = x.Icon,
                    ModernIcon = String.IsNullOrEmpty(x.ModernIcon)? null : JsonConvert.DeserializeObject<IconDto>(x.ModernIcon),
                    IsTopFAQ = x.IsTopFAQ,
                    Id = new Guid(x.RowKey),
                    Order = x.Order,
                    Question = x.Question
                }).OrderBy(x=> x.Order).ToList();

                // Derived, not stored: true when any question is not a top FAQ, e.g. three
                // questions with one non-top gives true, all top gives false.
                category.ShowShowAllButton = category.Questions.FirstOrDefault(x => !x.IsTopFAQ) != null;
            }


            return setDto;

        }


        /// <summary>
        /// Deletes bottom-up; removing the category rows first would lose the row keys that name
        /// their question partitions.
        /// </summary>
        public void DeleteSet(Guid setId)
        {
            var categories = _tableStorageManager.GetEntitiesByPartitionKey<CategoryDao>(setId.ToString(), tableName).ToList();

            foreach (var c in categories)
            {
                _tableStorageManager.DeleteEntitiesByPartitionKey<QuestionDao>(c.RowKey, tableName);
            }

            _tableStorageManager.DeleteEntitiesByPartitionKey<CategoryDao>(setId.ToString(), tableName);
            _tableStorageManager.DeleteEntity<SetDao>(setPartitionKey, setId.ToString(), tableName);
            _cacheManager.RemoveAll(ViewCacheKey);

        }

        /// <summary>
        /// Does nothing when the set is missing. Otherwise marks it global and sets UseGlobalSet on
        /// each view whose SetId matches; once global, AddOrUpdateView no longer deletes the set
        /// when such a view is saved.
        /// </summary>
        public void SetFAQSetAsGlobal(Guid id)
        { 
            var existingSet = _tableStorageManager.GetEntityByPartitionKeyAndRowKey<SetDao>(setPartitionKey, id.ToString(), tableName);

            if(existingSet !=null)
            { 
                existingSet.IsGlobal = true;
                _tableStorageManager.InsertOrUpdate(existingSet, tableName);

                var views = _tableStorageManager.GetEntitiesByParitionKeyAndProperty<ViewDao>(viewPartitionKey, "SetId", id.ToString(), tableName);

                foreach (var view in views)
                { 
                    view.UseGlobalSet = true;
                    _tableStorageManager.InsertOrUpdate(view, tableName);
                }
                _cacheManager.RemoveAll(ViewCacheKey);
            }
        }

        /// <summary>
        /// The global filter is a storage query on IsGlobal; either way each set is fully loaded
        /// and the result is sorted by title.
        /// </summary>
        public IEnumerable<SetDto> GetSets(bool onlyGlobal)
        {


            IEnumerable<SetDao> sets = null;

            if (onlyGlobal)
            {
                sets=_tableStorageManager.GetEntitiesByParitionKeyAndProperty<SetDao>(setPartitionKey, "IsGlobal", true, tableName);
            }
            else
            {
                sets= _tableStorageManager.GetEntitiesByPartitionKey<SetDao>(setPartitionKey, tableName);
            }

            var setDtos = new List<SetDto>();

            foreach (var set in sets)
            {
                var setDto = AddSetData(set);
                if (setDto != null)
                {
                    setDtos.Add(setDto);
                }
            }

            return setDtos.OrderBy(x => x.Title);
        }

        public ViewDto GetView(string webpartId)
        {
            // The whole lookup, attached set included, is cached under the prefix plus web part id
            // for a long duration, so writes must clear that key.
            return _cacheManager.ExecuteCached(() =>
            {
                ViewDto viewDto = null;

                var existingView = _tableStorageManager.GetEntityByPartitionKeyAndRowKey<ViewDao>(viewPartitionKey, webpartId, tableName);

                if (existingView != null)
                {
                    // Id is the web part id parsed as a GUID, so a non-GUID web part id throws
                    // here.
                    viewDto = new ViewDto()
                    {
                        UseGlobalSet = existingView.UseGlobalSet,
                        WebpartId = existingView.RowKey,
                        Id = new Guid(existingView.RowKey),
                        LastUpdated = existingView.LastUpdated,
                        PageUrl = existingView.PageUrl
                    };

                    var set = GetSet(new Guid(existingView.SetId));

                    if (set == null)
                    {
                        // A view whose set row is gone reads as no view, so a non-null result
                        // always has a FaqSet.
                        return null;
                    }

                    viewDto.FaqSet = set;

                }

                return viewDto;
            }, CacheDuration.Long, ViewCacheKey + webpartId);

        }

        /// <summary>
        /// The old view's non-global set is deleted, the old view row removed, a non-global model
        /// set saved fresh, and the new row points at model.FaqSet.Id, so FaqSet must be present
        /// even when UseGlobalSet is true.
        /// </summary>
        public ViewDto AddOrUpdateView(ViewDto model)
        {
            var existing = GetView(model.WebpartId);
            if((existing != null) && (!existing.FaqSet.IsGlobal))
            {
                // With the old set deleted first, AddOrUpdateSet finds no row for a reused id, so
                // its IsGlobal check cannot throw.
                DeleteSet(existing.FaqSet.Id);
            }

            _tableStorageManager.DeleteEntity<ViewDao>(viewPartitionKey, model.WebpartId, tableName);

            // With UseGlobalSet the set is only referenced by id, not written.
            if(!model.UseGlobalSet)
            {
                model.FaqSet.IsGlobal = false;
                AddOrUpdateSet(model.FaqSet);
            }

            var viewDao = new ViewDao()
            {
                UseGlobalSet = model.UseGlobalSet,
                RowKey = model.WebpartId,
                PartitionKey = viewPartitionKey,
                SetId = model.FaqSet.Id.ToString(),
                LastUpdated = DateTime.UtcNow,
                PageUrl = model.PageUrl
            };

            _tableStorageManager.InsertOrUpdate(viewDao, tableName);

            // Drops only this view's entry, which the GetView call above may have filled with the
            // old view.
            _cacheManager.Remove(ViewCacheKey + model.WebpartId);
            return model;
        }

       
    }
}
