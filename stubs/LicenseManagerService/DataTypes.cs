// Stand-in for the directory server's service contract: the data types that the LMO library
// sends and receives. Only the members that the LMO files use are here.
using System;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO.LicenseManagerService
{
    /// <summary>
    /// A fault that the server reports; its message is the server's.
    /// </summary>
    public class LicenseManagerFault : Exception
    {
        public LicenseManagerFault(string message) : base(message)
        {
        }
    }

    public class LicenseDatabase
    {
        public string RealmName { get; set; }
    }

    /// <summary>
    /// An organization. ID 1 is the root.
    /// </summary>
    public class Container
    {
        public int ID { get; set; }
        public int ParentID { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Set by the server on what it returns: the name of the organization right under the root
        /// that holds this one.
        /// </summary>
        public string EffectiveNamespace { get; set; }
    }

    public class User
    {
        public string SID { get; set; }
        public string Name { get; set; }
        public int ContainerID { get; set; }
        public int PasswordUsesLeft { get; set; } = -1;
    }

    public class Group
    {
        public string SID { get; set; }
        public string Name { get; set; }
        public int ContainerID { get; set; }
        public string[] Members { get; set; }
    }

    public class AttributeDefinition
    {
        public string URI { get; set; }
        public int DataType { get; set; }
    }

    public class UserImportResult
    {
        public string Name { get; set; }
        public string SID { get; set; }
        public string Error { get; set; }
    }

    public class TokenSigningCertificate
    {
        public string Thumbprint { get; set; }
        public string Certificate { get; set; }
    }

    public class IdentityProvider
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public int IdentityProviderType { get; set; }
        public Dictionary<string, string> Configurations { get; set; }
        public TokenSigningCertificate[] Certificates { get; set; }
    }

    /// <summary>
    /// The fields of an identity provider to update; a null field is left as it is.
    /// </summary>
    public class IdentityProviderUpdateHelper
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public Dictionary<string, string> Configurations { get; set; }
    }

    public class AccessControlEntry
    {
        public string TrusteeSID { get; set; }
        public int AccessMask { get; set; }
    }

    /// <summary>
    /// A directory group synchronization rule of an identity provider.
    /// </summary>
    public class ADGSRule
    {
        public int ID { get; set; }
        public int IdentityProviderID { get; set; }
        public string Name { get; set; }
    }

    public class SidAndName
    {
        public string SID { get; set; }
        public string Name { get; set; }
    }

    public enum SamlContactType
    {
        Technical = 0,
        Support = 1,
        Administrative = 2,
        Billing = 3,
        Other = 4
    }

    public class SamlContact
    {
        public string GivenName { get; set; }
        public string SurName { get; set; }
        public string EmailAddress { get; set; }
        public string TelephoneNumber { get; set; }
        public string Company { get; set; }
        public SamlContactType ContactType { get; set; }
    }

    public class ClaimMapping
    {
        public string Target { get; set; }
        public string Source { get; set; }
        public string Format { get; set; }
    }

    public class SamlOrganization
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Url { get; set; }
    }

    public class SamlSettings
    {
        public int ProviderID { get; set; }
        public bool EnableFederation { get; set; }
        public string AuthnContext { get; set; }
        public string AuthnRequestSignatureMethod { get; set; }
        public string AuthnRequestDigestMethod { get; set; }
        public string Endpoint { get; set; }
        public string EndpointBindingType { get; set; }
        public string Issuer { get; set; }
        public string NameIdFormat { get; set; }
        public bool IgnoreCertChainValidation { get; set; }
        public bool IgnoreAudienceRestriction { get; set; }
        public bool ServiceProviderCertUseMachineStore { get; set; }
        public string ServiceProviderCertificateStore { get; set; }
        public string ServiceProviderCertificateThumbprint { get; set; }
        public bool SignAuthnrequest { get; set; }
        public SamlOrganization Organization { get; set; }
        public SamlContact[] Contacts { get; set; }
        public ClaimMapping[] ClaimMappings { get; set; }
    }

    public class SamlMetadata
    {
        public string Certificate { get; set; }
        public SamlSettings SamlSettings { get; set; }
    }

    public class SamlMetadataParameters
    {
        public DateTime? ExpirationDate { get; set; }
    }

    public class FederationMetadata
    {
        public string Issuer { get; set; }
        public string Endpoint { get; set; }
        public string[] Certificates { get; set; }
    }

    public class TrusteeClaims
    {
        public Dictionary<string, byte[][]> BinaryClaims { get; set; }
        public Dictionary<string, string[]> StringClaims { get; set; }
    }
}
