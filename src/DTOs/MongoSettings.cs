/*
 * Holds a MongoDB connection string and database name as a settable pair.
 */
namespace ESS.Mongo.DTOs
{
    public class MongoSettings
    {
      public string ConnectionString { get; set; }
      public string DatabaseName { get; set; }
    }
}
