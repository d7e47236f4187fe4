namespace Substantive.ComponentModel.Attributes;

/// <summary>
/// Marks a property that an ODATA PUT or PATCH may not change: the stored value is kept
/// whatever the request body sends.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ODataNotUpdateAttribute : Attribute
{
    /// <summary>
    /// Mark the property
    /// </summary>
    /// <param name="value">True when the property may not be updated</param>
    public ODataNotUpdateAttribute(bool value = true)
    {
        this.Value = value;
    }

    /// <summary>
    /// True when the property may not be updated
    /// </summary>
    public bool Value { get; }
}
