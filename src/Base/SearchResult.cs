using System;
using System.Collections;
using System.Collections.Generic;

namespace ZenteRa.Lib.Base
{
    /// <summary>
    /// Представляет результат выполнения запроса для поиска.
    /// </summary>
    public class SearchResult<T>
    {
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
