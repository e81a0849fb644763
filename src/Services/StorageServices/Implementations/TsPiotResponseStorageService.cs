/*
 * Offers the same add and remove operations over cached TS PIOT validation responses as the other
 * storage services, but without try/catch, so repository exceptions propagate to the caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Get.Front.SoldaFen.DAL.Implementations;
using Get.Front.SoldaFen.Services.StorageServices.Interfaces;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Services.StorageServices.Implementations
{
    public class TsPiotResponseStorageService : IBaseStorageService<ValidateCacheResponse>
    {
        private readonly TsPiotResponseRepository _tsPiotResponseRepository = new TsPiotResponseRepository();

        public void Remove(Guid id)
        {
            if (!id.Equals(Guid.Empty))
            {
                var data = _tsPiotResponseRepository.GetById(id);
                if (data != null)
                {
                    _tsPiotResponseRepository.Delete(data);
                }
            }
        }

        public void Remove(ValidateCacheResponse data)
        {
            if (data != null)
            {
                _tsPiotResponseRepository.Delete(data);
            }
        }

        public void Add(ValidateCacheResponse data)
        {
            if (data != null)
            {
                _tsPiotResponseRepository.Add(data);
            }
        }

        public void RemoveAll()
        {
            // The set is copied to a list first so deletions do not disturb the enumeration.
            var allItems = _tsPiotResponseRepository.GetAll().ToList();
            if (!allItems.Any())
            {
                return;
            }

            // Deletes run concurrently; any failures surface together as an AggregateException
            // thrown from this method once the loop stops.
            Parallel.ForEach(allItems, item => { _tsPiotResponseRepository.Delete(item); });
        }
    }
}
