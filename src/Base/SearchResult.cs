/*
 * Holds one page of search results together with the total number of matches and two timings: one
 * for the database work and one for the whole server call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZenteRa.Lib.Base
{
    /// <summary>
    /// Представляет результат выполнения запроса для поиска.
    /// </summary>
    public class SearchResult<T>
    {
        public SearchResult(IEnumerable<T> items, uint totalCount, TimeSpan searchTimeDB, TimeSpan searchTimeServer)
        {
            Items = items;
            // Counts the items once, at construction. Count is the size of this page, while
            // TotalCount covers all matches across pages.
            Count = (uint)items.Count();
            TotalCount = totalCount;
            SearchTimeDB = searchTimeDB;
            SearchTimeServer = searchTimeServer;
        }

        public uint Count {
            get;
        }

        public uint TotalCount {
            get;
        }

        public TimeSpan SearchTimeDB {
            get;
        }

        public TimeSpan SearchTimeServer {
            get;
        }

        public IEnumerable<T> Items {
            get;
        }
    }
}
