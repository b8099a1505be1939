/*
 * Loads one site type by id together with its instance and its metadata definitions in a single
 * query, and flattens them into a nested Result. Each metadata definition's JSON is copied as raw
 * text and is only parsed into a JObject when its Definition property is read. An unknown id
 * yields an empty Result rather than null or an exception.
 */
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.Features.Sitetypes
{
    public class SitetypeGet
    {
        private readonly IBusinessAppUnitOfWork _uow;

        public SitetypeGet(IBusinessAppUnitOfWork uow)
        {
            _uow = uow;
        }

        public async Task<Result> GetAsync(int sitetypeId)
        {
            // The include paths eager-load the instance, the association rows and each
            // association's definition, so the projection below can read them without further
            // loads. FirstOrDefaultAsync returns null when no row has the id.
            var ba_siteType = await _uow.GetRepository<BA_SiteType>().Query(
                x => x.Instance,
                x => x.MetadataDefinitionAssociations,
                x => x.MetadataDefinitionAssociations.Select(m => m.BA_MetadataDefinition)
            ).FirstOrDefaultAsync(x => x.Id == sitetypeId);

            if (ba_siteType == null)
            {
                // For a missing id the Result keeps its defaults: Id is 0, the strings are null,
                // and MetadataDefinitions and Instance are null.
                return new Result();
            }

            return new Result()
            {
                Id = ba_siteType.Id,
                Name = ba_siteType.Name,
                Image = ba_siteType.Image,
                Description = ba_siteType.Description,
                MetadataDefinitions = ba_siteType.MetadataDefinitionAssociations.Select((md) => new Result.MetadataDefinition()
                {
                    Id = md.BA_MetadataDefinition.Id,
                    Name = md.BA_MetadataDefinition.Name,
                    _definitionStr = md.BA_MetadataDefinition.Definition,
                    HideOnDisplayForm = md.BA_MetadataDefinition.HideOnDisplayForm,
                    HideOnEditForm = md.BA_MetadataDefinition.HideOnEditForm,
                    HideOnNewForm = md.BA_MetadataDefinition.HideOnNewForm,
                }),
                Instance = new Result.InstanceResult()
                {
                    Id = ba_siteType.Instance.Id,
                    Name = ba_siteType.Instance.Name
                }
            };
        }


        public class Result
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Image { get; set; }
            public string Description { get; set; }
            public IEnumerable<MetadataDefinition> MetadataDefinitions { get; set; }
            public InstanceResult Instance { get; set; }
            public class MetadataDefinition
            {
                /// <summary>
                /// Holds the raw definition text. It is set by GetAsync and exposed only through
                /// the parsed Definition property.
                /// </summary>
                internal string _definitionStr;
                public int Id { get; set; }
                public string Name { get; set; }
                /// <summary>
                /// The text is parsed anew on every read, so each access returns a separate
                /// JObject, and malformed text throws at read or serialization time.
                /// </summary>
                public JObject Definition
                {
                    get
                    {
                        return JObject.Parse(_definitionStr);
                    }
                }
                public bool HideOnDisplayForm { get; set; }
                public bool HideOnEditForm { get; set; }
                public bool HideOnNewForm { get; set; }
            }

            public class InstanceResult
            {
                public int Id { get; set; }
                public string Name { get; set; }
            }
        }
    }
}
