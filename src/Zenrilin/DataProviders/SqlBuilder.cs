/*
 * Turns the query builder's design into one SELECT statement in the provider's dialect. BuildSql
 * first checks that there is a table and that the join conditions link all tables together. It
 * then writes the select list, a from clause with one join per later table, and the where clause.
 * Criteria form a tree: Compound walks the compound criteria, Leaf writes each single criterion,
 * and Literal and Pattern make its values. Identifiers, functions, parameters, dates and boolean
 * forms all come from the provider, so the same design gives each database its own SQL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// Builds a query's SELECT from the query builder's design: the first table and the tables
    /// joined to it, the selected fields and the criteria, in the provider's dialect. Criterion
    /// values become the provider's literals; prompted criteria become query parameters.
    /// </summary>
    public class SqlBuilder(IDataProvider dataProvider, QueryBuilderData data)
    {
        /// <summary>
        /// Only these comparisons may link two join columns; any other operator text makes BuildSql
        /// throw instead of being copied into the SQL.
        /// </summary>
        private static readonly HashSet<string> JoinOperators = ["=", "<>", "<", ">", "<=", ">="];

        public string BuildSql()
        {
            // The pattern fails for a null list as well as an empty one, so both throw.
            if (data.Tables is not { Count: > 0 })
                throw new ApplicationException("The query has no table.");
            // This must run before the join loop, because it guarantees that every table after the
            // first has at least one join condition, which the JoinConditions! below relies on.
            CheckTablesAreJoined();

            var sql = new StringBuilder("select ");
            // The selected fields come in table order, then field order within a table; when none
            // is selected the list stays empty and the select list becomes *.
            var fields = data.Tables.SelectMany(t => (t.Fields ?? []).Where(f => f.Select).Select(f => (Table: t, Field: f))).ToList();
            // Each field is written as alias.column as name, using the field's alias as the name,
            // or its column name when the alias is empty; e.g. field Total of table o with no
            // alias gives o.Total as Total, each part escaped.
            sql.Append(fields.Count == 0 ? "*" : string.Join(", ", fields.Select(f =>
                $"{Column(f.Table.Alias, f.Field.Name)} as {dataProvider.EscapeIdentifier(string.IsNullOrEmpty(f.Field.Alias) ? f.Field.Name : f.Field.Alias)}")));

            // The first table is the from table, and its JoinType is not read.
            sql.Append(" from ").Append(TableReference(data.Tables[0]));
            foreach (var table in data.Tables.Skip(1))
            {
                // Any JoinType other than the three outer kinds, the default included, gives an
                // inner join.
                sql.Append(table.JoinType switch
                {
                    JoinType.LeftOuter => " left outer join ",
                    JoinType.RightOuter => " right outer join ",
                    JoinType.FullOuter => " full outer join ",
                    _ => " inner join "
                }).Append(TableReference(table)).Append(" on ");
                // Several conditions on one table are joined with and, e.g. o.Id = l.OrderId and
                // o.Site = l.Site.
                sql.Append(string.Join(" and ", table.JoinConditions!.Select(c =>
                {
                    // An empty operator means equality.
                    string op = string.IsNullOrEmpty(c.Operator) ? "=" : c.Operator;
                    if (!JoinOperators.Contains(op))
                        throw new ApplicationException($"The join operator \"{op}\" is not supported.");
                    return $"{Column(c.Alias, c.Column)} {op} {Column(c.ForeignAlias, c.ForeignColumn)}";
                })));
            }

            // Compound answers an empty string when no leaf survives, so a missing or empty
            // criterion tree writes no where clause.
            string where = data.CompoundCriterion == null ? "" : Compound(data.CompoundCriterion);
            if (where.Length > 0)
                sql.Append(" where ").Append(where);
            return sql.ToString();
        }

        /// <summary>
        /// Every table after the first needs join conditions, and together they must join all the
        /// tables into one.
        /// </summary>
        private void CheckTablesAreJoined()
        {
            var graph = new Graph(false);
            foreach (var table in data.Tables)
            {
                // Every alias becomes a vertex, so a table that no condition mentions stays a
                // component of its own.
                graph.addVertex(table.Alias);
                // Only tables after the first must carry conditions; the first may have none,
                // since later tables point back to it. The test compares by reference.
                if (table != data.Tables[0] && table.JoinConditions is not { Count: > 0 })
                    throw new ApplicationException($"The table {table.Alias} is not joined to the others.");
                // Each condition adds an edge between the aliases on its two sides, whichever
                // table holds it.
                foreach (var condition in table.JoinConditions ?? [])
                    graph.addEdge(condition.Alias, condition.ForeignAlias, condition.Column);
            }
            // Conditions can still leave groups apart: with tables a, b, c, d, joining b to a and
            // d to c gives two components, so this throws.
            if (GraphUtils.separateComponents(graph).Count > 1)
                throw new ApplicationException("The tables of the query are not all joined.");
        }

        private string Compound(CompoundCriterion compound)
        {
            // Children are written recursively, and any child that comes out empty is dropped, so
            // it adds no stray and/or and does not count toward the parentheses.
            var parts = (compound.ChildCriteria ?? []).Select(c => c is CompoundCriterion child ? Compound(child) : Leaf(c)).Where(p => p.Length > 0).ToList();
            if (parts.Count == 0)
                return "";
            // Any joins with or; every other type joins with and.
            string joined = string.Join(compound.Type == CompoundCriterionType.Any ? " or " : " and ", parts);
            // Only a group of two or more parts gets parentheses, which keeps nesting correct: Any
            // over x and an All of y, z gives (x or (y and z)).
            return parts.Count == 1 ? joined : "(" + joined + ")";
        }

        private string Leaf(Criterion criterion)
        {
            DatabaseField field = criterion.Field ?? throw new ApplicationException("A criterion has no field.");
            // The operand is the column as alias.name, wrapped by the provider in the criterion's
            // function.
            string operand = dataProvider.GetFunctionSql(criterion.Function, Column(field.Table.Alias, field.Name));
            // A prompted criterion has exactly one value, its parameter, whatever Values holds;
            // otherwise each value becomes a literal of the field's data type.
            var values = criterion.Prompt
                ? new List<string> { dataProvider.GetParameterSql(criterion.ParameterName ?? throw new ApplicationException($"The prompted criterion on {field.Alias} has no parameter name.")) }
                : (criterion.Values ?? []).Select(v => Literal(v, field.DataType)).ToList();
            // Value(i) throws with the count needed, e.g. Between with one value fails at Value(1)
            // with needs 2 value(s).
            string Value(int i) => i < values.Count ? values[i] : throw new ApplicationException($"The criterion on {field.Alias} needs {i + 1} value(s).");

            // InList with an empty list reaches Value(0) and throws instead of writing in (). The
            // like operators take their text from Pattern, not from values.
            return criterion.Operator switch
            {
                CriterionOperator.Equals => $"{operand} = {Value(0)}",
                CriterionOperator.NotEquals => $"{operand} <> {Value(0)}",
                CriterionOperator.GreaterThan => $"{operand} > {Value(0)}",
                CriterionOperator.GreaterThanEquals => $"{operand} >= {Value(0)}",
                CriterionOperator.LessThan => $"{operand} < {Value(0)}",
                CriterionOperator.LessThanEquals => $"{operand} <= {Value(0)}",
                CriterionOperator.Between => $"{operand} between {Value(0)} and {Value(1)}",
                CriterionOperator.NotBetween => $"{operand} not between {Value(0)} and {Value(1)}",
                CriterionOperator.InList => $"{operand} in ({string.Join(", ", values.Count > 0 ? values : [Value(0)])})",
                CriterionOperator.NotInList => $"{operand} not in ({string.Join(", ", values.Count > 0 ? values : [Value(0)])})",
                CriterionOperator.StartsWith => $"{operand} like {Pattern(criterion, "", "%")}",
                CriterionOperator.NotStartsWith => $"{operand} not like {Pattern(criterion, "", "%")}",
                CriterionOperator.Contains => $"{operand} like {Pattern(criterion, "%", "%")}",
                CriterionOperator.NotContains => $"{operand} not like {Pattern(criterion, "%", "%")}",
                CriterionOperator.IsNull => $"{operand} is null",
                CriterionOperator.IsNotNull => $"{operand} is not null",
                CriterionOperator.IsEmpty => $"({operand} is null or {operand} = '')",
                CriterionOperator.IsNotEmpty => $"({operand} is not null and {operand} <> '')",
                CriterionOperator.isTrue => dataProvider.GetBooleanClauseSql(operand, true),
                CriterionOperator.IsFalse => dataProvider.GetBooleanClauseSql(operand, false),
                _ => throw new ApplicationException($"The operator {criterion.Operator} is not supported.")
            };
        }

        /// <summary>
        /// A LIKE pattern around the criterion's text, or around its parameter when it is prompted.
        /// </summary>
        private string Pattern(Criterion criterion, string before, string after)
        {
            // For a prompted criterion the pattern is built in SQL by the provider's Concat,
            // leaving out any part whose literal is '', so StartsWith concatenates the parameter
            // and the trailing % only.
            if (criterion.Prompt)
                return dataProvider.Concat(new[] { dataProvider.StringLiteral(before), dataProvider.GetParameterSql(criterion.ParameterName!), dataProvider.StringLiteral(after) }.Where(p => p != "''").ToArray());
            // Otherwise only the first value is used, as invariant-culture text. A missing value,
            // or one that is not an object value, gives empty text, so Contains then writes %%.
            string text = Convert.ToString((criterion.Values?.FirstOrDefault() as CriterionObjectValue)?.Value, CultureInfo.InvariantCulture) ?? "";
            return dataProvider.StringLiteral(before + text + after);
        }

        private string Literal(CriterionValue value, DataType dataType)
        {
            switch (value)
            {
                // A relative date is left to the provider's SQL for its offset; an absolute date
                // becomes a date literal.
                case CriterionDateValue date:
                    return date.DateType == CriterionDateType.Relative ? dataProvider.GetRelativeDateSql(date.Offset) : dataProvider.DateLiteral(date.DateTime);
                // A null value is written as the keyword null; this case is checked before the
                // bool and number cases.
                case CriterionObjectValue { Value: null }:
                    return "null";
                case CriterionObjectValue { Value: bool flag }:
                    // Whatever the provider maps the flag to is written as invariant text in lower
                    // case, e.g. True becomes true.
                    return Convert.ToString(dataProvider.ConvertBoolValue(flag), CultureInfo.InvariantCulture)!.ToLowerInvariant();
                // For Integer and Real fields the value's text is written unquoted, but only when
                // it parses as a floating-point number, e.g. 12.5 or 1e3; abc throws.
                case CriterionObjectValue objectValue when dataType is DataType.Integer or DataType.Real:
                    string number = Convert.ToString(objectValue.Value, CultureInfo.InvariantCulture)!;
                    return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                        ? number : throw new ApplicationException($"\"{number}\" is not a number.");
                // Any other object value, including a number on a non-numeric field, becomes a
                // quoted string literal.
                case CriterionObjectValue objectValue:
                    return dataProvider.StringLiteral(Convert.ToString(objectValue.Value, CultureInfo.InvariantCulture)!);
                default:
                    throw new ApplicationException("A criterion value is not supported.");
            }
        }

        /// <summary>
        /// The schema is optional: schema s, table t and alias a give s.t a, each part escaped;
        /// without a schema the result is t a.
        /// </summary>
        private string TableReference(DatabaseTable table) =>
            (string.IsNullOrEmpty(table.Schema) ? "" : dataProvider.EscapeIdentifier(table.Schema) + ".") + dataProvider.EscapeIdentifier(table.Name) + " " + dataProvider.EscapeIdentifier(table.Alias);

        private string Column(string alias, string column) => dataProvider.EscapeIdentifier(alias) + "." + dataProvider.EscapeIdentifier(column);
    }
}
