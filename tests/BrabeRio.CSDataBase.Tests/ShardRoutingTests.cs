/*
 * Checks that ExecuteByShardStrategyDBIdentity turns an identity and a strategy type into a
 * database key and runs the action against a repository bound to that key. The default database
 * stays empty. It also covers a DbConnectionFunc that replaces the strategy's naming, a strategy
 * type that is refused, and a sharded entity that refuses calls until a shard is chosen.
 */
using System;
using System.Threading.Tasks;
using BrabeRio.CSDataBase.BaseEntities;
using BrabeRio.CSDataBase.Repositories;
using Xunit;

namespace BrabeRio.CSDataBase.Tests
{
    public class ShardRoutingTests
    {
        private readonly SqliteDatabases _databases = new SqliteDatabases();

        [Theory]
        [InlineData(1234, ShardStrategyTypeEnum.FromMemberId, "telvodex_account_4")]
        [InlineData("abc", ShardStrategyTypeEnum.FromLoginCode, "telvodex_account_6")]
        [InlineData("archive_db", ShardStrategyTypeEnum.FromDbName, "archive_db")]
        [InlineData("861234567890123", ShardStrategyTypeEnum.FromIemi2, "vision_ad_4")]
        [InlineData(5, ShardStrategyTypeEnum.AdIndex, "vision_ad_5")]
        public void WritesLandInTheShardDatabase(object identity, ShardStrategyTypeEnum type, string dbKey)
        {
            var repository = _databases.MemberRepository();

            // The action's return value, the new Id, comes back from the execute call.
            var id = repository.ExecuteByShardStrategyDBIdentity(identity, type, r => r.Insert(new Member { Name = "Ann" }).Id);

            // Only the shard's file has members, so nothing was written to the default
            // telvodex_account_0.
            Assert.Equal(new[] { dbKey }, _databases.KeysWithMembers());
            Assert.Equal("Ann", _databases.MemberRepository(dbKey).Get(m => m.Id == id).Name);
        }

        [Fact]
        public void OtherStrategyTypesAreRefused()
        {
            var repository = _databases.MemberRepository();

            // FromEmail is an enum member this repository does not route, and asking for it throws
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => repository.ExecuteByShardStrategyDBIdentity("a@b.c", ShardStrategyTypeEnum.FromEmail, r => { }));
        }

        private class FixedDatabaseRepository : ShardStrategyRepository<Member, TestDb>
        {
            public FixedDatabaseRepository(SqliteDatabases databases)
                : base(new BrabeRio.Core.Database.EFCoreRepository<Member, TestDb>(databases.Open, "telvodex_account_0"), new HashShardStrategy())
            {
                // Receives the identity and the type and returns the key, e.g. 1234 with
                // FromMemberId gives fixed_FromMemberId_1234.
                DbConnectionFunc = (identity, type) => $"fixed_{type}_{identity}";
            }
        }

        [Fact]
        public void DbConnectionFuncWinsOverTheStrategy()
        {
            new FixedDatabaseRepository(_databases).ExecuteByShardStrategyDBIdentity(1234, ShardStrategyTypeEnum.FromMemberId, r => r.Insert(new Member { Name = "Ann" }));

            Assert.Equal(new[] { "fixed_FromMemberId_1234" }, _databases.KeysWithMembers());
        }

        [Fact]
        public async Task ShardedEntityRefusesCallsUntilAShardIsChosen()
        {
            var repository = new TestCacheRepository<ShardedMember>(_databases, Redis.NewMemoryCache(), "ShardRouting");

            // ShardedMember carries DbShardStrategyIdentity, so plain calls throw Exception, sync
            // or async, until a shard is chosen.
            Assert.Throws<Exception>(() => repository.Insert(new ShardedMember { Name = "Ann" }));
            Assert.Throws<Exception>(() => repository.Count(m => true));
            await Assert.ThrowsAsync<Exception>(() => repository.InsertAsync(new ShardedMember { Name = "Ann" }));
            await Assert.ThrowsAsync<Exception>(() => repository.CountAsync(m => true));

            repository.ExecuteByShardStrategyDBIdentity(1234, ShardStrategyTypeEnum.FromMemberId, r => r.Insert(new ShardedMember { Name = "Ann" }));
            // Count finds Ann here, so the shard chosen by the execute call stays in effect on
            // this instance.
            Assert.Equal(1, repository.Count(m => m.Name == "Ann"));
        }
    }
}
