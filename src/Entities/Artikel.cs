/*
 * Document for the "artikel" collection that ArtikelRepository reads and writes, with element
 * names stored in camelCase by the convention MongoDbContext registers.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace ESS.Mongo.Entities
{
    public class Artikel
    {
        /// <summary>
        /// The id is held as a string here but stored as an ObjectId, so it must be a 24-character
        /// hex string; when it is null on insert, the driver fills it with a new ObjectId.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        public string Judul { get; set; }
        public string Isi { get; set; }
        public int JenisId { get; set; }
        public string JenisName { get; set; }
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        public string Penulis{ get; set; }
        public string UrlImage { get; set; }
        public string UrlImageMobile { get; set; }
        public List<string> Tags { get; set; }
        /// <summary>
        /// Owner key: GetById can narrow by it, and GetPaged counts a member's total by it.
        /// </summary>
        public int MemberID { get; set; }
        public int? CreatedBy { get; set; }
        /// <summary>
        /// GetPaged sorts by this field newest first.
        /// </summary>
        public DateTime? CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }

}
