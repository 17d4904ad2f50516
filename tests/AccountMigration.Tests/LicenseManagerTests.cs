/*
 * Drives the LMO identity-provider and trustee-claim classes against a directory server instance
 * that each test creates and disposes. Most tests register a directory provider through one helper
 * and act on it. They then check either the provider's own getters or the raw JSON the server
 * stored for the realm. SAML checks parse the generated or supplied metadata as XML, and the LDAP
 * check points the provider at a local TCP listener.
 */
using Newtonsoft.Json.Linq;
using Obnevio.LicenseManager.LMO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;
using Service = Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace AccountMigration.Tests
{
    /// <summary>
    /// The LMO library's identity providers and trustee claims.
    /// </summary>
    public class LicenseManagerTests : IDisposable
    {
        /// <summary>
        /// The SAML 2.0 metadata namespace. Element lookups in the generated SP metadata need it,
        /// since a bare local name would not match.
        /// </summary>
        private static readonly XNamespace Md = "urn:oasis:names:tc:SAML:2.0:metadata";
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own server, and
        /// Dispose releases it afterwards.
        /// </summary>
        private readonly DirectoryServerFile _server = new DirectoryServerFile();
        private readonly Database _database;

        public LicenseManagerTests()
        {
            // Opens the realm named main on the per-test server and logs in before any provider
            // call.
            _database = Server.Connect(DirectoryServerFile.ServerName, false, false).GetDatabaseByRealmName("main");
            _database.LoginObnevio("Sales", "admin", "pw");
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Registers a directory-type provider with BaseDN and an integer Port. The host parameter
        /// lets the LDAP test aim it at a local listener.
        /// </summary>
        private IdentityProvider Register(string host = "ldap://dc01")
        {
            var provider = IdentityProvider.Create(_database);
            provider.Name = "Corp directory";
            provider.Host = host;
            provider.IdentityProviderType = IdentityProviderType.Directory;
            provider.SetConfiguration("BaseDN", "dc=corp");
            provider.SetConfiguration("Port", 389);
            provider.Register();
            return provider;
        }

        /// <summary>
        /// Reads the provider list straight from the server's stored realm, so tests see what was
        /// sent rather than the object's own state.
        /// </summary>
        private JArray StoredProviders()
        {
            return (JArray)_server.Realm["IdentityProviders"];
        }

        [Fact]
        public void IdentityProviderIsRegisteredUpdatedWithOnlyItsChangedFieldsAndUnregistered()
        {
            var provider = Register();
            Assert.Equal(1, provider.ID);
            Assert.Throws<InvalidOperationException>(() => provider.IdentityProviderType = IdentityProviderType.TokenService);

            // A change made past SetConfiguration is not recorded, so Update does not send it.
            ((IDictionary<string, string>)provider.Configurations)["Filter"] = "(objectClass=user)";
            provider.SetConfiguration("BaseDN", "dc=corp,dc=example");
            provider.Name = "Corp";
            provider.Update();

            // Host and Port were not changed after Register yet are still stored, so Update leaves
            // unchanged fields in place. Port, set as the int 389, reads back as the string "389".
            var stored = StoredProviders().Single();
            Assert.Equal("Corp", (string)stored["Name"]);
            Assert.Equal("ldap://dc01", (string)stored["Host"]);
            Assert.Equal("dc=corp,dc=example", (string)stored["Configurations"]["BaseDN"]);
            Assert.Equal("389", (string)stored["Configurations"]["Port"]);
            Assert.Null(stored["Configurations"]["Filter"]);

            // Assert.Empty would throw on a null array, so the list must remain present and empty
            // after Unregister.
            provider.Unregister();
            Assert.Empty(StoredProviders());
        }

        [Fact]
        public void SamlSettingsContactsAndClaimMappingsAreKeptAndMakeTheSpMetadata()
        {
            var provider = Register();
            var settings = provider.GetSamlSettings();
            settings.EnableFederation = true;
            settings.Issuer = "https://lfds.example/sp";
            settings.Endpoint = "https://lfds.example/acs";
            settings.Organization = new SamlOrganization { Name = "Corp", DisplayName = "Corp Inc.", Url = "https://corp.example" };
            provider.SetSamlSettings(settings);
            provider.SetClaimMappings(new List<ClaimMapping> { new ClaimMapping("urn:email", "mail") });
            provider.SetSamlContacts(new List<SamlContact> { new SamlContact { GivenName = "Ann", ContactType = SamlContactType.Support } });

            var kept = provider.GetSamlSettings();
            Assert.True(kept.EnableFederation);
            Assert.Equal("Corp Inc.", kept.Organization.DisplayName);
            Assert.Equal("mail", kept.ClaimMappings.Single().Source);
            Assert.Equal(SamlContactType.Support, kept.SamlContacts.Single().ContactType);
            // A blank SamlSettings is refused, while the filled one above was accepted.
            Assert.Throws<InvalidOperationException>(() => provider.SetSamlSettings(new SamlSettings()));

            // The UTC expiration becomes validUntil with a Z suffix. Issuer becomes entityID, and
            // Endpoint becomes the assertion consumer location.
            var metadata = XElement.Parse(provider.GenerateSpMetadata(new SamlMetadataParameters { ExpirationDate = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc) }));
            Assert.Equal("https://lfds.example/sp", (string)metadata.Attribute("entityID"));
            Assert.Equal("2030-01-02T03:04:05Z", (string)metadata.Attribute("validUntil"));
            Assert.Equal("https://lfds.example/acs", (string)metadata.Descendants(Md + "AssertionConsumerService").Single().Attribute("Location"));
            // SamlContactType.Support is written as the lowercase contactType "support".
            Assert.Equal("support", (string)metadata.Element(Md + "ContactPerson").Attribute("contactType"));
        }

        [Fact]
        public void IdPMetadataIsParsedAndOtherMetadataRefused()
        {
            var provider = Register();
            var parsed = provider.ParseSamlIdPMetadata(
                "<EntityDescriptor xmlns='urn:oasis:names:tc:SAML:2.0:metadata' entityID='https://idp.example/saml'>" +
                "<IDPSSODescriptor protocolSupportEnumeration='urn:oasis:names:tc:SAML:2.0:protocol'>" +
                "<KeyDescriptor use='signing'><KeyInfo xmlns='http://www.w3.org/2000/09/xmldsig#'><X509Data><X509Certificate>\n MIIC AAAA\n </X509Certificate></X509Data></KeyInfo></KeyDescriptor>" +
                "<SingleSignOnService Binding='urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect' Location='https://idp.example/sso'/>" +
                "</IDPSSODescriptor></EntityDescriptor>");

            // The newlines and space inside the certificate text are removed, so the line-broken
            // "MIIC AAAA" becomes "MIICAAAA".
            Assert.Equal("MIICAAAA", parsed.Certificate);
            Assert.Equal("https://idp.example/saml", parsed.SamlSettings.Issuer);
            Assert.Equal("https://idp.example/sso", parsed.SamlSettings.Endpoint);
            Assert.Equal("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", parsed.SamlSettings.EndpointBindingType);
            // An EntityDescriptor with no IDPSSODescriptor is refused.
            Assert.Throws<Exception>(() => provider.ParseSamlIdPMetadata("<EntityDescriptor xmlns='urn:oasis:names:tc:SAML:2.0:metadata'/>"));
        }

        [Fact]
        public void AcesRoundTripAndAnAceForAnUnknownTrusteeIsRefused()
        {
            var provider = Register();
            var admin = new AccessControlEntry(new Service.AccessControlEntry { TrusteeSID = DirectoryServerFile.AdminSid, AccessMask = 3 });

            // SetACEs returns -1 when every entry is accepted. With a second entry whose SID the
            // server does not know, it returns 1, and GetACEs then still yields only the admin
            // entry.
            Assert.Equal(-1, provider.SetACEs(new List<AccessControlEntry> { admin }));
            Assert.Equal(1, provider.SetACEs(new List<AccessControlEntry> { admin, new AccessControlEntry(new Service.AccessControlEntry { TrusteeSID = "S-1-5-21-1-1-1-1" }) }));

            var ace = provider.GetACEs().Single().ACE;
            Assert.Equal(DirectoryServerFile.AdminSid, ace.TrusteeSID);
            Assert.Equal(3, ace.AccessMask);
        }

        [Fact]
        public void LdapConnectionTestReachesTheProvidersHostAndPort()
        {
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var provider = Register("ldap://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port);

            provider.TestLdapConnection();
            listener.Stop();
            // Once the listener stops, the same host and port no longer accept connections, so the
            // test throws.
            Assert.Throws<Exception>(() => provider.TestLdapConnection());
        }

        [Fact]
        public void DirectoryGroupsAreCachedAndSynchronizationRulesReturnedAsStored()
        {
            var provider = Register();

            // Groups are given as SID to name. The name shows up in the first DirectoryGroups
            // entry of the stored provider.
            provider.CacheDirectoryGroups(new Dictionary<string, string> { { "S-1-5-21-9-9-9-513", "Domain Users" } });

            Assert.Equal("Domain Users", (string)StoredProviders().Single()["DirectoryGroups"][0]["Name"]);
            // Two synchronization rules come back, although this test sets none.
            Assert.Equal(2, provider.GetSynchronizationRules().Count);
        }

        [Fact]
        public void RemovedClaimKeepsItsKeyWithANullValue()
        {
            var claims = new TrusteeClaims();
            claims.SetClaim("urn:email", new[] { "ann@corp.example" });

            Assert.Equal(new[] { "ann@corp.example" }, (string[])claims["urn:email"].Value);
            // Removing a claim clears its value but keeps the key: HasClaim stays true and the
            // indexer returns null.
            Assert.True(claims.RemoveClaim("urn:email"));
            Assert.True(claims.HasClaim("urn:email"));
            Assert.Null(claims["urn:email"]);
            // A claim that was never set is different: RemoveClaim returns false and the indexer
            // throws KeyNotFoundException.
            Assert.False(claims.RemoveClaim("urn:phone"));
            Assert.Throws<KeyNotFoundException>(() => claims["urn:phone"]);
        }
    }
}
