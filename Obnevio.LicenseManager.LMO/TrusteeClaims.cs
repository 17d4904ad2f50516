using System;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
  public class WellKnownLicenseType
  {
    public static readonly Guid AuthenticatedSubmitter = new Guid("{DDE75261-70E3-49F5-84BC-D8EF36F1AA56}");
    public static readonly Guid Full = new Guid("{9BBA0D89-9A13-455F-ADA9-83CF071D46B9}");
    public static readonly Guid Retrieval = new Guid("{6E858768-CD5C-4E50-8FBE-ACED7F67E25F}");
    public static readonly Guid Restricted = new Guid("{2B6C61F1-2D42-4FD5-BF7E-06453895092F}");
  }

  /// <summary>
  /// The Claim class contains the value of a claim, and may be a string, or a collection of bytes.
  /// </summary>
  public abstract class ClaimValue
  {
    /// <summary>
    /// The type of the value, such as string or base64.
    /// </summary>
    public abstract AttributeValueType Type { get; }

    /// <summary>
    /// The value.  May be a string[] or base64[][] depending on the type.
    /// </summary>
    public object Value { get; protected set; }
  }
  
  /// <summary>
  /// The Claim class contains the value of a claim, and may be a string, or a collection of bytes.
  /// </summary>
  internal class StringClaimValue : ClaimValue
  {
    internal StringClaimValue(string[] value)
    {
      this.Value = value;
    }

    public override AttributeValueType Type
    {
      get { return AttributeValueType.String; }
    }
  }

  /// <summary>
  /// The Claim class contains the value of a claim, and may be a string, or a collection of bytes.
  /// </summary>
  internal class BinaryClaimValue : ClaimValue
  {
    internal BinaryClaimValue(byte[][] value)
    {
      this.Value = value;
    }

    public override AttributeValueType Type
    {
      get { return AttributeValueType.Binary; }
    }
  }

  /// <summary>
  /// Claims of a trustee, by name. A claim set to null marks the claim as cleared, while a missing
  /// key means the claim is not set.
  /// </summary>
  public class TrusteeClaims
  {
    private Dictionary<string, ClaimValue> m_Claims;

    public TrusteeClaims()
    {
      m_Claims = new Dictionary<string, ClaimValue>();
    }

    internal TrusteeClaims(LicenseManagerService.TrusteeClaims claims)
    {
      m_Claims = new Dictionary<string, ClaimValue>();
      // Binary claims are read first. If a key appears in both sets, the string value replaces the
      // binary one.
      foreach (var kvp in claims.BinaryClaims)
      {
        m_Claims[kvp.Key] = new BinaryClaimValue(kvp.Value);
      }
      foreach (var kvp in claims.StringClaims)
      {
        m_Claims[kvp.Key] = new StringClaimValue(kvp.Value);
      }
    }

    public IEnumerable<KeyValuePair<string, ClaimValue>> Claims
    {
      get { return m_Claims; }
    }

    public ClaimValue this[string key]
    {
      // A key that was never set throws KeyNotFoundException. A removed claim returns null.
      get { return m_Claims[key]; }
    }

    public void SetClaim(string key, string[] values)
    {
      m_Claims[key] = new StringClaimValue(values);
    }

    public void SetClaim(string key, byte[][] values)
    {
      m_Claims[key] = new BinaryClaimValue(values);
    }

    /// <summary>
    /// Removes a claim.  
    /// This value will be null in the resulting TrusteeClaims object, but the key will not be removed.
    /// This allows the SetClaims method on a user client to know whether a claim is being cleared or not set.
    /// </summary>
    public bool RemoveClaim(string key)
    {
      // For a key that is not present, nothing is added and false is returned.
      if (HasClaim(key))
      {
        m_Claims[key] = null;
        return true;
      }
      else
      {
        return false;
      }
    }

    public bool HasClaim(string key)
    {
      return m_Claims.ContainsKey(key);
    }

    /// <summary>
    /// Builds the service form of the claims. Claims removed through RemoveClaim are sent as null
    /// string entries.
    /// </summary>
    internal LicenseManagerService.TrusteeClaims ToLMSTrusteeClaims()
    {
      var c = new LicenseManagerService.TrusteeClaims();
      c.BinaryClaims = new Dictionary<string, byte[][]>();
      c.StringClaims = new Dictionary<string, string[]>();
      foreach (var kvp in m_Claims)
      {
        if (kvp.Value is StringClaimValue)
        {
          c.StringClaims[kvp.Key] = (string[])kvp.Value.Value;
        }
        else if (kvp.Value is BinaryClaimValue)
        {
          c.BinaryClaims[kvp.Key] = (byte[][])kvp.Value.Value;
        }
        else if (kvp.Value == null)
        {
          c.StringClaims[kvp.Key] = null;
        }
      }
      return c;
    }
  }
}
