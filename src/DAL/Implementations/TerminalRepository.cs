/*
 * Keeps terminal data in the "TerminalsData" LiteDB collection of the shared database and matches
 * records by TerminalId rather than by document id. Update deletes and reinserts instead of
 * calling Upsert, which also merges several records that share a TerminalId into one.
 */
using System;
using System.Collections.Generic;
using Get.Front.SoldaFen.DAL.Interfaces;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using LiteDB;

namespace Get.Front.SoldaFen.DAL.Implementations
{
    public class TerminalRepository : IBaseRepository<TerminalData>
    {
        private readonly ILiteCollection<TerminalData> _terminals;

        public TerminalRepository()
        {
            _terminals = PluginDbContext.Db.GetCollection<TerminalData>("TerminalsData", BsonAutoId.ObjectId);
        }

        public IEnumerable<TerminalData> GetAll()
        {
            return _terminals.FindAll();
        }

        public void Add(TerminalData data)
        {
            _terminals.Insert(data);
        }

        public void Delete(TerminalData data)
        {
            _terminals.DeleteMany(x => x.TerminalId.Equals(data.TerminalId));
        }

        public void Update(TerminalData data)
        {
            var find = _terminals.FindOne(x => x.TerminalId.Equals(data.TerminalId));
            if (find == null)
            {
                _terminals.Insert(data);
            }
            else
            {
                // The delete must come before the insert, because the new record has the same
                // TerminalId and would otherwise be removed too. For example, if two records are
                // stored for one TerminalId, only the new data remains afterwards.
                _terminals.DeleteMany(x => x.TerminalId.Equals(find.TerminalId));
                _terminals.Insert(data);
            }
        }

        public TerminalData GetById(Guid id)
        {
            // Returns null when no terminal has this id.
            return _terminals.FindOne(x => x.TerminalId.Equals(id));
        }

        public void Dispose()
        {
        }
    }
}
