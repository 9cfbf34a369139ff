using System;

/// <summary>
/// This class adds Assembly tag containing compiling date-time
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public class AssemblyDateAttribute : Attribute
{
    /// <summary>
    /// Date-time as string
    /// </summary>
    public string Date { get; private set; }
    /// <summary>
    /// Default constructor
    /// </summary>
    public AssemblyDateAttribute() : this(string.Empty) { }
    /// <summary>
    /// Custom constructor
    /// </summary>
    /// <param name="txt">Date-time as string</param>
    public AssemblyDateAttribute(string txt)
    {
        // The text is stored as given, with no parsing or format check.
        Date = txt;
    }
}
