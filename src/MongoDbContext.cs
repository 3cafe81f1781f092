/*
 * Opens the MongoDB database named in application configuration and exposes typed handles to its
 * two collections. The constructor reads the settings, registers a camelCase naming convention and
 * builds a client. Each repository creates its own instance.
 */
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using ESS.Mongo.Entities;
using System.Configuration;

namespace ESS.Mongo
{
    public class MongoDbContext
    {
        private readonly IMongoDatabase database;
        private readonly string databaseName;
        private readonly string connectionString;

        public MongoDbContext()
        {            
            // These keys must exist in the config file; a missing connection string entry yields
            // null here and the following property access throws.
            databaseName = ConfigurationManager.AppSettings["mongoDatabase"];
            connectionString = ConfigurationManager.ConnectionStrings["mongoConnection"].ConnectionString;
            database = Connect(connectionString, databaseName);
        }

        private IMongoDatabase Connect(string connString, string dbName)
        {
            //Make property lowerCamelCase on convention pack
            var pack = new ConventionPack();
            pack.Add(new CamelCaseElementNameConvention());
            // The registry is process-wide and the filter accepts every type, so all entities are
            // mapped this way; it has to run before any entity is first serialized, because class
            // maps take their conventions when first built.
            ConventionRegistry.Register("CamelCase", pack, t => true);
            var client = new MongoClient(MongoClientSettings.FromConnectionString(connString));
            return client.GetDatabase(dbName);
        }

        /// <summary>
        /// The collection names here must match the stored collections; a wrong name silently
        /// addresses an empty one.
        /// </summary>
        public IMongoCollection<Artikel> Artikel => database.GetCollection<Artikel>("artikel");
        public IMongoCollection<DisplayPaket> DisplayPaket => database.GetCollection<DisplayPaket>("display_paket");
    }
}
