// Stand-in for the directory server (LFDS) behind the LMO library: one client class whose
// methods do the server's work in-process, on the JSON file of each server (see ServerData.cs).
// A server with no file can't be reached. Sign-in checks the user name and password of a user of
// the named organization (Windows sign-in is accepted as is: there is none here); every later call
// must carry the session token that sign-in gave. Trustee names are unique per realm, ignoring
// case. The stand-in grants no licences: an imported user who asks for one is refused with
// InsufficientLicenses.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.LicenseManager.LMO.LicenseManagerService
{
    public class LicenseManagerServiceClient : IDisposable
    {
        private static readonly XNamespace Md = "urn:oasis:names:tc:SAML:2.0:metadata";
        private static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>
        /// Session token to the server file and realm that it signed in to.
        /// </summary>
        private static readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();

        private readonly string _filePath;

        public LicenseManagerServiceClient(string serverName)
        {
            _filePath = Path.Combine(Environment.GetEnvironmentVariable("LMS_STANDIN_DIR") ?? string.Empty, serverName + ".json");
            if (!File.Exists(_filePath))
            {
                throw new IOException(string.Format("No directory server is listening at {0}.", serverName));
            }
        }

        public void Dispose()
        {
        }

        #region Databases and sign-in

        public LicenseDatabase[] GetLicenseDatabases()
        {
            return Load().Realms.Select(r => new LicenseDatabase { RealmName = r.Name }).ToArray();
        }

        public string LoginWindows(LicenseDatabase database)
        {
            return NewSession(FindRealm(Load(), database));
        }

        public string LoginObnevio(LicenseDatabase database, string organization, string userName, string password)
        {
            var realm = FindRealm(Load(), database);
            var organizationName = (organization ?? string.Empty).Trim('(', ')');
            var user = realm.Users.FirstOrDefault(u => SameName(u.Name, userName) &&
                realm.Organizations.Any(o => o.ID == u.ContainerID && SameName(o.Name, organizationName)));
            if (user == null || user.Password == null || user.Password != password)
            {
                throw new LicenseManagerFault("The organization, user name or password is incorrect.");
            }
            return NewSession(realm);
        }

        #endregion

        #region Organizations, users and groups

        public Container[] GetContainers(string token, LicenseDatabase database)
        {
            return Read(token, database, r => r.Organizations.Select(o => Describe(r, o)).ToArray());
        }

        public Container GetContainer(string token, LicenseDatabase database, int id)
        {
            return Read(token, database, r => Describe(r, FindOrganization(r, id)));
        }

        public User[] GetUsersByContainer(string token, LicenseDatabase database, int containerId)
        {
            return Read(token, database, r =>
            {
                var organization = FindOrganization(r, containerId);
                return r.Users.Where(u => u.ContainerID == organization.ID).Select(Copy).ToArray();
            });
        }

        public Group[] GetGroupsByContainer(string token, LicenseDatabase database, int containerId)
        {
            return Read(token, database, r =>
            {
                var organization = FindOrganization(r, containerId);
                return r.Groups.Where(g => g.ContainerID == organization.ID).ToArray();
            });
        }

        public User GetUser(string token, LicenseDatabase database, string sid)
        {
            return Read(token, database, r => Copy(FindUser(r, sid)));
        }

        public Group GetGroup(string token, LicenseDatabase database, string sid)
        {
            return Read(token, database, r => FindGroup(r, sid));
        }

        public int UpdateUser(string token, LicenseDatabase database, User user)
        {
            return Change(token, database, r =>
            {
                FindUser(r, user.SID).PasswordUsesLeft = user.PasswordUsesLeft;
                return 0;
            });
        }

        /// <returns>The SID of the new group.</returns>
        public string RegisterGroup(string token, LicenseDatabase database, Group group)
        {
            return Change(token, database, r =>
            {
                FindOrganization(r, group.ContainerID);
                CheckNameFree(r, group.Name);
                var registered = new Group { SID = NewSid(r), Name = group.Name, ContainerID = group.ContainerID, Members = new string[0] };
                r.Groups.Add(registered);
                return registered.SID;
            });
        }

        public int SetGroupMembers(string token, LicenseDatabase database, string groupSid, string[] memberSids)
        {
            return Change(token, database, r =>
            {
                FindGroup(r, groupSid).Members = memberSids;
                return 0;
            });
        }

        public AttributeDefinition[] GetAttributeDefinitions(string token, LicenseDatabase database)
        {
            return Read(token, database, r => r.AttributeDefinitions.ToArray());
        }

        public int RegisterAttributeDefinition(string token, LicenseDatabase database, AttributeDefinition definition)
        {
            return Change(token, database, r =>
            {
                if (r.AttributeDefinitions.Any(a => a.URI == definition.URI))
                {
                    throw new LicenseManagerFault(string.Format("The attribute {0} is already defined.", definition.URI));
                }
                r.AttributeDefinitions.Add(definition);
                return 0;
            });
        }

        /// <summary>
        /// Creates each user of the sync batch (Users/User elements, in any namespace), or gives its
        /// result an error.
        /// </summary>
        public UserImportResult[] ImportUserList(string token, LicenseDatabase database, string syncBatch)
        {
            return Change(token, database, r => XDocument.Parse(syncBatch).Root.Elements().Where(e => e.Name.LocalName == "User")
                .Select(u => Import(r, u)).ToArray());
        }

        #endregion

        #region Identity providers

        public int RegisterIdentityProvider(string token, LicenseDatabase database, IdentityProvider provider)
        {
            return Change(token, database, r =>
            {
                if (r.IdentityProviders.Any(p => SameName(p.Name, provider.Name)))
                {
                    throw new LicenseManagerFault(string.Format("An identity provider named {0} already exists.", provider.Name));
                }
                var registered = new StoredIdentityProvider
                {
                    ID = r.IdentityProviders.Select(p => p.ID).DefaultIfEmpty(0).Max() + 1,
                    Name = provider.Name,
                    Host = provider.Host,
                    IdentityProviderType = provider.IdentityProviderType,
                    Configurations = new Dictionary<string, string>(provider.Configurations ?? new Dictionary<string, string>()),
                    Certificates = provider.Certificates,
                };
                r.IdentityProviders.Add(registered);
                return registered.ID;
            });
        }

        public int UnregisterIdentityProvider(string token, LicenseDatabase database, int id)
        {
            return Change(token, database, r =>
            {
                r.IdentityProviders.Remove(FindProvider(r, id));
                r.ADGSRules.RemoveAll(rule => rule.IdentityProviderID == id);
                return 0;
            });
        }

        /// <summary>
        /// The stand-in has no options to unregister with, so this is Unregister.
        /// </summary>
        public int UnregisterIdentityProviderEx(string token, LicenseDatabase database, int id, int flags)
        {
            return UnregisterIdentityProvider(token, database, id);
        }

        /// <summary>
        /// Changes only the fields that the helper carries; configuration keys not sent are kept.
        /// </summary>
        public int UpdateIdentityProvider(string token, LicenseDatabase database, IdentityProviderUpdateHelper update)
        {
            return Change(token, database, r =>
            {
                var provider = FindProvider(r, update.ID);
                provider.Name = update.Name ?? provider.Name;
                provider.Host = update.Host ?? provider.Host;
                foreach (var configuration in update.Configurations ?? new Dictionary<string, string>())
                {
                    provider.Configurations[configuration.Key] = configuration.Value;
                }
                return 0;
            });
        }

        public AccessControlEntry[] GetIdentityProviderACEs(string token, LicenseDatabase database, int id)
        {
            return Read(token, database, r => FindProvider(r, id).ACEs ?? new AccessControlEntry[0]);
        }

        /// <returns>-1 when all are set; else the index of the first ACE whose trustee the realm
        /// doesn't have, and nothing is set.</returns>
        public int SetIdentityProviderACEs(string token, LicenseDatabase database, int id, AccessControlEntry[] aces)
        {
            return Change(token, database, r =>
            {
                var provider = FindProvider(r, id);
                var unknown = Array.FindIndex(aces, ace => !r.Users.Any(u => SameName(u.SID, ace.TrusteeSID)) &&
                                                           !r.Groups.Any(g => SameName(g.SID, ace.TrusteeSID)));
                if (unknown == -1)
                {
                    provider.ACEs = aces;
                }
                return unknown;
            });
        }

        public ADGSRule[] GetADGSRulesByIdentityProvider(string token, LicenseDatabase database, int id)
        {
            return Read(token, database, r =>
            {
                var provider = FindProvider(r, id);
                return r.ADGSRules.Where(rule => rule.IdentityProviderID == provider.ID).ToArray();
            });
        }

        public SamlSettings GetSamlSettings(string token, LicenseDatabase database, int id)
        {
            return Read(token, database, r => Settings(r, id));
        }

        /// <summary>
        /// Contacts and claim mappings are not taken from here; they have their own calls.
        /// </summary>
        public int SetSamlSettings(string token, LicenseDatabase database, SamlSettings settings)
        {
            return Change(token, database, r =>
            {
                var kept = Settings(r, settings.ProviderID);
                var stored = JsonConvert.DeserializeObject<SamlSettings>(JsonConvert.SerializeObject(settings));
                stored.Contacts = kept.Contacts;
                stored.ClaimMappings = kept.ClaimMappings;
                FindProvider(r, settings.ProviderID).SamlSettings = stored;
                return 0;
            });
        }

        public int SetClaimMappings(string token, LicenseDatabase database, int id, ClaimMapping[] claimMappings)
        {
            return Change(token, database, r =>
            {
                Settings(r, id).ClaimMappings = claimMappings;
                return 0;
            });
        }

        public int SetSamlContacts(string token, LicenseDatabase database, int id, SamlContact[] contacts)
        {
            return Change(token, database, r =>
            {
                Settings(r, id).Contacts = contacts;
                return 0;
            });
        }

        /// <summary>
        /// Reads the entity ID (as Issuer), the first single sign-on location and binding (as
        /// Endpoint and EndpointBindingType) and the signing certificate of IdP metadata.
        /// </summary>
        public SamlMetadata ParseSamlIdPMetadata(string token, LicenseDatabase database, string metadata)
        {
            return Read(token, database, r =>
            {
                XDocument document;
                try
                {
                    document = XDocument.Parse(metadata);
                }
                catch (XmlException ex)
                {
                    throw new LicenseManagerFault("The metadata is not valid XML: " + ex.Message);
                }
                var entity = document.Descendants(Md + "EntityDescriptor").FirstOrDefault(e => e.Element(Md + "IDPSSODescriptor") != null);
                if (entity == null)
                {
                    throw new LicenseManagerFault("The metadata describes no identity provider.");
                }
                var idp = entity.Element(Md + "IDPSSODescriptor");
                var singleSignOn = idp.Element(Md + "SingleSignOnService");
                var certificate = idp.Elements(Md + "KeyDescriptor").Where(k => (string)k.Attribute("use") != "encryption")
                    .Descendants(Ds + "X509Certificate").FirstOrDefault();
                return new SamlMetadata
                {
                    Certificate = certificate == null ? null : string.Concat(certificate.Value.Where(c => !char.IsWhiteSpace(c))),
                    SamlSettings = new SamlSettings
                    {
                        Issuer = (string)entity.Attribute("entityID"),
                        Endpoint = (string)singleSignOn?.Attribute("Location"),
                        EndpointBindingType = (string)singleSignOn?.Attribute("Binding"),
                    },
                };
            });
        }

        /// <summary>
        /// SP metadata from the provider's SAML settings: Issuer is the entity ID, Endpoint and
        /// EndpointBindingType the assertion consumer service.
        /// </summary>
        public string GenerateSPMetadata(string token, LicenseDatabase database, int id, SamlMetadataParameters parameters)
        {
            return Read(token, database, r =>
            {
                var settings = Settings(r, id);
                var entity = new XElement(Md + "EntityDescriptor", new XAttribute("entityID", settings.Issuer ?? string.Empty),
                    new XElement(Md + "SPSSODescriptor",
                        new XAttribute("AuthnRequestsSigned", settings.SignAuthnrequest),
                        new XAttribute("protocolSupportEnumeration", "urn:oasis:names:tc:SAML:2.0:protocol"),
                        settings.NameIdFormat == null ? null : new XElement(Md + "NameIDFormat", settings.NameIdFormat),
                        new XElement(Md + "AssertionConsumerService",
                            new XAttribute("Binding", settings.EndpointBindingType ?? "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"),
                            new XAttribute("Location", settings.Endpoint ?? string.Empty),
                            new XAttribute("index", 0))));
                if (parameters?.ExpirationDate != null)
                {
                    entity.Add(new XAttribute("validUntil", XmlConvert.ToString(parameters.ExpirationDate.Value, XmlDateTimeSerializationMode.Utc)));
                }
                if (settings.Organization != null)
                {
                    entity.Add(new XElement(Md + "Organization",
                        new XElement(Md + "OrganizationName", new XAttribute(XNamespace.Xml + "lang", "en"), settings.Organization.Name),
                        new XElement(Md + "OrganizationDisplayName", new XAttribute(XNamespace.Xml + "lang", "en"), settings.Organization.DisplayName),
                        new XElement(Md + "OrganizationURL", new XAttribute(XNamespace.Xml + "lang", "en"), settings.Organization.Url)));
                }
                foreach (var contact in settings.Contacts ?? new SamlContact[0])
                {
                    entity.Add(new XElement(Md + "ContactPerson", new XAttribute("contactType", contact.ContactType.ToString().ToLowerInvariant()),
                        contact.Company == null ? null : new XElement(Md + "Company", contact.Company),
                        contact.GivenName == null ? null : new XElement(Md + "GivenName", contact.GivenName),
                        contact.SurName == null ? null : new XElement(Md + "SurName", contact.SurName),
                        contact.EmailAddress == null ? null : new XElement(Md + "EmailAddress", contact.EmailAddress),
                        contact.TelephoneNumber == null ? null : new XElement(Md + "TelephoneNumber", contact.TelephoneNumber)));
                }
                return entity.ToString();
            });
        }

        /// <summary>
        /// Opens a TCP connection to the host and port of the provider's ldap:// Host.
        /// </summary>
        public void TestIdentityProviderLdapConnection(string token, LicenseDatabase database, int id)
        {
            var host = Read(token, database, r => FindProvider(r, id).Host);
            Uri uri;
            if (host == null || !Uri.TryCreate(host, UriKind.Absolute, out uri) || uri.Scheme != "ldap")
            {
                throw new LicenseManagerFault(string.Format("The host {0} is not an ldap:// address.", host));
            }
            var port = uri.Port > 0 ? uri.Port : 389;
            using (var client = new TcpClient())
            {
                try
                {
                    if (!client.ConnectAsync(uri.Host, port).Wait(TimeSpan.FromSeconds(10)))
                    {
                        throw new TimeoutException("No answer.");
                    }
                }
                catch (Exception ex)
                {
                    throw new LicenseManagerFault(string.Format("Can't connect to the LDAP server {0}:{1}: {2}", uri.Host, port, ex.GetBaseException().Message));
                }
            }
        }

        public void CacheIdentityProviderDirectoryGroups(string token, LicenseDatabase database, int id, SidAndName[] groups)
        {
            Change(token, database, r => FindProvider(r, id).DirectoryGroups = groups);
        }

        #endregion

        #region Helpers

        private ServerData Load()
        {
            return JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(_filePath));
        }

        private T Read<T>(string token, LicenseDatabase database, Func<Realm, T> work)
        {
            return Run(token, database, work, false);
        }

        private T Change<T>(string token, LicenseDatabase database, Func<Realm, T> work)
        {
            return Run(token, database, work, true);
        }

        private T Run<T>(string token, LicenseDatabase database, Func<Realm, T> work, bool save)
        {
            var data = Load();
            var realm = FindRealm(data, database);
            string session;
            lock (Sessions)
            {
                Sessions.TryGetValue(token ?? string.Empty, out session);
            }
            if (session != SessionKey(realm))
            {
                throw new LicenseManagerFault("The session is not valid: sign in first.");
            }
            var result = work(realm);
            if (save)
            {
                File.WriteAllText(_filePath, JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented));
            }
            return result;
        }

        private string SessionKey(Realm realm)
        {
            return _filePath + "|" + realm.Name;
        }

        private string NewSession(Realm realm)
        {
            var token = Guid.NewGuid().ToString("N");
            lock (Sessions)
            {
                Sessions[token] = SessionKey(realm);
            }
            return token;
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static Realm FindRealm(ServerData data, LicenseDatabase database)
        {
            return data.Realms.FirstOrDefault(r => SameName(r.Name, database?.RealmName)) ??
                throw new LicenseManagerFault(string.Format("The server has no database {0}.", database?.RealmName));
        }

        private static Container FindOrganization(Realm realm, int id)
        {
            return realm.Organizations.FirstOrDefault(o => o.ID == id) ??
                throw new LicenseManagerFault(string.Format("The organization {0} does not exist.", id));
        }

        private static StoredUser FindUser(Realm realm, string sid)
        {
            return realm.Users.FirstOrDefault(u => SameName(u.SID, sid)) ??
                throw new LicenseManagerFault(string.Format("No user has the SID {0}.", sid));
        }

        private static Group FindGroup(Realm realm, string sid)
        {
            return realm.Groups.FirstOrDefault(g => SameName(g.SID, sid)) ??
                throw new LicenseManagerFault(string.Format("No group has the SID {0}.", sid));
        }

        private static StoredIdentityProvider FindProvider(Realm realm, int id)
        {
            return realm.IdentityProviders.FirstOrDefault(p => p.ID == id) ??
                throw new LicenseManagerFault(string.Format("The identity provider {0} does not exist.", id));
        }

        private static SamlSettings Settings(Realm realm, int id)
        {
            var provider = FindProvider(realm, id);
            return provider.SamlSettings ?? (provider.SamlSettings = new SamlSettings { ProviderID = id });
        }

        private static string TrusteeNameError(Realm realm, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "InvalidName: a trustee needs a name.";
            }
            if (realm.Users.Any(u => SameName(u.Name, name)) || realm.Groups.Any(g => SameName(g.Name, name)))
            {
                return string.Format("NameAlreadyExists: the realm already has a trustee named {0}.", name);
            }
            return null;
        }

        private static void CheckNameFree(Realm realm, string name)
        {
            var error = TrusteeNameError(realm, name);
            if (error != null)
            {
                throw new LicenseManagerFault(error);
            }
        }

        private static string NewSid(Realm realm)
        {
            return realm.DomainSid + "-" + realm.NextRid++;
        }

        /// <summary>
        /// Copies a container, naming the organization right under the root that holds it.
        /// </summary>
        private static Container Describe(Realm realm, Container organization)
        {
            var top = organization;
            while (top != null && top.ID != 1 && top.ParentID != 1)
            {
                top = realm.Organizations.FirstOrDefault(o => o.ID == top.ParentID);
            }
            return new Container
            {
                ID = organization.ID,
                ParentID = organization.ParentID,
                Name = organization.Name,
                EffectiveNamespace = top == null || top.ID == 1 ? null : top.Name,
            };
        }

        private static User Copy(User user)
        {
            return new User { SID = user.SID, Name = user.Name, ContainerID = user.ContainerID, PasswordUsesLeft = user.PasswordUsesLeft };
        }

        private static IEnumerable<XElement> Children(XElement parent, string listName, string itemName)
        {
            return parent.Elements().Where(e => e.Name.LocalName == listName).Elements().Where(e => e.Name.LocalName == itemName);
        }

        private static UserImportResult Import(Realm realm, XElement element)
        {
            var name = (string)element.Attribute("Name");
            int containerId;
            var result = new UserImportResult { Name = name };
            if (!int.TryParse((string)element.Attribute("ContainerId"), out containerId) || !realm.Organizations.Any(o => o.ID == containerId))
            {
                result.Error = string.Format("UnknownOrganization: the organization {0} does not exist.", (string)element.Attribute("ContainerId"));
            }
            else
            {
                result.Error = TrusteeNameError(realm, name) ?? (Children(element, "Licenses", "License").Any(l => l.Value.Length > 0)
                    ? string.Format("InsufficientLicenses: no licence is left for {0}.", name) : null);
            }
            if (result.Error == null)
            {
                var user = new StoredUser
                {
                    SID = NewSid(realm),
                    Name = name,
                    ContainerID = containerId,
                    Comments = (string)element.Attribute("Comments"),
                    Salt = (string)element.Attribute("Salt"),
                    DerivedPassword = (string)element.Attribute("DerivedPassword"),
                    Flags = (string)element.Attribute("Flags"),
                    Attributes = Children(element, "Attributes", "Attribute").ToDictionary(a => (string)a.Attribute("name"), a => (string)a.Attribute("value")),
                    Claims = Children(element, "Claims", "Claim").ToDictionary(c => (string)c.Attribute("name"),
                        c => c.Elements().Where(v => v.Name.LocalName == "Value").Select(v => v.Value).ToArray()),
                };
                realm.Users.Add(user);
                result.SID = user.SID;
            }
            return result;
        }

        #endregion
    }
}
