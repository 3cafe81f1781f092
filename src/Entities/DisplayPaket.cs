/*
 * Document for the "display_paket" collection that DisplayPaketRepository reads and writes, with
 * element names stored in camelCase by the convention MongoDbContext registers.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace ESS.Mongo.Entities
{
    public class DisplayPaket
    {
        /// <summary>
        /// Stored as an ObjectId but exposed as a string, so a set value must be valid 24-digit
        /// hex; when it is null at insert, the driver generates one and writes it back here.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        public int TipeProgramId { get; set; }
        public string TipeProgramName { get; set; }
        public int JenisPaket { get; set; }
        public string JenisPaketName { get; set; }
        public int JenisId { get; set; }
        public string JenisName { get; set; }
        public string NamaPaket { get; set; }
        public int HargaDasar { get; set; }
        public int HargaAkhir { get; set; }
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        public string Keterangan { get; set; }
        public int IdTarget { get; set; }
        /// <summary>
        /// Owner key that scopes GetById and the total count in GetPaged.
        /// </summary>
        public int MemberID { get; set; }
        public int? CreatedBy { get; set; }
        /// <summary>
        /// Sort key for GetPaged, which returns the newest first.
        /// </summary>
        public DateTime? CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }

}
