using System;

namespace Obnevio.LicenseManager.LMO
{
  public enum AttributeValueType
  {
    String = 0,
    Binary = 1
  }

  [Flags]
  public enum UserFlags
  {
    UsesPassword = 0x0001,
    UsesDerivedPassword = 0x0002,
    IgnoreExpiration = 0x0004,
    PasswordCanChange = 0x0008,
    AccountDisabled = 0x0010
  }

  /// <summary>
  /// A directory identity provider has an ldap:// host, a token service one an https:// host.
  /// </summary>
  public enum IdentityProviderType
  {
    Directory = 1,
    TokenService = 2
  }

  /// <summary>
  /// Same numbers as the service's contact types.
  /// </summary>
  public enum SamlContactType
  {
    Technical = 0,
    Support = 1,
    Administrative = 2,
    Billing = 3,
    Other = 4
  }

  public static class Utils
  {
    /// <summary>
    /// The form in which LMO rethrows a failure: an exception with the service's message, and
    /// the original inside.
    /// </summary>
    public static Exception ConvertLMException(Exception ex)
    {
      return new Exception(ex.Message, ex);
    }
  }

  /// <summary>
  /// A token signing certificate of an identity provider.
  /// </summary>
  public class TokenSigningCertificate
  {
    private readonly Database m_Database;
    private readonly LicenseManagerService.TokenSigningCertificate m_Certificate;

    internal TokenSigningCertificate(Database database, LicenseManagerService.TokenSigningCertificate certificate)
    {
      m_Database = database;
      m_Certificate = certificate;
    }
  }

  /// <summary>
  /// A directory group synchronization rule of an identity provider.
  /// </summary>
  public class ADGSRule
  {
    private readonly Database m_Database;
    private readonly LicenseManagerService.ADGSRule m_Rule;

    internal ADGSRule(Database database, LicenseManagerService.ADGSRule rule)
    {
      m_Database = database;
      m_Rule = rule;
    }
  }

  /// <summary>
  /// One Access Control Entry (ACE): a trustee and its access rights.
  /// </summary>
  public class AccessControlEntry
  {
    public AccessControlEntry(LicenseManagerService.AccessControlEntry ace)
    {
      ACE = ace;
    }

    /// <summary>
    /// The wrapped service object itself; SetACEs sends it.
    /// </summary>
    public LicenseManagerService.AccessControlEntry ACE { get; private set; }
  }
}
