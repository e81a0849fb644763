/*
 * Caches validation responses in the "TsPiotResponse" LiteDB collection in the same way as the
 * CRPT repository. Identity selects records for lookup and deletion, and the database comes from
 * PluginDbContext.Db, which must be opened before construction.
 */
using System;
using System.Collections.Generic;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Get.Front.SoldaFen.DAL.Interfaces;
using LiteDB;

namespace Get.Front.SoldaFen.DAL.Implementations
{
    public class TsPiotResponseRepository : IBaseRepository<ValidateCacheResponse>
    {
        private readonly ILiteCollection<ValidateCacheResponse> _tsPiotResponse;

        public TsPiotResponseRepository()
        {
            // The collection is opened with ObjectId auto-id, so LiteDB fills in an empty document
            // id on insert. It is not the CRPT responses' collection.
            _tsPiotResponse = PluginDbContext.Db.GetCollection<ValidateCacheResponse>("TsPiotResponse", BsonAutoId.ObjectId);
        }

        public IEnumerable<ValidateCacheResponse> GetAll()
        {
            return _tsPiotResponse.FindAll();
        }

        public void Add(ValidateCacheResponse data)
        {
            _tsPiotResponse.Insert(data);
        }

        public void Delete(ValidateCacheResponse data)
        {
            // Removes every record carrying this Identity, not only the first one found.
            _tsPiotResponse.DeleteMany(x => x.Identity.Equals(data.Identity));
        }

        public void Update(ValidateCacheResponse data)
        {
            // Upsert works by document id and inserts when no stored document has that id.
            _tsPiotResponse.Upsert(data);
        }

        public ValidateCacheResponse GetById(Guid id)
        {
            // FindOne returns the first match, or null when there is none.
            return _tsPiotResponse.FindOne(x => x.Identity.Equals(id));
        }

        /// <summary>
        /// Left empty because PluginDbContext owns the shared database and closes it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
