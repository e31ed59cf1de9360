/*
 * Runs a CSV import in stages that share one temporary file named by key. SaveCSVToFile parses and
 * validates the upload, stores the raw text and returns the key with a preview.
 * ApplyConversionSettings and TryApplyFieldTypes re-read and re-parse that file to detect or test
 * column types. ImportDataIntoTable parses it again, sizes the columns, creates the table, inserts
 * the rows while reporting progress through a Job, and then deletes the file. Each later stage
 * needs the key from the first, and after a successful import the file is gone.
 */
using System;
using System.Data;
using System.Numerics;
using Zenrilin.DataProviders;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
  public class DataFileTools
  {
    public static async Task<DataFile> SaveCSVToFile(bool firstRowIsHeader, string culture, Stream stream)
    {
      string key = TempFile.GenerateFileName(".csv");
      using (StreamReader reader = new StreamReader(stream))
      {
        string text = await reader.ReadToEndAsync();

        CsvParser parser = new CsvParser(text);
        List<string[]> records = parser.Parse();
        // Validate throws before anything is written, so an upload with uneven field counts leaves
        // no temp file and returns no key.
        parser.Validate();

        await TempFile.WriteTempFile(key, new BinaryData(text), "text/csv");

        // RecordCount counts every parsed record, a header row included. The preview holds at most
        // ten records, so 4 records give all 4.
        return new DataFile
        {
          Key = key,
          FirstRecord = parser.GetFirstRecord(),
          RecordCount = records.Count,
          InitialRecords = records.GetRange(0, Math.Min(10, records.Count))
        };
      }
    }

    public static async Task<DataFile> ApplyConversionSettings(string key, bool firstRecordIsFieldNames, string culture)
    {
      CsvParser parser = new CsvParser((await TempFile.ReadTempFile(key)).ToString());
      List<string[]> records = parser.Parse();

      // This is the index of the first data record: 1 when the first record holds field names,
      // else 0. It is handed to the detector.
      int startIndex = firstRecordIsFieldNames ? 1 : 0;
      FieldTypeDetector detector = new FieldTypeDetector(records, startIndex);
      DataType[] fieldTypes = detector.Detect(culture);

      List<int> primaryKeyCandidates = new List<int>();
      for (int iColumn = 0; iColumn < fieldTypes.Length; iColumn++)
      {
        // Only Integer and Text columns that the detector reports as holding distinct values
        // become key candidates. Columns of any other type are never offered.
        if (fieldTypes[iColumn] == DataType.Integer || fieldTypes[iColumn] == DataType.Text)
        {
          if (detector.AreColumnValuesDistinct(iColumn))
          {
            primaryKeyCandidates.Add(iColumn);
          }
        }
      }

      // The preview here holds up to fifteen records rather than ten.
      return new DataFile
      {
        Key = key,
        FirstRecord = parser.GetFirstRecord(),
        FieldTypes = fieldTypes,
        RecordCount = records.Count,
        InitialRecords = records.GetRange(0, Math.Min(15, records.Count)),
        PrimaryKeyCandidates = primaryKeyCandidates
      };
    }

    public static async Task<List<ConversionError>> TryApplyFieldTypes(string key, DataType[] dataTypes, bool firstRecordIsFieldNames, string culture)
    {
      CsvParser parser = new CsvParser((await TempFile.ReadTempFile(key)).ToString());
      List<string[]> records = parser.Parse();
      int startIndex = firstRecordIsFieldNames ? 1 : 0;
      FieldTypeDetector detector = new FieldTypeDetector(records, startIndex);
      return detector.TryApplyFieldTypes(dataTypes, culture);
    }

    public static async Task ImportDataIntoTable(
      string appId, string userId, string key,
      Connection connection,
      string schema, string tableName,
      string primaryKeyColumnName,
      Column[] columns,
      bool firstRecordIsFieldNames,
      string culture,
      CacheWrapper cache)
    {
      // The outcome reaches the caller only through this job, via JobUtils.UpdateJob. The method
      // returns normally even when the import fails.
      Job job = new Job("Importing data into " + tableName);
      job.SetAsStarted();

      try
      {
        CsvParser parser = new CsvParser((await TempFile.ReadTempFile(key)).ToString());
        List<string[]> records = parser.Parse();
        int startIndex = firstRecordIsFieldNames ? 1 : 0;

        using (IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connection))
        {
          FieldTypeDetector detector = new FieldTypeDetector(records, startIndex);
          // The sizes are written into the caller's columns before CreateTable, so they shape the
          // created table. More than 1000 records counts as enough samples to adjust Real
          // precision.
          DetectColumnSizes(columns, detector, (records.Count > 1000));

          DatabaseField[] fields = columns.Select(c => new DatabaseField() { Name = c.Name, DataType = c.DataType }).ToArray();

          await dataProvider.CreateTable(tableName, columns, primaryKeyColumnName);

          await dataProvider.InsertRecords(schema, tableName, fields, records, firstRecordIsFieldNames, culture, async rowIndex =>
          {
            // Reports on every tenth rowIndex and on the last one, treating rowIndex as an index
            // into records. For example, with a header and 101 records, rowIndex 50 reports 50 of
            // 100 (50%) and rowIndex 100 reports 100 of 100.
            if (rowIndex % 10 == 0 || rowIndex == records.Count - 1)
            {
              int currentValue = rowIndex + 1 - startIndex;
              int maxValue = records.Count - startIndex;
              job.SetProgress((int)Math.Round(currentValue * 100.0 / maxValue), $"{currentValue} of {maxValue} records imported.");
              await JobUtils.UpdateJob(appId, userId, job, cache);
            }
          });

          // The file is deleted only after every insert succeeds, so it remains after a failure.
          await TempFile.DeleteTempFile(key);

          job.SetAsComplete();
          await JobUtils.UpdateJob(appId, userId, job, cache);
        }
      }
      catch (Exception exc)
      {
        // Any failure, whether in reading, parsing, table creation or inserting, is recorded on
        // the job with the exception message and is not rethrown.
        job.SetAsFailed(exc.Message);
        await JobUtils.UpdateJob(appId, userId, job, cache);
      }
    }

    /// <summary>
    /// Mutates the passed columns. Text gets a MaxLength equal to the longest sample rounded up to
    /// a power of ten, or 128 when that gives 0. Real starts at precision 19 and scale 6.
    /// </summary>
    private static void DetectColumnSizes(Column[] columns, FieldTypeDetector detector, bool haveEnoughSamples)
    {
      for (int iColumn = 0; iColumn < columns.Length; iColumn++)
      {
        switch (columns[iColumn].DataType)
        {
          case DataType.Text:
            int len = RoundUpTextLength(detector.GetMaxTextLength(iColumn));
            if (len == 0)
              len = 128;
            columns[iColumn].MaxLength = len;
            break;

          case DataType.Real:
            detector.GetValueRange(iColumn, out double min, out double max);
            columns[iColumn].Precision = 19;
            columns[iColumn].Scale = 6;
            // This is decided from the absolute value of max alone. With enough samples, |max|
            // below 10 gives precision 14 and scale 8 (for example, max 3.5), and |max| of
            // 100000000 or more gives scale 2. Anything in between keeps 19 and 6.
            if (haveEnoughSamples)
            {
              if (Math.Abs(max) < 10)
              {
                columns[iColumn].Precision = 14;
                columns[iColumn].Scale = 8;
              }
              else if (Math.Abs(max) >= 100000000)
              {
                columns[iColumn].Precision = 19;
                columns[iColumn].Scale = 2;
              }
            }
            break;
        }
      }
    }

    /// <summary>
    /// Rounds up to the next power of ten: 37 becomes 100, 100 stays 100, and 101 becomes 1000.
    /// </summary>
    private static int RoundUpTextLength(int len)
    {
      int log = (int)Math.Ceiling(Math.Log10(len));
      return (int)Math.Pow(10, log);
    }
  }
}
