/*
 * Stores cached CRPT responses in the "CrptResponse" LiteDB collection of the shared database, and
 * finds and deletes records by their Identity Guid. Its constructor reads PluginDbContext.Db, so a
 * PluginDbContext must be created first or construction throws on a null database.
 */
using System;
using System.Collections.Generic;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.DAL.Interfaces;
using LiteDB;

namespace Get.Front.SoldaFen.DAL.Implementations
{
    public class CrptResponseRepository : IBaseRepository<CrptCacheResponse>
    {
        private readonly ILiteCollection<CrptCacheResponse> _crptResponse;

        public CrptResponseRepository()
        {
            _crptResponse = PluginDbContext.Db.GetCollection<CrptCacheResponse>("CrptResponse", BsonAutoId.ObjectId);
        }

        public IEnumerable<CrptCacheResponse> GetAll()
        {
            return _crptResponse.FindAll();
        }

        public void Add(CrptCacheResponse data)
        {
            _crptResponse.Insert(data);
        }

        public void Delete(CrptCacheResponse data)
        {
            // Removes every stored record with this Identity, so duplicates are deleted as well.
            _crptResponse.DeleteMany(x => x.Identity.Equals(data.Identity));
        }

        public void Update(CrptCacheResponse data)
        {
            // Upsert works by document id: it replaces the stored document with that id or inserts
            // a new one.
            _crptResponse.Upsert(data);
        }

        public CrptCacheResponse GetById(Guid id)
        {
            return _crptResponse.FindOne(x => x.Identity.Equals(id));
        }

        public void Dispose()
        {
        }
    }
}
