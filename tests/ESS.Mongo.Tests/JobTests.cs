using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ESS.Mongo.Entities;
using ESS.Mongo.Repositories;
using ESS.Mongo.Stubs;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace ESS.Mongo.Tests
{
    public class MongoDbContextTests
    {
        // Starts the stand-in server once, at the port of the test config's mongoConnection.
        [ModuleInitializer]
        internal static void StartStandInServer() => MongoStubServer.Start(
            new MongoUrl(ConfigurationManager.ConnectionStrings["mongoConnection"].ConnectionString).Server.Port);

        [Fact]
        public void Connects_ToTheConfiguredDatabaseAtTheConfiguredServer()
        {
            var database = new MongoDbContext().Artikel.Database;

            Assert.Equal("ess_tests", database.DatabaseNamespace.DatabaseName);
            Assert.Equal(1, database.RunCommand<BsonDocument>(new BsonDocument("ping", 1))["ok"].ToInt32());
        }
    }

    /// <summary>
    /// The jobs of the repository and entity that a derived class gives; each test has its own members.
    /// </summary>
    public abstract class RepositoryTests<T> where T : class
    {
        private static int lastMemberId;
        private readonly dynamic repository;
        private readonly string collectionName;
        private readonly Func<T, string> nameOf;

        protected RepositoryTests(object repository, string collectionName, Func<T, string> nameOf)
        {
            this.repository = repository;
            this.collectionName = collectionName;
            this.nameOf = nameOf;
        }

        protected abstract T New(int memberId, string name, DateTime? createdDate = null, int statusId = 0, string id = null);
        protected abstract Expression<Func<T, bool>> MemberWithStatus(int memberId, int statusId);

        [Fact]
        public async Task Create_StoresAndAssignsAnId()
        {
            T created = await repository.Create(New(NewMember(), "one"));

            Assert.Matches("^[0-9a-f]{24}$", IdOf(created));
            Assert.Equal("one", nameOf(await repository.GetById(IdOf(created))));
        }

        [Fact]
        public async Task CreateMulti_StoresEachWithItsId()
        {
            var entities = new List<T> { New(NewMember(), "a"), New(NewMember(), "b") };

            await repository.CreateMulti(entities);

            Assert.Equal("a", nameOf(await repository.GetById(IdOf(entities[0]))));
            Assert.Equal("b", nameOf(await repository.GetById(IdOf(entities[1]))));
        }

        [Fact]
        public async Task GetById_NullForAnotherMemberAndForAMissingId()
        {
            var member = NewMember();
            string id = IdOf(await repository.Create(New(member, "owned")));

            Assert.Equal("owned", nameOf(await repository.GetById(id, member)));
            Assert.Null(await repository.GetById(id, NewMember()));
            Assert.Null(await repository.GetById(ObjectId.GenerateNewId().ToString()));
        }

        [Fact]
        public async Task GetPaged_CountsTheMemberAndTheMatches_NewestFirst_FromSkip()
        {
            var member = NewMember();
            await repository.CreateMulti(new List<T>
            {
                New(member, "january", new DateTime(2026, 1, 1), 1),
                New(member, "undated", null, 1),
                New(member, "march", new DateTime(2026, 3, 1), 1),
                New(member, "other status", new DateTime(2026, 2, 1), 2),
                New(NewMember(), "other member", new DateTime(2026, 4, 1), 1),
            });

            List<T> all = repository.GetPaged(MemberWithStatus(member, 1), member, 0, 10, out int total, out int filtered);
            List<T> page = repository.GetPaged(MemberWithStatus(member, 1), member, 1, 1, out total, out filtered);

            Assert.Equal((4, 3), (total, filtered));
            Assert.Equal(new[] { "march", "january", "undated" }, all.Select(nameOf));
            Assert.Equal(new[] { "january" }, page.Select(nameOf));
        }

        [Fact]
        public async Task Update_ReplacesTheWholeDocument_AnUnknownIdChangesNothing()
        {
            var member = NewMember();
            string id = IdOf(await repository.Create(New(member, "old", new DateTime(2026, 1, 1))));
            var unknownId = ObjectId.GenerateNewId().ToString();

            await repository.Update(id, New(member, "new", id: id));
            await repository.Update(unknownId, New(member, "unknown", id: unknownId));

            T replaced = await repository.GetById(id);
            Assert.Equal("new", nameOf(replaced));
            Assert.Null(((dynamic)replaced).CreatedDate);
            Assert.Null(await repository.GetById(unknownId));
        }

        [Fact]
        public async Task Delete_TrueWhenRemoved_FalseWhenNotThere()
        {
            string id = IdOf(await repository.Create(New(NewMember(), "gone")));

            Assert.True(await repository.Delete(id));
            Assert.Null(await repository.GetById(id));
            Assert.False(await repository.Delete(id));
        }

        [Fact]
        public async Task GetAll_ReturnsEveryStoredDocument()
        {
            var entities = new List<T> { New(NewMember(), "a"), New(NewMember(), "b") };
            await repository.CreateMulti(entities);

            List<T> all = await repository.GetAll();

            Assert.All(entities, e => Assert.Contains(IdOf(e), all.Select(IdOf)));
        }

        [Fact]
        public async Task StoredElementNames_AreCamelCase()
        {
            T created = await repository.Create(New(NewMember(), "camel", DateTime.UtcNow));

            var stored = await new MongoDbContext().Artikel.Database.GetCollection<BsonDocument>(collectionName)
                .Find(new BsonDocument("_id", ObjectId.Parse(IdOf(created)))).SingleAsync();

            Assert.Contains("memberID", stored.Names);
            Assert.Contains("createdDate", stored.Names);
            Assert.DoesNotContain(stored.Names, n => char.IsUpper(n[0]));
        }

        private static int NewMember() => Interlocked.Increment(ref lastMemberId);

        private static string IdOf(T entity) => ((dynamic)entity).Id;
    }

    public class ArtikelRepositoryTests : RepositoryTests<Artikel>
    {
        public ArtikelRepositoryTests() : base(new ArtikelRepository(), "artikel", a => a.Judul)
        {
        }

        protected override Artikel New(int memberId, string name, DateTime? createdDate = null, int statusId = 0, string id = null) =>
            new Artikel { Id = id, MemberID = memberId, Judul = name, CreatedDate = createdDate, StatusId = statusId };

        protected override Expression<Func<Artikel, bool>> MemberWithStatus(int memberId, int statusId) =>
            a => a.MemberID == memberId && a.StatusId == statusId;
    }

    public class DisplayPaketRepositoryTests : RepositoryTests<DisplayPaket>
    {
        public DisplayPaketRepositoryTests() : base(new DisplayPaketRepository(), "display_paket", p => p.NamaPaket)
        {
        }

        protected override DisplayPaket New(int memberId, string name, DateTime? createdDate = null, int statusId = 0, string id = null) =>
            new DisplayPaket { Id = id, MemberID = memberId, NamaPaket = name, CreatedDate = createdDate, StatusId = statusId };

        protected override Expression<Func<DisplayPaket, bool>> MemberWithStatus(int memberId, int statusId) =>
            p => p.MemberID == memberId && p.StatusId == statusId;
    }
}
