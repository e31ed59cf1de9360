using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Models;
using Zenrilin.Specification;
using System.Collections.Generic;
using Zenrilin.DataProviders;

namespace Zenrilin.Controllers;

public class RequestVerifier
{
    /// <summary>
    /// Ensures the query specification contains mandatory primary key columns in the "where" clause.
    /// This is to ensure only single rows can be modified or deleted in a transaction.
    /// </summary>
    /// <param name="querySpec">Query specification to verify.</param>
    /// <param name="primaryKeyValues">Supplied primary key column names and their values, extracted from the "where" condition of the query specification.</param>
    /// <exception cref="ApplicationException"></exception>
    public static void VerifyPrimaryKeysSupplied(Query querySpec, ColumnAndValue[] primaryKeyValues)
    {
        // The default string comparer is case-sensitive, so supplied column names must match the
        // key names exactly; duplicate entries collapse into one.
        var suppliedKeyColumns = new HashSet<string>(primaryKeyValues.Select(kv => kv.Column));
        // Only the first table of the query is checked; an empty table list throws here.
        var table = querySpec.QueryBuilderData.Tables[0];

        if (table.PrimaryKeyColumns.Items.Count == 0)
        {
            throw new ApplicationException("Error: No primary key is defined for table \"" + table.Name + "\".");
        }

        foreach (var pkc in table.PrimaryKeyColumns.Items)
        {
            if (!suppliedKeyColumns.Contains(pkc))
            {
                throw new ApplicationException("Error: Primary key \"" + pkc + "\" not supplied.");
            }
        }

        // Every supplied value is checked, not only key columns; only strings are tested for
        // emptiness, so a whitespace string or a numeric zero passes.
        foreach(var item in primaryKeyValues)
        {
            if (item.Value == null)
            {
                throw new ApplicationException("Error: Null value supplied for primary key.");
            }
            else if (item.Value is string s)
            {
                if (string.IsNullOrEmpty(s))
                {
                    throw new ApplicationException("Error: Empty value supplied for primary key.");
                }
            }
        }
    }

    public static void VerifyQueryParametersSupplied(Query querySpec, List<ParameterValue> parameterValues)
    {
        if (querySpec.Parameters.Count == 0)
        {
            // With no declared parameters, parameterValues is never read and may be null.
            return;
        }

        var suppliedParameters = new HashSet<string>(parameterValues.Select(pv => pv.Name));

        foreach (var item in querySpec.Parameters)
        {
            if (!suppliedParameters.Contains(item.Name))
            {
                throw new ApplicationException("Not all query parameters supplied.");
            }
        }
    }
}
