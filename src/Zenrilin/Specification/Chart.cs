/*
 * Holds the settings for one chart: how rows are grouped into categories and series, which values
 * are plotted, an optional filter, titles, and axis, marker and line styling. It also holds an
 * optional period picker with start date and day count, a map name, and gauge settings.
 * GaugeSegment describes one colored band of a gauge by its start and end values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class Chart
{
    public ChartType ChartType { get; set; }
    public List<Group>? CategoryGroups { get; set; }
    public List<Group>? SeriesGroups { get; set; }
    public List<Value>? Values { get; set; }
    /// <summary>
    /// The root of a criteria tree of the kind defined in Criterion.cs.
    /// </summary>
    public CompoundCriterion? Filter { get; set; }
    public string? ChartTitle { get; set; }
    public string? ValueAxisTitle { get; set; }
    public string? CategoryAxisTitle { get; set; }
    public bool ValueAxisMustIncludeZero { get; set; }
    public bool ShowDataMarkers { get; set; }
    public CurveSmoothing SmoothCurve { get; set; }
    public StrokeWidth StrokeWidth { get; set; }

    public bool ShowPeriodPicker { get; set; }
    public DateTime? PeriodPickerStartDate { get; set; }
    public int? PeriodPickerDayCount { get; set; }
    public bool RenderValueAxis { get; set; }
    public string? MapName { get; set; }
    public int GaugeSweepAngle { get; set; }
    /// <summary>
    /// Gauge bounds, like segment ends, are held as strings rather than numbers.
    /// </summary>
    public string? GaugeMinimum { get; set; }
    public string? GaugeMaximum { get; set; }
    public List<GaugeSegment>? GaugeSegments { get; set; }
}

public class GaugeSegment
{
    public string? Color { get; set; }
    public string? StartValue { get; set; }
    public string? EndValue { get; set; }
}
