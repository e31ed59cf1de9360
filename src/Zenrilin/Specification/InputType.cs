namespace Zenrilin.Specification;

//fyi new value types go at the end!

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum InputType
{
    /// <summary>
    /// Numbers follow declaration order, and the string converters still read numbers, so inserting
    /// a member mid-list would remap stored numeric values.
    /// </summary>
    Textbox,
    MultilineTextbox,
    FormattedText,
    Json,
    Url,
    Attachment,
    Checkbox,
    Toggle,
    Radio,
    Segmented,
    DateCombo,
    DateTimeCombo,
    Dropdown,
    Combobox,
    TextboxEllipsis,
    Slider,
    Money,
    PeoplePicker, // Added for User and User[] value types
    ColorCoded // Added for ColoredValue object values
}
