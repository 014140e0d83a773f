using System;
using System.Text;
using BrabeRio.CSDataBase.Common;
using BrabeRio.CSDataBase.Interface;

namespace BrabeRio.CSDataBase
{
    /// <summary>
    /// 采用hash的分库策略
    /// </summary>
    public class HashShardStrategy : IShardStrategy
    {
        /// <summary>
        /// Modulus of every shard number computed here.
        /// </summary>
        private int ShardBase = 10;
        /// <summary>
        /// 采用hash的方式进行简单分库,注意这个只能和分库注解的一起使用，因为表名直接用拼接的方式实现
        /// </summary>
        /// <param name="shardObject"></param>
        /// <returns></returns>
        public string GetDbShardNo(object shardObject) {
            // A null key yields a null shard number rather than throwing.
            if (shardObject == null) return default;
            var str = shardObject.ToString();
            // The hash is made non-negative before the modulus, so the result is "0" to "9" in the
            // normal case.
            return (GetHashCode(str) % ShardBase).ToString();
        }



        /// <summary>
        /// 散表表名：tableName + "_" + 分库号
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="shardObject"></param>
        /// <returns></returns>
        public string GetTableShardNo(string tableName, object shardObject)
        {
            return $"{tableName}_{GetDbShardNo(shardObject)}";
        }

        /// <summary>
        /// 按年分区表名：散表表名 + "_" + partitionObject (DateTime) 的年份 yyyy
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="shardObject"></param>
        /// <param name="partitionObject"></param>
        /// <returns></returns>
        public string GetTablePartitionNo(string tableName, object shardObject, object partitionObject)
        {
            return $"{GetTableShardNo(tableName, shardObject)}_{(DateTime)partitionObject:yyyy}";
        }

        /// <summary>
        /// 获取hashCode
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public int GetHashCode(string str)
        {
            // Both running hashes start from the same seed; the input is then split between them,
            // alternating byte by byte.
            int hash1 = (5381 << 16) + 5381;
            int hash2 = hash1;
            // Leading and trailing whitespace is trimmed first, so " a" and "a" land on the same
            // shard.
            byte[] srcBytes = Encoding.UTF8.GetBytes(str.Trim());
            int i = 0, n = srcBytes.Length;
            // Consumes bytes two at a time while two or more remain; for 5 bytes the loop runs
            // twice and the tail step takes the last byte.
            while (n >= 2)
            {

                hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ srcBytes[i];
                hash2 = ((hash2 << 5) + hash2 + (hash2 >> 27)) ^ srcBytes[i + 1];

                i += 2; n -= 2;
            }
            // With an odd byte count the leftover byte goes into hash1 only.
            if (n > 0)
            {
                hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ srcBytes[i];
            }
            // Math.Abs throws OverflowException if the combined value wraps to int.MinValue.
            return Math.Abs(hash1 + (hash2 * 1566083941));
        }

        /// <summary>
        /// 获取登录账号数据库编码
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public string GetLoginCodeShardNo(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                // Empty or null codes are rejected because they cannot be routed to an account
                // database.
                throw new Exception("不支持code为空");
            }
            var bytes = CryptHelper.Md5Bytes(code);
            // Uses the last four bytes of the MD5 digest as an unsigned number, so the remainder
            // is always 0 to 9.
            uint num = BitConverter.ToUInt32(bytes, bytes.Length - 4);
            return $"telvodex_account_{num % ShardBase}";
        }

        /// <summary>
        /// 获取会员编号
        /// </summary>
        /// <param name="shardObject"></param>
        /// <returns></returns>
        public string GetMemberIdShardNo(object shardObject)
        {
            // Convert.ToInt32 keeps a negative id's sign, so a negative member id gives a negative
            // suffix.
            return $"telvodex_account_{Convert.ToInt32(shardObject) % ShardBase}";
        }
        /// <summary>
        /// 获取视界广告数据库编号
        /// </summary>
        /// <param name="shardObject"></param>
        /// <returns></returns>
        public string GetVisionAdImei2(object shardObject)
        {
            // Uses the same hash as GetDbShardNo, so a key maps to the same suffix here as there.
            return $"vision_ad_{GetHashCode(shardObject.ToString()) % ShardBase}";
        }
        /// <summary>
        /// 获取视界广告数据库名
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public  string GetVisionAdDataBaseByIndex(object index)
        {
            return $"vision_ad_{index}";
        }
        /// <summary>
        /// 获取会员号数据库
        /// </summary>
        /// <param name="shardObject"></param>
        /// <returns></returns>
        public string GetMemberNumberShardNo(object shardObject)
        {
            // A negative number gives a negative suffix, as in GetMemberIdShardNo.
            return $"vision_ad_{Convert.ToInt64(shardObject) % ShardBase}";
        }
    }
}
