using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// Read-only view over federation metadata from the service. It has no setters.
  /// </summary>
  public class FederationMetadata
  {
    protected LicenseManagerService.FederationMetadata m_FederationMetadata;

    /// <summary>
    /// Optional. Issuer of the federation server.
    /// </summary>
    public string Issuer
    {
      get { return m_FederationMetadata.Issuer; }
    }

    /// <summary>
    /// Required. Endpoint url of the federation server.
    /// </summary>
    public string Endpoint
    {
      get { return m_FederationMetadata.Endpoint; }
    }
    
    /// <summary>
    /// Required. signing certificates of the federation server.
    /// </summary>
    public IEnumerable<string> Base64Certificates
    {
      get { return m_FederationMetadata.Certificates; }
    }

    public FederationMetadata(LicenseManagerService.FederationMetadata metadata)
    {
      m_FederationMetadata = metadata; 
    }
  }

  /// <summary>
  /// Editable wrapper over a service contact. Setters write straight into the wrapped object, so a
  /// contact taken from SamlSettings changes the settings object that holds it.
  /// </summary>
  public class SamlContact
  {
    protected LicenseManagerService.SamlContact m_SamlContact;

    public string GivenName
    {
      get { return m_SamlContact.GivenName; }
      set { m_SamlContact.GivenName = value; }
    }

    public string Surname
    {
      get { return m_SamlContact.SurName; }
      set { m_SamlContact.SurName = value; }
    }

    public string EmailAddress
    {
      get { return m_SamlContact.EmailAddress; }
      set { m_SamlContact.EmailAddress = value; }
    }

    public string TelephoneNumber
    {
      get { return m_SamlContact.TelephoneNumber; }
      set { m_SamlContact.TelephoneNumber = value; }
    }

    public string Company
    {
      get { return m_SamlContact.Company; }
      set { m_SamlContact.Company = value; }
    }

    public SamlContactType ContactType
    {
      get { return (SamlContactType)m_SamlContact.ContactType; }
      // The two enum types are converted by their numbers, so both must keep the same numeric
      // values for each contact type.
      set { m_SamlContact.ContactType = (LicenseManagerService.SamlContactType)value; }
    }

    internal SamlContact(LicenseManagerService.SamlContact contact)
    {
      m_SamlContact = contact;
    }

    public SamlContact()
    {
      m_SamlContact = new LicenseManagerService.SamlContact();
    }
    
    /// <summary>
    /// Returns the wrapped object itself, not a copy. SetSamlContacts sends these objects.
    /// </summary>
    internal LicenseManagerService.SamlContact Contact
    {
      get { return m_SamlContact; }
    }
  }

  /// <summary>
  /// Editable wrapper over a service claim mapping. Setters write straight into the wrapped object.
  /// </summary>
  public class ClaimMapping
  {
    protected LicenseManagerService.ClaimMapping m_ClaimMapping;

    /// <summary>
    /// The SAML claim URI.
    /// </summary>
    public string Target
    {
      get { return m_ClaimMapping.Target; }
      set { m_ClaimMapping.Target = value; }
    }
    
    
    /// <summary>
    /// The LDAP or AD attribute name that will be added as SAML claims.
    /// </summary>
    public string Source
    {
      get { return m_ClaimMapping.Source; }
      set { m_ClaimMapping.Source = value; }
    }
    
    
    /// <summary>
    /// The SAML name format.
    /// </summary>
    /// <remarks>
    /// Name formats are defined in the following schemas:
    /// <list type="bullet">
    /// <item>Saml 1.1: https://www.oasis-open.org/committees/tc_home.php?wg_abbrev=security</item>
    /// <item>Saml 2.0: http://saml.xml.org/nameid-formats</item>
    /// </list>
    /// </remarks>
    public string Format
    {
      get { return m_ClaimMapping.Format; }
      set { m_ClaimMapping.Format = value; }
    }

    internal ClaimMapping(LicenseManagerService.ClaimMapping mapping)
    {
      m_ClaimMapping = mapping;
    }

    public ClaimMapping()
    {
      m_ClaimMapping = new LicenseManagerService.ClaimMapping();
    }

    public ClaimMapping(string target, string source, string format)
    {
      m_ClaimMapping = new LicenseManagerService.ClaimMapping();
      m_ClaimMapping.Target = target;
      m_ClaimMapping.Source = source;
      m_ClaimMapping.Format = format;
    }

    /// <summary>
    /// Format is left unset.
    /// </summary>
    public ClaimMapping(string target, string source)
    {
      m_ClaimMapping = new LicenseManagerService.ClaimMapping();
      m_ClaimMapping.Target = target;
      m_ClaimMapping.Source = source;
    }

    /// <summary>
    /// Returns the wrapped object itself, not a copy. SetClaimMappings sends these objects.
    /// </summary>
    internal LicenseManagerService.ClaimMapping Mapping
    {
      get { return m_ClaimMapping; }
    }
  }

  /// <summary>
  /// Editable wrapper over a service organization. The SamlSettings.Settings property puts the
  /// wrapped object back into the settings before they are sent.
  /// </summary>
  public class SamlOrganization
  {
    protected LicenseManagerService.SamlOrganization m_SamlOrganization;

    /// <summary>
    /// Specifies the name of the organization.
    /// </summary>
    public string Name
    {
      get { return m_SamlOrganization.Name; }
      set { m_SamlOrganization.Name = value; }
    }

    /// <summary>
    /// Specifies the display name of the organization.
    /// </summary>
    public string DisplayName
    {
      get { return m_SamlOrganization.DisplayName; }
      set { m_SamlOrganization.DisplayName = value; }
    }

    /// <summary>
    /// Specifies the URL to the organization's home page.
    /// </summary>
    public string Url
    {
      get { return m_SamlOrganization.Url; }
      set { m_SamlOrganization.Url = value; }
    }

    internal LicenseManagerService.SamlOrganization Organization
    {
      get { return m_SamlOrganization; }
    }

    internal SamlOrganization(LicenseManagerService.SamlOrganization organization)
    {
      m_SamlOrganization = organization;
    }

    public SamlOrganization()
    {
      m_SamlOrganization = new LicenseManagerService.SamlOrganization();
    }
  }

  /// <summary>
  /// Wraps service SAML settings. The organization, contacts and claim mappings are kept in their
  /// own wrapper fields beside the service object, and only the organization is copied back when
  /// the settings are sent.
  /// </summary>
  public class SamlSettings
  {
    protected LicenseManagerService.SamlSettings m_SamlSettings;
    private SamlOrganization m_Organization;
    private List<SamlContact> m_SamlContacts;
    private List<ClaimMapping> m_ClaimMappings;

    /// <summary>
    /// Required when <see cref="Obnevio.LicenseManager.LMO.SamlSettings.EnableFederation"/> is <see langword="true"/>.
    /// Identity Provider ID that stores the SAML settings.
    /// </summary>
    public int ProviderID
    {
      get { return m_SamlSettings.ProviderID; }
      set { m_SamlSettings.ProviderID = value; }
    }

    /// <summary>
    /// Optional.
    /// True if this identity provider is enabled for user federation.
    /// </summary>
    public bool EnableFederation
    {
      get { return m_SamlSettings.EnableFederation; }
      set { m_SamlSettings.EnableFederation = value; }
    }

    /// <summary>
    /// Optional.
    /// Authn Context value to use when federating with the identity provider.
    /// </summary>
    public string AuthnContext
    {
      get { return m_SamlSettings.AuthnContext; }
      set { m_SamlSettings.AuthnContext = value; }
    }

    /// <summary>
    /// Optional.
    /// Algorithm for signing AuthnRequests that the license manager server sends to the identity provider.
    /// </summary>
    public string AuthnRequestSignatureMethod
    {
      get { return m_SamlSettings.AuthnRequestSignatureMethod; }
      set { m_SamlSettings.AuthnRequestSignatureMethod = value; }
    }

    /// <summary>
    /// Optional.
    /// Algorithm for computing digest values that the license manager server uses in its signed AuthnRequest.
    /// </summary>
    public string AuthnRequestDigestMethod
    {
      get { return m_SamlSettings.AuthnRequestDigestMethod; }
      set { m_SamlSettings.AuthnRequestDigestMethod = value; }
    }

    /// <summary>
    /// Optional.
    /// URL that specifies the login location to the license manager server
    /// </summary>
    public string Endpoint
    {
      get { return m_SamlSettings.Endpoint; }
      set { m_SamlSettings.Endpoint = value; }
    }

    /// <summary>
    /// Optional.
    /// Requested binding to use from the license manager server to the identity provider.
    /// </summary>
    public string EndpointBindingType
    {
      get { return m_SamlSettings.EndpointBindingType; }
      set { m_SamlSettings.EndpointBindingType = value; }
    }

    /// <summary>
    /// Optional.
    /// Specifies the unique name that the license manager server uses to identify itself to the idenity provider.
    /// </summary>
    public string Issuer
    {
      get { return m_SamlSettings.Issuer; }
      set { m_SamlSettings.Issuer = value; }
    }

    /// <summary>
    /// Optional.
    /// Specifies name identifier formats supported by the license manager server. 
    /// </summary>
    public string NameIdFormat
    {
      get { return m_SamlSettings.NameIdFormat; }
      set { m_SamlSettings.NameIdFormat = value; }
    }

    /// <summary>
    /// True if the license managser server should ignore certificate chain errors returned for invalid signing certificates from th identity proivder.
    /// (Intended for debug only.)
    /// </summary>
    public bool IgnoreCertChainValidation
    {
      get { return m_SamlSettings.IgnoreCertChainValidation; }
      set { m_SamlSettings.IgnoreCertChainValidation = value; }
    }

    /// <summary>
    /// True if the license managser server should ignore audience restriction errors returned for invalid SAML assertions from the identity proivder.
    /// (Intended for debug only.)
    /// </summary>
    public bool IgnoreAudienceRestriction
    {
      get { return m_SamlSettings.IgnoreAudienceRestriction; }
      set { m_SamlSettings.IgnoreAudienceRestriction = value; }
    }

    /// <summary>
    /// True if the license manager server service principal uses the machine store for the encryption certificate.
    /// False if the license manager server service principal uses the user store for the encryption certificate.
    /// Required for license manager servers using encrypted assertions with the identity provider over SSL.
    /// </summary>
    public bool ServiceProviderCertUseMachineStore
    {
      get { return m_SamlSettings.ServiceProviderCertUseMachineStore; }
      set { m_SamlSettings.ServiceProviderCertUseMachineStore = value; }
    }

    /// <summary>
    /// Optional.
    /// Certificate store name for where the certificate for decrypting assertions and matching thumbprint resides.
    /// Only applicable when <see cref="Obnevio.LicenseManager.LMO.SamlSettings.ServiceProviderCertificateThumbprint"/> is specified.
    /// Defaults to "My", representing the My store.
    /// </summary>
    public string ServiceProviderCertificateStore
    {
      get { return m_SamlSettings.ServiceProviderCertificateStore; }
      set { m_SamlSettings.ServiceProviderCertificateStore = value; }
    }

    /// <summary>
    /// Optional.
    /// Certificate thumbprint in the license manager server used for decrypting assertions including
    /// client roles and user attributes.
    /// </summary>
    public string ServiceProviderCertificateThumbprint
    {
      get { return m_SamlSettings.ServiceProviderCertificateThumbprint; }
      set { m_SamlSettings.ServiceProviderCertificateThumbprint = value; }
    }

    /// <summary>
    /// True if the license manager server signs Authn Requests sent to the identity provider.
    /// </summary>
    public bool SignAuthnrequest
    {
      get { return m_SamlSettings.SignAuthnrequest; }
      set { m_SamlSettings.SignAuthnrequest = value; }
    }

    /// <summary>
    /// Optional.
    /// General information about the organization operating this service.
    /// </summary>
    public SamlOrganization Organization
    {
      get { return m_Organization; }
      set { m_Organization = value; }
    }
    
    /// <summary>
    /// Optional.
    /// Contact information for the organization operating this service.
    /// </summary>
    public List<SamlContact> SamlContacts
    {
      get { return m_SamlContacts; }
      set { m_SamlContacts = value; }
    }

    /// <summary>
    /// Optional.
    /// Directory attributes that should be added as SAML claims.
    /// </summary>
    public List<ClaimMapping> ClaimMappings
    {
      get { return m_ClaimMappings; }
      set { m_ClaimMappings = value; }
    }

    /// <summary>
    /// Each wrapper is built only when the server supplied that part. A part that is missing leaves
    /// its property null, not empty.
    /// </summary>
    internal SamlSettings(LicenseManagerService.SamlSettings settings)
    {
      m_SamlSettings = settings;
      if (settings.Organization != null)
      {
        m_Organization = new SamlOrganization(settings.Organization);
      }
      if (settings.Contacts != null)
      {
        // The new list holds wrappers around the server's objects. Editing a contact changes the
        // service data, but adding to or removing from the list does not change settings.Contacts.
        m_SamlContacts = settings.Contacts.Select((c) => { return new SamlContact(c); }).ToList();
      }
      if (settings.ClaimMappings != null)
      {
        m_ClaimMappings = settings.ClaimMappings.Select((cm) => { return new ClaimMapping(cm); }).ToList();
      }
    }

    /// <summary>
    /// Organization, SamlContacts and ClaimMappings all start as null.
    /// </summary>
    public SamlSettings()
    {
      m_SamlSettings = new LicenseManagerService.SamlSettings();
    }

    /// <summary>
    /// Before the service object is returned, the organization wrapper is written back to it.
    /// Setting Organization to null therefore clears the organization on the server object.
    /// </summary>
    internal LicenseManagerService.SamlSettings Settings
    {
      get
      {
        if (m_Organization == null)
        {
          m_SamlSettings.Organization = null;
        }
        else
        {
          m_SamlSettings.Organization = m_Organization.Organization;
        }

        return m_SamlSettings;
      }
    }
  }

  public class SamlMetadata
  {
    private LicenseManagerService.SamlMetadata m_SamlMetadata;
    private SamlSettings m_SamlSettings;

    /// <summary>
    /// Optional.
    /// XML signing/encryption certificate.
    /// </summary>
    public string Certificate
    {
      get { return m_SamlMetadata.Certificate; }
    }

    /// <summary>
    /// Optional.
    /// Data required to configure the license manager identity proivder to communicate with the federation server.
    /// </summary>
    public SamlSettings SamlSettings
    {
      get { return m_SamlSettings; }
    }

    /// <summary>
    /// SamlSettings stays null when the parsed metadata carries no settings.
    /// </summary>
    internal SamlMetadata(LicenseManagerService.SamlMetadata metadata)
    {
      m_SamlMetadata = metadata;
      if (metadata.SamlSettings != null)
      {
        m_SamlSettings = new SamlSettings(metadata.SamlSettings);
      }
    }
  }

  public class SamlMetadataParameters
  {
    private LicenseManagerService.SamlMetadataParameters m_parameters;

    /// <summary>
    /// Optional.
    /// Expiration date and time of the SamlMetadata service.
    /// If NULL, SamlMetadata does not expire.
    /// </summary>
    public DateTime? ExpirationDate
    {
      get { return m_parameters.ExpirationDate; }
      set { m_parameters.ExpirationDate = value; }
    }

    /// <summary>
    /// Returns the wrapped object itself, so changes to it are visible through ExpirationDate.
    /// </summary>
    public LicenseManagerService.SamlMetadataParameters LicenseManagerParams
    {
      get { return m_parameters; }
    }

    public SamlMetadataParameters()
    {
      m_parameters = new LicenseManagerService.SamlMetadataParameters();
    }
  }
}
