/*
 * Carries the outcome of one SQL statement: rows affected, any query result and the statement
 * type.
 */
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
	public class SqlResult
	{
		public int RowsAffected { get; set; }
		public QueryResult QueryResult { get; set; }
		public string StatementType { get; set; }
	}
}
