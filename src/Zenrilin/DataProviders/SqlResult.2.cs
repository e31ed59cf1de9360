/*
 * Holds the outcome of one executed SQL statement: the affected row count, any query result and
 * the statement type.
 */
using System.Data;
using Zenrilin.DataProviders;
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
