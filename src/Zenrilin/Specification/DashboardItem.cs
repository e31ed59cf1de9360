/*
 * Places one item on a dashboard grid by its starting cell column and row and its width and height
 * in cells, with a title and a chart name or table name.
 */
using System.Reflection;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class DashboardItem
{
    public string? ItemId { get; set; }
    public string? Title { get; set; }
    public int CellCol { get; set; }
    public int CellRow { get; set; }
    public int CellsWide { get; set; }
    public int CellsTall { get; set; }
    public string? ChartName { get; set; }
    public string? TableName { get; set; }
}
