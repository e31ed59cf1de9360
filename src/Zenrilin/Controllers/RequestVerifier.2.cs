using System;
using System.Collections.Generic;
using System.Linq;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Controllers
{
	/// <summary>
	/// Static checks run before a keyed or parameterised query; each throws ApplicationException on
	/// the first problem found, so callers see one failure at a time.
	/// </summary>
	public class RequestVerifier
	{
		/// <summary>
		/// Key columns come only from the first table in the query builder data; extra supplied
		/// keys that are not primary keys are not rejected.
		/// </summary>
		public static void VerifyPrimaryKeysSupplied( Zenrilin.Specification.Query querySpec, ColumnAndValue[] primaryKeyValues )
		{
			// Build a set of the supplied key columns...
			HashSet<string> keyCols = new HashSet<string>( primaryKeyValues.Select( kv => kv.Column ) );

			// Verify that all primary keys have been supplied...
			foreach ( string pkc in querySpec.QueryBuilderData.Tables[ 0 ].PrimaryKeyColumns.Items )
			{
				if ( !keyCols.Contains( pkc ) )
				{
					throw new ApplicationException( "Error: Primary key \"" + pkc + "\" not supplied." );
				}
			}

			// Verify that there are no null or empty primary keys supplied...
			foreach ( ColumnAndValue kv in primaryKeyValues )
			{
				// Runs after the presence check, so a missing key is reported before a null one.
				if ( kv.Value == null )
				{
					throw new ApplicationException( "Error: Null value supplied for primary key." );
				}
				string s = kv.Value as string;
				// Only string values can be empty; non-string values such as 0 pass this check.
				if ( s != null && string.IsNullOrEmpty( s ) )
				{
					throw new ApplicationException( "Error: Empty value supplied for primary key." );
				}
			}
		}

		/// <summary>
		/// Parameter names are matched by exact, case-sensitive string comparison, and supplied
		/// values are not checked for null.
		/// </summary>
		public static void VerifyQueryParametersSupplied( Zenrilin.Specification.Query querySpec, List<ParameterValue> parameterValues )
		{
			// In the rare case of a query with no parameters, we don't need to do any checking...
			if ( querySpec.Parameters.Count == 0 )
			{
				return;
			}

			// Build a set of the supplied parameters...
			HashSet<string> suppliedParameterNames = new HashSet<string>( parameterValues.Select( pv => pv.Name ) );

			// Verify that all parameters have been supplied...
			foreach ( QueryParameter qp in querySpec.Parameters )
			{
				if ( !suppliedParameterNames.Contains( qp.Name ) )
				{
					throw new ApplicationException( "Not all query parameters supplied." );
				}
			}
		}
	}
}
