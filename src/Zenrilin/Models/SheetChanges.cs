using Zenrilin.Specification;

namespace Zenrilin.Models
{
  /// <summary>
  /// A new row of a sheet: its client-side id, the fields and values to insert, and the cells as
  /// the client shows them (for the webhooks).
  /// </summary>
  public class SheetDataInsert
  {
    public string ClientId { get; set; }
    public DatabaseField[] Fields { get; set; }
    public object[] Values { get; set; }
    public Cell[] CellValues { get; set; }
  }

  /// <summary>
  /// A changed row: its primary key, the fields with the values read before and the new values.
  /// </summary>
  public class SheetDataUpdate
  {
    public string ClientId { get; set; }
    public ColumnAndValue[] PrimaryKeyValues { get; set; }
    public DatabaseField[] Fields { get; set; }
    public object[] OldValues { get; set; }
    public object[] Values { get; set; }
    public Cell[] CellValues { get; set; }
  }

  /// <summary>
  /// A deleted row, by its primary key.
  /// </summary>
  public class SheetDataDelete
  {
    public string ClientId { get; set; }
    public ColumnAndValue[] PrimaryKeyValues { get; set; }
    public Cell[] CellValues { get; set; }
  }

  /// <summary>
  /// The changes a sheet (or a form's line items) sends in one batch.
  /// </summary>
  public class SheetBatchedChanges
  {
    public string SheetName { get; set; }
    public List<SheetDataInsert> InsertList { get; set; } = new();
    public List<SheetDataUpdate> UpdateList { get; set; } = new();
    public List<SheetDataDelete> DeleteList { get; set; } = new();
  }

  /// <summary>
  /// A record a form creates, with its line items when the form has them.
  /// </summary>
  public class RecordCreationData : SheetDataInsert
  {
    public string FormName { get; set; }
    public SheetBatchedChanges LineItems { get; set; }
  }

  public class RecordUpdateData : SheetDataUpdate
  {
    public string FormName { get; set; }
    public SheetBatchedChanges LineItemsChanges { get; set; }
  }

  public class RecordDeletionData : SheetDataDelete
  {
    public string FormName { get; set; }
  }

  /// <summary>
  /// What became of one row of a batch: success with the new identity, or the error, and for a
  /// conflict the row's current values.
  /// </summary>
  public class SheetChangeResult
  {
    public SheetError ErrorCode { get; set; }
    public string ClientId { get; set; }
    public string Identity { get; set; }
    public string ErrorMessage { get; set; }
    public object[] CurrentValues { get; set; }
  }
}
