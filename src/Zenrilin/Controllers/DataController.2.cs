/*
 * Plain data classes with no logic. Some pair a query, a query name or raw SQL with its parameter
 * values. Others bundle a sheet, form, report or query specification with its result rows, the
 * queries in order, field value lookups and error messages. EmbedController fills a FormPlusData
 * and serializes it into its JSON response.
 */
using Microsoft.AspNetCore.Mvc;

using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using System.Text.Json;
using System.Linq.Expressions;
using Zenrilin.Controllers;
using System.Data.Common;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;

namespace Zenrilin.Controllers
{
	public class QueryNamePlusParameters {
		public string QueryName { get; set; }
		public List<ParameterValue> ParameterValues { get; set; }
	}

	public class QueryPlusParameters {
		public Query Query { get; set; }
		public List<ParameterValue> ParameterValues { get; set; }
	}

	public class SqlPlusParameters {
		public string Sql { get; set; }
		public List<ParameterValue> ParameterValues { get; set; }
	}

	public class SheetPlusData {
		/// <summary>
		/// Each row is an array of column values in the order the query returns them.
		/// </summary>
		public List<object[]> Data { get; set; }
		public Query Query { get; set; }
		public Query[] OrderedQueries { get; set; }
		public Sheet Spec { get; set; }
		public List<AvailableValuesResult> AvailableValuesResults { get; set; }
		public List<string> Errors { get; set; }
	}

	/// <summary>
	/// Holds the looked-up values for one form or sheet field, matched to the field by FieldId.
	/// </summary>
	public class AvailableValuesResult {
		public string FieldId { get; set; }
		public QueryResult QueryResult { get; set; }
		public bool ParameterValuesNeeded { get; set; }
	}

	public class FormPlusData {
		public List<object[]> Data { get; set; }
		public Query Query { get; set; }
		public Query[] OrderedQueries { get; set; }
		public Form Spec { get; set; }
		public List<AvailableValuesResult> AvailableValuesResults { get; set; }
		public List<string> Errors { get; set; }
	}

	public class ReportPlusData {
		public List<object[]> Data { get; set; }
		public Query Query { get; set; }
		public Query[] OrderedQueries { get; set; }
		public Report Spec { get; set; }
		public List<string> Errors { get; set; }
	}

	public class QueryPlusData {
		public List<object[]> Data { get; set; }
		public Query Query { get; set; }
		public Query[] OrderedQueries { get; set; }
	}
}
