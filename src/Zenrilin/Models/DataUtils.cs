/*
 * Supports query data: it finds a table's identity column and loads the allowed-value lists for
 * sheet fields. GetAvailableValues walks the values, calls FetchAvailableValues for each one that
 * has AvailableValues settings, and keeps only the non-null results. FetchAvailableValues uses the
 * first source that is set: a configured table, then a stored query, then the existing values of
 * the sheet query's own table.
 */
using Zenrilin.DataProviders;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
  public class DataUtils
  {
    /// <summary>
    /// Returns the name of the first column flagged as identity, or null when no column is.
    /// </summary>
    public static string GetIdentityColumnName(DatabaseTable table)
    {
      for (int iField = 0; iField < table.Columns.Length; iField++)
      {
        if (table.Columns[iField].IsIdentity)
        {
          return table.Columns[iField].Name;
        }
      }
      return null;
    }

    public static async Task<List<Zenrilin.Controllers.AvailableValuesResult>> GetAvailableValues(
      IStorage storage, string appId, Sheet sheetSpec, Connection connectionSpec)
    {
      // Passes the sheet's columns as the values and the sheet's query name, which is used for the
      // existing-values case.
      return await DataUtils.GetAvailableValues(storage, appId, sheetSpec.Columns, connectionSpec, sheetSpec.QueryName);
    }
    public static async Task<List<Zenrilin.Controllers.AvailableValuesResult>> GetAvailableValues(
      IStorage storage, string appId, List<Value> values,
      Connection connectionSpec, string queryName)
    {
      var availableValuesResults = new List<Zenrilin.Controllers.AvailableValuesResult>();

      for (int column = 0; column < values.Count; ++column)
      {
        // Values without settings are skipped and null results are left out. The returned list can
        // therefore be shorter than values and must be matched by FieldId, not by position.
        if (values[column].AvailableValues != null)
        {
          var availableValuesResult = await FetchAvailableValues(
            storage, appId, values[column], connectionSpec, queryName);

          if (availableValuesResult != null)
          {
            availableValuesResults.Add(availableValuesResult);
          }
        }
      }
      return availableValuesResults;
    }

    public static async Task<Zenrilin.Controllers.AvailableValuesResult> FetchAvailableValues(
      IStorage storage, string appId,
      Value value, Connection connectionSpec, string queryName)
    {
      var av = value.AvailableValues;
      if (av == null)
        return null;

      if (av.AvailableValuesTable != null)
      {
        var queryResult = await QueryExecutor.GetAvailableValues(connectionSpec, av.AvailableValuesTable, 10000);
        return new Zenrilin.Controllers.AvailableValuesResult { FieldId = value.Id, QueryResult = queryResult };
      }
      else if (av.AvailableValuesQuery != null)
      {
        var availableValuesQuery = await storage.GetQuery(appId, av.AvailableValuesQuery.QueryName);
        // A query that takes parameters is not run here. The result only sets
        // ParameterValuesNeeded so the caller can ask for them.
        if (availableValuesQuery.Parameters == null || availableValuesQuery.Parameters.Count == 0)
        {
          var queryResult = await QueryExecutor.ReadValues(connectionSpec, availableValuesQuery, null, 10000);
          return new Zenrilin.Controllers.AvailableValuesResult { FieldId = value.Id, QueryResult = queryResult };
        }
        else
        {
          return new Zenrilin.Controllers.AvailableValuesResult { FieldId = value.Id, ParameterValuesNeeded = true };
        }
      }
      else if (av.OfferExistingValues)
      {
        // Existing values come from the first table in the sheet query's builder data. The field
        // is found by comparing ValueField with field aliases, and its real column name is used
        // for the lookup.
        DatabaseTable table = (await storage.GetQuery(appId, queryName)).QueryBuilderData.Tables[0];

        string fieldAlias = value.ValueField;
        var valueField = table.Fields.Find(f => f.Alias == fieldAlias);
        if (valueField == null)
        {
          // Returns null when no field has that alias, so the value gets no list.
          return null;
        }
        AvailableValuesTable avTable = new AvailableValuesTable
        {
          Schema = table.Schema,
          Table = table.Name,
          ValueField = valueField.Name
        };

        var queryResult = await QueryExecutor.GetAvailableValues(connectionSpec, avTable, 10000);
        return new Zenrilin.Controllers.AvailableValuesResult { FieldId = value.Id, QueryResult = queryResult };
      }
      else
      {
        return null;
      }
    }
  }
}
