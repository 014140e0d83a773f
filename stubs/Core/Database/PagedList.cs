// Stand-in for the maker's BrabeRio.Core.Database paging types, which can't be had.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace BrabeRio.Core.Database
{
    /// <summary>
    /// One page of a query's results.
    /// </summary>
    public class PagedList<T>
    {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public List<T> Items { get; set; }
    }
}

namespace BrabeRio.Core.Database.Extensions
{
    public static class PagedQueryableExtensions
    {
        /// <summary>
        /// Reads page <paramref name="pageIndex"/> (counting from 1) of <paramref name="pageSize"/> items, with the total count.
        /// </summary>
        public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
        {
            return new PagedList<T>
            {
                PageIndex = pageIndex,
                PageSize = pageSize,
                TotalCount = await source.CountAsync(),
                Items = await source.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToListAsync()
            };
        }
    }
}
