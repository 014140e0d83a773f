/*
 * Runs ShardStrategyRepository over EF Core against SQLite files from SqliteDatabases, covering
 * inserts, reads, updates, deletes, ordering, paging, ChangeFactory and the async methods. Results
 * are read back through new repositories. That shows what was written to the file, not what one
 * repository has in memory.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BrabeRio.CSDataBase.Tests
{
    public class RelationalRepositoryTests
    {
        private readonly SqliteDatabases _databases = new SqliteDatabases();

        [Fact]
        public void InsertGetUpdateDelete()
        {
            // Uses the default database key telvodex_account_0.
            var repository = _databases.MemberRepository();
            var ann = repository.Insert(new Member { Name = "Ann", Age = 30 });
            repository.Insert(new[] { new Member { Name = "Bob", Age = 40 }, new Member { Name = "Cid", Age = 50 } });

            // SQLite assigns the key on insert and it is copied back onto the returned entity.
            Assert.True(ann.Id > 0);
            Assert.Equal(40, repository.Get(m => m.Name == "Bob").Age);
            Assert.Equal(2, repository.Count(m => m.Age >= 40));
            Assert.True(repository.IsExists(m => m.Name == "Cid"));

            ann.Age = 31;
            Assert.Equal(1, repository.Update(ann));
            var other = _databases.MemberRepository();
            var bob = other.Get(m => m.Name == "Bob");
            bob.Age = 41;
            Assert.Equal(1, other.Update(bob));
            var cid = other.Get(m => m.Name == "Cid");
            cid.Age = 51;
            // UpdateNoChange leaves the change pending, so the next read still sees 50 until
            // Repository.SaveNow writes it.
            other.UpdateNoChange(cid);
            Assert.Equal(50, other.Get(m => m.Name == "Cid").Age);
            other.Repository.SaveNow();

            // A new repository sees all three saved ages, 31, 41 and 51.
            Assert.Equal(new[] { 31, 41, 51 }, _databases.MemberRepository().GetListOrderByAsc(m => true, m => m.Age).Select(m => m.Age));
            Assert.Equal(1, repository.DeleteByKey(ann.Id));
            Assert.False(repository.IsExists(m => m.Id == ann.Id));
        }

        [Fact]
        public async Task ListsAndPages()
        {
            var repository = _databases.MemberRepository();
            // Name is "m" plus i % 3, so ages 1 to 8 get m1, m2, m0, m1, m2, m0, m1, m2.
            repository.Insert(Enumerable.Range(1, 8).Select(i => new Member { Name = "m" + (i % 3), Age = i }).ToList());

            Assert.Equal(8, repository.GetList(m => true).Count);
            Assert.Equal(new[] { 8, 7, 6 }, repository.GetListOrderByDesc(m => m.Age > 5, m => m.Age).Select(m => m.Age));
            // The object array sorts by Name, then Age: m0 gives 3, 6; m1 gives 1, 4, 7; m2 gives
            // 2, 5, 8.
            Assert.Equal(new[] { 3, 6, 1, 4, 7, 2, 5, 8 }, repository.GetList(m => true, m => new object[] { m.Name, m.Age }).Select(m => m.Age));
            // Negating Age makes the second key descending within each name: m0 gives 6, 3; m1
            // gives 7, 4, 1; m2 gives 8, 5, 2.
            Assert.Equal(new[] { 6, 3, 7, 4, 1, 8, 5, 2 }, (await repository.GetListAsync(m => true, m => new object[] { m.Name, -m.Age })).Select(m => m.Age));

            // The returned PageIndex 2 and PageSize 3 show the order here is size, then index.
            // Pages count from 1, so page 2 of ages 1 to 8 holds 4, 5, 6.
            var page = await repository.GetPagedListAsync(m => true, 3, 2, m => m.Age);
            Assert.Equal((2, 3, 8), (page.PageIndex, page.PageSize, page.TotalCount));
            Assert.Equal(new[] { 4, 5, 6 }, page.Items.Select(m => m.Age));
            var descending = await repository.GetPagedListDescAsync(m => true, 3, 2, m => m.Age);
            // Descending order runs 8 to 1, so page 2 of size 3 holds 5, 4, 3.
            Assert.Equal(new[] { 5, 4, 3 }, descending.Items.Select(m => m.Age));
        }

        [Fact]
        public void ChangeFactoryGivesAnotherEntityOnTheSameDatabase()
        {
            var repository = _databases.MemberRepository("telvodex_account_2");
            // ChangeFactory moves to the ShardedMember entity and keeps the database key
            // telvodex_account_2, which the new repository below confirms by finding Dee there.
            var sharded = repository.ChangeFactory<ShardedMember, TestDb>();

            sharded.InsertNow(new ShardedMember { Name = "Dee" }, true);

            Assert.Equal(1, _databases.MemberRepository("telvodex_account_2").ChangeFactory<ShardedMember, TestDb>().Count(m => m.Name == "Dee"));
        }

        [Fact]
        public async Task AsyncTwins()
        {
            var repository = _databases.MemberRepository();
            var ann = await repository.InsertAsync(new Member { Name = "Ann", Age = 30 });
            await repository.InsertAsync(new[] { new Member { Name = "Bob", Age = 40 }, new Member { Name = "Cid", Age = 50 } });

            Assert.Equal(30, (await repository.GetAsync(m => m.Id == ann.Id)).Age);
            Assert.Equal(2, await repository.CountAsync(m => m.Age >= 40));
            Assert.True(await repository.IsExistsAsync(m => m.Name == "Bob"));
            Assert.Equal(3, (await repository.GetListAsync(m => true)).Count);
            Assert.Equal("Ann", (await repository.GetListOrderByAscAsync(m => true, m => m.Age)).First().Name);
            Assert.Equal("Cid", (await repository.GetListOrderByDescAsync(m => true, m => m.Age)).First().Name);

            var other = _databases.MemberRepository();
            var bob = await other.GetAsync(m => m.Name == "Bob");
            bob.Age = 41;
            Assert.Equal(1, await other.UpdateAsync(bob));
            var all = await other.GetListAsync(m => true);
            foreach (var member in all)
                member.Age++;
            // UpdateAsync on a list loaded by another repository saves all three rows: Ann 31, Bob
            // 42, Cid 51. After Ann is deleted, 42 and 51 remain.
            Assert.Equal(3, await _databases.MemberRepository().UpdateAsync(all));
            Assert.Equal(1, await repository.DeleteByKeyAsync(ann.Id));
            Assert.Equal(new[] { 42, 51 }, _databases.MemberRepository().GetListOrderByAsc(m => true, m => m.Age).Select(m => m.Age));
        }
    }
}
