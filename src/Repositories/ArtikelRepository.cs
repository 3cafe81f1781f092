/*
 * Data access for articles, built on a private MongoDbContext. It offers async insert, replace,
 * lookup, delete and full listing by string id, plus a synchronous paged query that also returns
 * two counts. Filters target the id and MemberID fields of Artikel.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using ESS.Mongo.Entities;
using MongoDB.Driver;

namespace ESS.Mongo.Repositories
{
    public class ArtikelRepository
    {
        private readonly IMongoCollection<Artikel> _collection;
        private readonly MongoDbContext dbContext;

        public ArtikelRepository()
        {
          
            // Each repository opens its own context, and so its own client, instead of sharing
            // one.
            dbContext = new MongoDbContext();
            _collection = dbContext.Artikel;
        }


        public async Task<Artikel> Create(Artikel entity)
        {

            // When entity.Id is null, the driver assigns a new ObjectId to it during insert, so
            // the returned object carries the stored id.
            await _collection.InsertOneAsync(entity);
            return entity;
        }

        public async Task Update(string id, Artikel entity)
        {
            var filter = Builders<Artikel>.Filter.Eq(p => p.Id, id);
            // Replaces the whole document with entity; without upsert, an unmatched id does
            // nothing and raises no error.
            await _collection.ReplaceOneAsync(filter, entity);
        }

        public async Task CreateMulti(List<Artikel> entities)
        {
            await _collection.InsertManyAsync(entities);
        }

        /// <summary>
        /// Returns null when the id is absent or, with memberId given, when the article belongs to
        /// another member.
        /// </summary>
        public async Task<Artikel> GetById(string id, int? memberId = null) {

            var filter = Builders<Artikel>.Filter.Eq(p => p.Id, id);

            if (memberId != null) {
                filter &= Builders<Artikel>.Filter.Eq(p => p.MemberID, memberId);
            }

            return await _collection.Find(filter).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Issues three queries: the member's total, the count for the caller's expression, and the
        /// page itself. The expression is used as given, so it must carry any member condition.
        /// With skip 20 and pageSize 10, the call returns items 21 to 30 in newest-first order.
        /// </summary>
        public List<Artikel> GetPaged(Expression<Func<Artikel, bool>> expression, int memberId,
            int skip, int pageSize, out int totalRecords, out int totalRecordsFiltered)
        {
            //Pre Query drivce where member
            Expression<Func<Artikel, bool>> preQuery = c => c.MemberID == memberId;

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
            var filter = Builders<Artikel>.Filter.Eq(p => p.Id, id);
            var result = await _collection.DeleteOneAsync(filter);

            // False when no document had that id.
            return result.DeletedCount > 0;
        }

        public async Task<List<Artikel>> GetAll()
        {

            // Loads the entire collection into memory with no filter or paging.
            return await _collection.Find(_ => true).ToListAsync();
        }
    }
}
