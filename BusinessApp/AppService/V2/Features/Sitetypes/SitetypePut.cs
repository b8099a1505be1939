/*
 * Applies a partial update to one site type and returns its id. Only the name, image and
 * description values that are non-null in the Command are written to the loaded entity before the
 * unit of work is saved.
 */
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.Features.Sitetypes
{
    public class SitetypePut
    {
        private readonly IBusinessAppUnitOfWork _uow;

        public SitetypePut(IBusinessAppUnitOfWork uow)
        {
            _uow = uow;
        }

        public async Task<Result> PutAsync(int sitetypeId, Command command)
        {
            var ba_sitetype = _uow.GetRepository<BA_SiteType>().GetByKey(sitetypeId);

            // Null means leave unchanged, so a property cannot be cleared to null through this
            // command, but an empty string is still written.
            if (command.Name != null)
            {
                ba_sitetype.Name = command.Name;
            }

            if (command.Image != null)
            {
                ba_sitetype.Image = command.Image;
            }

            if (command.Description != null)
            {
                ba_sitetype.Description = command.Description;
            }

            await _uow.SaveChangesAsync();

            return new Result()
            {
                Id = ba_sitetype.Id,
            };
        }

        public class Command
        {
            public string Name { get; set; }
            public string Image { get; set; }
            public string Description { get; set; }
        }

        public class Result
        {
            public int Id { get; set; }
        }
    }
}
