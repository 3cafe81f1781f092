using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using ESS.Mongo.Entities;
using MongoDB.Driver;

namespace ESS.Mongo.Repositories
{
    /// <summary>
    /// Data access for display packages over a private MongoDbContext. Id-based create, replace,
    /// lookup and delete run async, GetAll returns every document, and GetPaged runs synchronously,
    /// reporting a member total and a filtered total alongside one page. All filters address Id or
    /// MemberID on DisplayPaket.
    /// </summary>
    public class DisplayPaketRepository
    {
        private readonly IMongoCollection<DisplayPaket> _collection;
        private readonly MongoDbContext dbContext;

        public DisplayPaketRepository()
        {
          
            // A new context, and with it a new client, is built for every repository instance.
            dbContext = new MongoDbContext();
            _collection = dbContext.DisplayPaket;
        }


        public async Task<DisplayPaket> Create(DisplayPaket entity)
        {

            // A null Id is filled by the driver with a generated ObjectId during insert, so the
            // caller receives the new key on the same object.
            await _collection.InsertOneAsync(entity);
            return entity;
        }

        public async Task Update(string id, DisplayPaket entity)
        {
            var filter = Builders<DisplayPaket>.Filter.Eq(p => p.Id, id);
            // The full document is swapped for entity; if no document has this id, nothing changes
            // and no exception is raised.
            await _collection.ReplaceOneAsync(filter, entity);
        }

        public async Task CreateMulti(List<DisplayPaket> entities)
        {
            await _collection.InsertManyAsync(entities);
        }

        /// <summary>
        /// Passing memberId adds an owner match, so null comes back both for unknown ids and for
        /// packages owned by someone else.
        /// </summary>
        public async Task<DisplayPaket> GetById(string id, int? memberId = null) {

            var filter = Builders<DisplayPaket>.Filter.Eq(p => p.Id, id);

            if (memberId != null) {
                filter &= Builders<DisplayPaket>.Filter.Eq(p => p.MemberID, memberId);
            }

            return await _collection.Find(filter).FirstOrDefaultAsync();
        }

        /// <summary>
        /// totalRecords counts only the member's documents, while totalRecordsFiltered and the page
        /// both use the caller's expression unchanged, which therefore needs its own member
        /// condition. With skip 0 and pageSize 25, the call returns the 25 most recently created
        /// matches.
        /// </summary>
        public List<DisplayPaket> GetPaged(Expression<Func<DisplayPaket, bool>> expression, int memberId,
            int skip, int pageSize, out int totalRecords, out int totalRecordsFiltered)
        {
            //Pre Query drivce where member
            Expression<Func<DisplayPaket, bool>> preQuery = c => c.MemberID == memberId;

            //Count records total & with query
            totalRecords = Convert.ToInt32(_collection.CountDocuments(preQuery));
            totalRecordsFiltered = Convert.ToInt32(_collection.CountDocuments(expression));

            return _collection.Find(expression)
                .SortByDescending(a => a.CreatedDate)
                .Skip(skip)
                .Limit(pageSize).ToList();
        }

        public async Task<bool> Delete(string id)
        {
            var filter = Builders<DisplayPaket>.Filter.Eq(p => p.Id, id);
            var result = await _collection.DeleteOneAsync(filter);

            // True only if a document was actually removed.
            return result.DeletedCount > 0;
        }

        public async Task<List<DisplayPaket>> GetAll()
        {

            // Reads every document in the collection at once.
            return await _collection.Find(_ => true).ToListAsync();
        }
    }
}
