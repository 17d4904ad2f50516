/*
 * Wraps one attribute value as a string or a byte array; each subclass's Type tells callers which
 * cast the stored Value needs.
 */
using System;

namespace Obnevio.LicenseManager.LMO
{
  public abstract class AttributeValue
  {
    public abstract AttributeValueType Type { get; }
    /// <summary>
    /// Each subclass constructor below sets it to its own argument.
    /// </summary>
    public object Value { get; protected set; }
  }

  internal class StringAttributeValue : AttributeValue
  {
    internal StringAttributeValue(string value)
    { 
      Value = value;
    }

    public override AttributeValueType Type
    { 
      get { return AttributeValueType.String; }
    }
  }

  internal class BinaryAttributeValue : AttributeValue
  {
    internal BinaryAttributeValue(byte[] value)
    {
      // Value holds a byte[] here and a string in StringAttributeValue.
      Value = value;
    }

    public override AttributeValueType Type
    {
      get { return AttributeValueType.Binary; }
    }
  }
}
