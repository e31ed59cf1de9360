/*
 * Resolves field names used in formulas. FieldResolver returns types and current values read from
 * an IRowSource, while JSFieldResolver returns types taken from Field metadata and, as values,
 * expression text that indexes a record array. Both look up a field's position first in a
 * dictionary keyed by lower-cased name.
 */
using System;
using System.Collections.Generic;
using FormulaParser;
using Zenrilin.Models.Formula;
using Zenrilin.Models;
using Zenrilin.Models.Formula.Functions;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    internal class FieldResolver : Resolver
    {
        /// <summary>
        /// Keys must be lower-cased invariantly, since GetOrdinal lowers the identifier before
        /// lookup; the constructor replaces this initial empty dictionary.
        /// </summary>
        private Dictionary<string, int> ordinalDict = new Dictionary<string, int>();

        private readonly IRowSource dataRow;

        public FieldResolver(IRowSource dataRow, Dictionary<string, int> ordinalDict, bool convertDatesToString)
        {
            this.dataRow = dataRow;
            this.ordinalDict = ordinalDict;
            this.convertDatesToString = convertDatesToString;
        }

        /// <summary>
        /// Falls back to the row source's own lookup for names missing from the dictionary,
        /// converting its IndexOutOfRangeException into a ParserException.
        /// </summary>
        private int GetOrdinal(string identifier)
        {
            string lowerInvariant = identifier.ToLowerInvariant();
            if (ordinalDict.ContainsKey(lowerInvariant))
            {
                return ordinalDict[lowerInvariant];
            }

            try
            {
                return dataRow.GetOrdinal(identifier);
            }
            catch (IndexOutOfRangeException)
            {
                throw new ParserException(String.Format("Error in formula: Field {0} not found", identifier));
            }
        }

        public override string GetCaseSensitiveName(string identifier)
        {
            return dataRow.GetCaseSensitiveName(identifier);
        }

        public override Type GetIdentifierType(string identifier)
        {
            int ordinal = GetOrdinal(identifier);
            Type type = dataRow.GetFieldType(ordinal);
            // Decimal columns are reported to the parser as double.
            if (type == typeof(decimal)) type = typeof(double);
            return type;
        }

        public override object GetIdentifierValue(string identifier)
        {
            int ordinal = GetOrdinal(identifier);
            // The raw value goes through ConvertToSupportedTypeOrNull, with convertDatesToString
            // passed along to control how dates are returned.
            return dataRow.GetValue(ordinal).ConvertToSupportedTypeOrNull(convertDatesToString);
        }
        private readonly bool convertDatesToString;
    }

    internal class JSFieldResolver : Resolver
    {
        private readonly List<Field> fields;
        private Dictionary<string, int> ordinalDict = new Dictionary<string, int>();

        public JSFieldResolver(List<Field> fields, Dictionary<string, int> ordinalDict, FormulaFlavor flavor)
        {
            this.fields = fields;
            this.ordinalDict = ordinalDict;
            this.flavor = flavor;
        }
        FormulaFlavor flavor;

        /// <summary>
        /// Unlike FieldResolver there is no fallback: any name missing from the dictionary throws
        /// ParserException.
        /// </summary>
        private int GetOrdinal(string identifier)
        {
            string lowerInvariant = identifier.ToLowerInvariant();
            if (ordinalDict.ContainsKey(lowerInvariant))
            {
                return ordinalDict[lowerInvariant];
            }

            throw new ParserException(String.Format("Error in formula: Field {0} not found", identifier));
        }

        public override string GetCaseSensitiveName(string identifier)
        {
            int ordinal = GetOrdinal(identifier);
            return fields[ordinal].FieldName;
        }

        public override Type GetIdentifierType(string identifier)
        {
            int ordinal = GetOrdinal(identifier);
            // Date and DateTime both give DateTime; DateTimeTZ, Unknown and any other type give
            // object.
            switch (fields[ordinal].DataType)
            {
                case DataType.Bool:
                    return typeof(bool);
                case DataType.Date:
                case DataType.DateTime:
                    return typeof(DateTime);
                case DataType.Integer:
                    return typeof(int);
                case DataType.Real:
                    return typeof(double);
                case DataType.Text:
                    return typeof(string);
                default:
                    return typeof(object);
            }
        }

        public override object GetIdentifierValue(string identifier)
        {
            int ordinal = GetOrdinal(identifier);
            // For ordinal 2 the Sheet flavor yields "record[2].rawValue", any other flavor
            // "record[2]".
            if ( flavor == FormulaFlavor.Sheet )
            return string.Format("record[{0}].rawValue", ordinal);
            else 
            return string.Format("record[{0}]", ordinal);
        }
    }
}
