namespace Zenrilin.Specification;

/// <summary>
/// Column is 0, so an unset chart type is Column. Numbers follow the grouped declaration order, so
/// append new members to keep stored numeric values unchanged.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum ChartType
{
    //Xy categorical
    Column,
    ColumnStacked,
    ColumnStacked100Pct,

    //Pie/doughnut
    Pie,
    PieExploded,

    //Xy categorical (swapped X and Y)
    Bar, //a.k.a. horizontal bar
    BarStacked,
    BarStacked100Pct,

    Scatter,
    Bubble, //Scatter with a size dimension

    Doughnut,
    DoughnutExploded,

    //XY continuous ie. dates
    TimeSeries,
    TimeSeriesArea,
    TimeSeriesAreaStacked,
    TimeSeriesAreaStacked100Pct,

    //XY categorical (ie. years)
    Line,
    Area,
    AreaStacked,
    AreaStacked100Pct,

    Treemap,
    Map,
    SingleMetric,
    Gauge
}
