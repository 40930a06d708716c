/*
 * Pairs a document with an optional filter; Insert upserts items that have a filter and plainly
 * inserts items that don't.
 */
using System;
using System.Linq.Expressions;

namespace TORDEVAN
{
    public class NoSqlData<T>
    {
        public Expression<Func<T, bool>> filter {
            get;
            set;
        }

        public T item {
            get;
            set;
        }
    }
}
