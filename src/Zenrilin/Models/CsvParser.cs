/*
 * Splits CSV text into records of string fields with a character scanner, then checks that every
 * record has the same field count. Parse must run first: GetFirstRecord, FieldCount, GetRecords
 * and Validate read the list it builds, and before that they give null, zero, null or an
 * exception. Parse loops ParseRecord, which loops ParseField, which hands off to the quoted or
 * unquoted reader. All of them advance one index passed by reference and share the lineNumber
 * counter. Validate reports a mismatch through InconsistentFieldCountException, which carries a
 * BadRecord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zenrilin.Models
{
  public class CsvParser
  {
    private string csv;
    private List<string[]> records;
    /// <summary>
    /// Counts the line breaks consumed so far, including those inside quoted fields; a CRLF counts
    /// once.
    /// </summary>
    private int lineNumber;
    /// <summary>
    /// Runs parallel to records and holds the lineNumber value at the moment each kept record
    /// finished. For example, "a,b\nc,d\n" gives 1 and 2; Validate reports these numbers.
    /// </summary>
    private List<int> lineNumbers;

    public CsvParser(string csv)
    {
      this.csv = csv;
    }

    public string[] GetFirstRecord()
    {
      if (records == null || records.Count == 0)
      {
        return null;
      }
      return records[0];
    }

    /// <summary>
    /// Taken from the first record, which Validate uses as the expected width for all records.
    /// </summary>
    public int FieldCount
    {
      get
      {
        if (records == null || records.Count == 0)
        {
          return 0;
        }
        return records[0].Length;
      }
    }

    public List<string[]> GetRecords()
    {
      return records;
    }
    public List<string[]> Parse()
    {
      records = new List<string[]>();
      lineNumbers = new List<int>();
      lineNumber = 0;

      int index = 0;
      while (index < csv.Length)
      {
        string[] record = ParseRecord(csv, ref index);
        // Drops blank lines, which parse as a single empty field, so "a\n\nb" yields two records
        // while lineNumber still counts both breaks.
        if (record.Length > 0 && !(record.Length == 1 && record[0].Length == 0))
        {
          records.Add(record);
          lineNumbers.Add(lineNumber);
        }
      }
      return records;
    }

    private string[] ParseRecord(string buffer, ref int index)
    {
      List<string> fields = new List<string>();
      while (index < buffer.Length)
      {
        string field = ParseField(buffer, ref index);
        fields.Add(field);

        if (index == buffer.Length)
        {
          break;
        }

        // A comma moves on to the next field, and a CR or LF ends the record. The unquoted reader
        // stops at a line break without consuming it (it moves from the CR of a CRLF onto its LF),
        // so the break is consumed and counted once here.
        if (fields.Count > 0 && buffer[index] == ',')
        {
          ++index;
        }
        else if (buffer[index] == '\r' || buffer[index] == '\n')
        {
          ++index;
          ++lineNumber;
          break;
        }
      }
      return fields.ToArray();
    }

    private string ParseField(string buffer, ref int index)
    {
      // Only a quote as the very first character starts a quoted field, so ` "x"` is read as
      // unquoted text with its quotes kept.
      if (buffer[index] == '\"')
      {
        return ParseQuotedField(buffer, ref index);
      }
      else
      {
        return ParseUnquotedField(buffer, ref index);
      }
    }

    /// <summary>
    /// Starts on the opening quote and returns the content with escapes resolved. Commas and line
    /// breaks inside the quotes are kept as data.
    /// </summary>
    private string ParseQuotedField(string buffer, ref int index)
    {
      ++index;

      StringBuilder result = new StringBuilder();
      bool finished = false;
      while (!finished && index < buffer.Length)
      {
        char ch = buffer[index];
        switch (ch)
        {
          case '\n':
            ++lineNumber;
            result.Append(buffer[index++]);
            break;

          // A lone CR is stored as LF. The CR of a CRLF is dropped, and its LF is appended on the
          // next pass. Either form therefore becomes one LF and counts one line.
          case '\r':
            if ((index + 1 == buffer.Length) || (buffer[index + 1] != '\n'))
            {
              result.Append('\n');
              ++lineNumber;
            }
            ++index;
            break;

          default:
            if (ch == '\"')
            {
              // A doubled quote is an escaped quote, so "a""b" reads as a"b.
              if ((index + 1 < buffer.Length) && (buffer[index + 1] == '\"'))
              {
                ++index;
                result.Append(buffer[index++]);
              }
              else
              {
                // For a closing quote, the index moves past it, and also past the CR of a
                // following CRLF, so ParseRecord sees the LF and counts the break once.
                ++index;

                if ((index + 1 < buffer.Length)
                  && (buffer[index] == '\r')
                  && (buffer[index + 1] == '\n'))
                {
                  ++index;
                }

                finished = true;
              }
            }
            else
            {
              result.Append(buffer[index++]);
            }
            break;
        }
      }
      return result.ToString();
    }

    private string ParseUnquotedField(string buffer, ref int index)
    {
      StringBuilder result = new StringBuilder();
      bool finished = false;
      while (!finished && index < buffer.Length)
      {
        char ch = buffer[index];
        switch (ch)
        {
          case '\r':
            if ((index + 1 < buffer.Length) && (buffer[index + 1] == '\n'))
            {
              ++index;
            }

            finished = true;
            break;

          case '\n':
            finished = true;
            break;

          default:
            if (ch == ',')
            {
              finished = true;
            }
            else
            {
              result.Append(buffer[index++]);
            }
            break;
        }
      }

      return result.ToString();
    }

    public void Validate()
    {
      if (records == null || records.Count == 0)
      {
        throw new ApplicationException("There are no records.");
      }

      int expectedFieldCount = FieldCount;

      for (int iRecord = 0; iRecord < records.Count; ++iRecord)
      {
        if (records[iRecord].Length != expectedFieldCount)
        {
          throw new InconsistentFieldCountException(
            string.Format("Record at line {0} has an inconsistent number of fields.", lineNumbers[iRecord]),
            lineNumbers[iRecord],
            records[iRecord],
            GetFirstRecord()
          );
        }
      }
    }
  }

  /// <summary>
  /// Describes one record that failed validation. When built by Validate, FieldNames is the first
  /// record, so the bad fields can be shown against the header.
  /// </summary>
  public class BadRecord
  {
    public string Error { get; set; }
    public string[] Record { get; private set; }
    public string[] FieldNames { get; private set; }
    public int LineNumber { get; set; }
    public BadRecord(string error, int lineNumber, string[] record, string[] fieldNames)
    {
      Error = error;
      LineNumber = lineNumber;
      Record = record;
      FieldNames = fieldNames;
    }
  }

  /// <summary>
  /// Wraps the failing record in a BadRecord that uses the same message, so callers catching it get
  /// the line, the fields and the header together.
  /// </summary>
  public class InconsistentFieldCountException : ApplicationException
  {
    public BadRecord BadRecord { get; private set; }
    public InconsistentFieldCountException(string message, int lineNumber, string[] badRecord, string[] fieldNames) : base(message)
    {
      BadRecord = new BadRecord(message, lineNumber, badRecord, fieldNames);
    }
  }
}
