/*
 * Pins the shard names HashShardStrategy returns for fixed keys across its member id, login code,
 * member number, index, IMEI, table and partition lookups. It also checks three rules of
 * GetDbShardNo: it ignores surrounding spaces, returns null for null, and parses to 0 through 9
 * for integer keys. Finally it checks that an empty or null login code throws.
 */
using System;
using Xunit;

namespace BrabeRio.CSDataBase.Tests
{
    public class HashShardStrategyTests
    {
        private readonly HashShardStrategy _strategy = new HashShardStrategy();

        [Fact]
        public void ShardNames()
        {
            // Each expected value is the recorded output for that exact input, so editing one here
            // needs a matching change in the strategy.
            Assert.Equal("telvodex_account_4", _strategy.GetMemberIdShardNo(1234));
            Assert.Equal("telvodex_account_6", _strategy.GetLoginCodeShardNo("abc"));
            Assert.Equal("vision_ad_5", _strategy.GetMemberNumberShardNo(98765L));
            Assert.Equal("vision_ad_3", _strategy.GetVisionAdDataBaseByIndex(3));
            Assert.Equal("0", _strategy.GetDbShardNo("member-42"));
            Assert.Equal("vision_ad_4", _strategy.GetVisionAdImei2("861234567890123"));
            Assert.Equal("order_0", _strategy.GetTableShardNo("order", "member-42"));
            Assert.Equal("order_0_2024", _strategy.GetTablePartitionNo("order", "member-42", new DateTime(2024, 5, 1)));
        }

        [Fact]
        public void DbShardNoTrimsKeysAndStaysUnderTen()
        {
            Assert.Equal(_strategy.GetDbShardNo("member-42"), _strategy.GetDbShardNo("  member-42 "));
            Assert.Null(_strategy.GetDbShardNo(null));
            // Two hundred integer keys sample the spread, and int.Parse also fails the test if a
            // result is not a plain number.
            for (var key = 0; key < 200; key++)
            {
                Assert.InRange(int.Parse(_strategy.GetDbShardNo(key)), 0, 9);
            }
        }

        [Fact]
        public void EmptyLoginCodeIsRefused()
        {
            // Assert.Throws matches the exact type, so the strategy must throw Exception itself
            // and not a subclass such as ArgumentException.
            Assert.Throws<Exception>(() => _strategy.GetLoginCodeShardNo(""));
            Assert.Throws<Exception>(() => _strategy.GetLoginCodeShardNo(null));
        }
    }
}
