/*
 * Describes one database column: its name, optional business name and description, its mapped
 * DataType and the database's own type name, its size, precision and scale, and its nullability,
 * key, identity and exclusion flags.
 */
using Newtonsoft.Json;

namespace Zenrilin.Specification;

public class Column
{
    /// <summary>
    /// Exists for deserialization and leaves every property at its default.
    /// </summary>
    public Column()
    {
        // required for deserialization
    }
        
    /// <summary>
    /// Sets the physical details of a column; IsPrimaryKey, IsExcluded, BusinessName and
    /// Description stay at their defaults for the caller to fill in.
    /// </summary>
    public Column(string name, DataType dataType, string dbDataType, bool isNullable, long maxLength, int precision, int scale, bool isIdentity)
    {
        this.Name = name;
        this.DataType = dataType;
        this.DbDataType = dbDataType;
        this.IsNullable = isNullable;
        this.MaxLength = maxLength;
        this.Precision = precision;
        this.Scale = scale;
        this.IsIdentity = isIdentity;
    }

    public string? Name { get; set; }
    public string? BusinessName { get; set; }
    public string? Description { get; set; }
    public DataType DataType { get; set; }
    public string? DbDataType { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsNullable { get; set; }
    public long MaxLength { get; set; }
    public int Precision { get; set; }
    public int Scale { get; set; }
    public bool IsIdentity { get; set; }
    public bool IsExcluded { get; set; }

    /// <summary>
    /// Returns Name, which is null when it was never set.
    /// </summary>
    public override string ToString()
    {
        return this.Name!;
    }
}
