/*
 * Models a filter as a tree. CompoundCriterion nodes hold child criteria in order, while a plain
 * Criterion applies an operator and an optional function to one field alias and a list of
 * CriterionValue entries, which are either objects or specific or relative dates. Parent links are
 * set by AddChild, InsertChild and the constructors that take a parent, and cleared by
 * RemoveChild. They are left out of JSON and XML output, so a loaded tree has no parent links
 * until they are set again. The ShouldSerialize methods drop members that have no meaning for a
 * node, such as Operator and Values on compound nodes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
[XmlInclude(typeof(CompoundCriterion))]
[XmlInclude(typeof(FieldCriterion))]
public class Criterion
{
    #region Constructors

    /// <summary>
    /// Leaves Values null for the deserializer to fill; the other constructors create an empty
    /// list.
    /// </summary>
    public Criterion()
    {
        // for deserialisation
    }

    /// <summary>
    /// Links to the parent through AddChild, which appends this node and sets Parent; a null parent
    /// leaves the node a root.
    /// </summary>
    public Criterion(CompoundCriterion? parent)
    {
        parent?.AddChild(this);

        Values = new List<CriterionValue>();
    }

    /// <summary>
    /// Sets m_parent here and again through InsertChild. The index must be between 0 and the
    /// parent's child count, or List.Insert throws ArgumentOutOfRangeException before Values is
    /// created.
    /// </summary>
    public Criterion(CompoundCriterion parent, int index)
    {
        m_parent = parent;

        if (m_parent != null)
        {
            m_parent.InsertChild(index, this);
        }

        Values = new List<CriterionValue>();
    }
    #endregion

    #region Public properties
    public string? FieldAlias { get; set; }
    public CriterionFunction Function { get; set; }
    public CriterionOperator Operator { get; set; }
    public List<CriterionValue> Values { get; set; }
    public bool Prompt { get; set; }
    public string? ParameterName { get; set; }
    /// <summary>
    /// Serializers that follow the ShouldSerialize pattern omit Function when it is None.
    /// </summary>
    public bool ShouldSerializeFunction()
    {
        return (this.Function != CriterionFunction.None);
    }
    #endregion

    #region Public properties - not serialized

    [Obfuscation(Exclude = true)]
    private DatabaseField? m_field;
    /// <summary>
    /// Setting a field copies its Alias into FieldAlias, which is the serialized form; setting null
    /// leaves FieldAlias as it was.
    /// </summary>
    public DatabaseField? Field
    {
        get { return m_field; }
        set
        {
            m_field = value;
            if (m_field != null)
            {
                this.FieldAlias = m_field.Alias;
            }
        }
    }
    #endregion
    
    #region Methods
    /// <summary>
    /// Prompt is written only for leaf criteria, never for compound ones.
    /// </summary>
    public bool ShouldSerializePrompt()
    {
        return (!(this is CompoundCriterion));
    }
    #endregion

    #region Methods - not serialized
    [Obfuscation(Exclude = true)]
    private CompoundCriterion? m_parent;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    [XmlIgnore]
    public CompoundCriterion? Parent
    {
        get { return m_parent; }
        set { m_parent = value;}
    }

    public virtual bool ShouldSerializeOperator() { return true;}

    /// <summary>
    /// Values are omitted when Prompt is set; compound nodes override this to omit them always.
    /// </summary>
    public virtual bool ShouldSerializeValues() { return !this.Prompt;}

    /// <summary>
    /// Counts parent links up to the root: a root gives 0, its child 1 and a grandchild 2.
    /// </summary>
    public int GetLevel()
    {
        int level = 0;

        Criterion? ancestor = m_parent;

        while (ancestor != null)
        {
            level++;
            ancestor = ancestor.Parent!;
        }

        return level;
    }
    #endregion
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class CompoundCriterion : Criterion
{
    public CompoundCriterionType Type { get; set; }
    [Obfuscation(Exclude = true)]
    private List<Criterion> m_childCriteria = new ();
    public List<Criterion> ChildCriteria
    {
        get => m_childCriteria;
        set => m_childCriteria = value;
    }

    public CompoundCriterion() { }
    public CompoundCriterion(CompoundCriterion? parent) : base(parent) { }
    /// <summary>
    /// A null parent is passed on, and the base constructor's null check then skips the insert.
    /// </summary>
    public CompoundCriterion(CompoundCriterion? parent, int index) : base(parent!, index) { }

    public override bool ShouldSerializeOperator() { return false;}
    public override bool ShouldSerializeValues() { return false;}


    public int IndexOfChild(Criterion criterion)
    {
        return ChildCriteria.IndexOf(criterion);
    }

    public void InsertChild(int index, Criterion criterion)
    {
        criterion.Parent = this;
        ChildCriteria.Insert(index, criterion);
    }

    public void AddChild(Criterion criterion)
    {
        criterion.Parent = this;
        ChildCriteria.Add(criterion);
    }

    /// <summary>
    /// Removes the first occurrence from the list and clears the criterion's Parent.
    /// </summary>
    public void RemoveChild(Criterion criterion)
    {
        ChildCriteria.Remove(criterion);
        criterion.Parent = null!;
    }

    /// <summary>
    /// Returns the child right after criterion, or null when criterion is the last child.
    /// </summary>
    public Criterion? GetNextSiblingOf(Criterion criterion)
    {
        int index = ChildCriteria.IndexOf(criterion);
        if (index == ChildCriteria.Count - 1)
        {
            return null;
        }
        return ChildCriteria[index + 1];
    }
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public abstract class CriterionValue
{
    protected CriterionValue()
    {
        // for de-serialisation
    }
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class CriterionObjectValue : CriterionValue
{
    public CriterionObjectValue()
    {
        // for de-serialisation
    }

    public CriterionObjectValue(object v)
    {
        this.Value = v;
    }

    public object Value { get; set; }

    public override string ToString()
    {
        return this.Value.ToString()!;
    }
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class CriterionDateValue : CriterionValue
{
    [Obfuscation(Exclude = true)]
    CriterionDateType m_dateType;
    [Obfuscation(Exclude = true)]
    DateTime m_dateTime;
    [Obfuscation(Exclude = true)]
    int m_offset;

    /// <summary>
    /// Defaults to a specific date of now with an offset of zero.
    /// </summary>
    public CriterionDateValue()
    {
        // for serialisation
        m_dateType = CriterionDateType.Specific;
        m_dateTime = DateTime.Now;
        m_offset = 0;
    }

    /// <summary>
    /// Copies the type, date and offset; a null argument gives the same defaults as the
    /// parameterless constructor.
    /// </summary>
    public CriterionDateValue(CriterionDateValue dateValue)
    {
        if (dateValue == null)
        {
            m_dateType = CriterionDateType.Specific;
            m_dateTime = DateTime.Now;
            m_offset = 0;
        }
        else
        {
            m_dateType = dateValue.m_dateType;
            m_dateTime = dateValue.m_dateTime;
            m_offset = dateValue.m_offset;
        }
    }

    public CriterionDateValue(DateTime date)
    {
        m_dateType = CriterionDateType.Specific;
        m_dateTime = date;
        m_offset = 0;
    }

    /// <summary>
    /// A relative value counts days from today. m_dateTime is set to now, but ToString does not use
    /// it for this type.
    /// </summary>
    public CriterionDateValue(int offset)
    {
        m_dateType = CriterionDateType.Relative;
        m_dateTime = DateTime.Now;
        m_offset = offset;
    }

    public CriterionDateType DateType
    {
        get { return m_dateType; }
        set { m_dateType = value; }
    }

    public int Offset
    {
        get { return m_offset; }
        set { m_offset = value; }
    }

    public DateTime DateTime
    {
        get { return m_dateTime; }
        set { m_dateTime = value; }
    }

    /// <summary>
    /// Examples: 0 gives "Today", -3 gives "3 days ago" and 2 gives "2 days from today"; 1 and -1
    /// use the singular "day".
    /// </summary>
    public static string GetTodayRelativeDisplay(int n)
    {
        string result;

        if (n == 0) result = "Today";
        else if (n == -1) result = "1 day ago";
        else if (n == 1) result = "1 day from today";
        else if (n < 0) result = $"{-n} days ago";
        else result = $"{n} days from today";

        return result;
    }

    /// <summary>
    /// Specific dates use the current culture's short date format, while Relative and any other
    /// date type fall through to the relative text.
    /// </summary>
    public override string ToString()
    {
        switch (m_dateType)
        {
            case CriterionDateType.Specific:
                return m_dateTime.ToShortDateString();

            case CriterionDateType.Relative:
            default:
                return GetTodayRelativeDisplay(m_offset);
        }
    }
}
