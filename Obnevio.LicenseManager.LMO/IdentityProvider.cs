using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// Client-side wrapper for one identity provider on the license manager server. It records which
  /// fields change so that Update sends only those fields.
  /// </summary>
  public class IdentityProvider
  {    
    protected Database m_Database;
    protected Obnevio.LicenseManager.LMO.LicenseManagerService.IdentityProvider m_IdentityProvider;
    /// <summary>
    /// Configuration keys changed through SetConfiguration since the last successful Update. Update
    /// sends the current values of only these keys.
    /// </summary>
    protected HashSet<string> m_DirtyKeys;

    /// <summary>
    /// Bit set of the fields changed since the last Register or Update. Update sends only the
    /// fields whose bit is set.
    /// </summary>
    private ChangeFlags m_Dirty;
    private IEnumerable<TokenSigningCertificate> m_Certificates;

    /// <summary>
    /// Each member is a distinct bit so that several can be combined with |=. A new member needs
    /// the next free bit, such as 0x0008.
    /// </summary>
    enum ChangeFlags
    {
      Name = 0x0001,
      Configurations = 0x0002,
      Host = 0x0004,
    }

    public Database Database
    {
      get { return m_Database; }
    }

    public int ID
    {
      get { return m_IdentityProvider.ID; }
    }

    public string Name
    {
      get { return m_IdentityProvider.Name; }
      set { m_IdentityProvider.Name = value; m_Dirty |= ChangeFlags.Name; }
    }

    /// <summary>
    /// Should start with:
    ///     <para>• ldap://: for directory identity providers</para>
    ///     <para>• https://: for token service identity providers</para>
    /// </summary>
    public string Host
    {
      get { return m_IdentityProvider.Host; }
      set { m_IdentityProvider.Host = value; m_Dirty |= ChangeFlags.Host; }
    }

    public IdentityProviderType IdentityProviderType
    {
      get { return (IdentityProviderType)m_IdentityProvider.IdentityProviderType; }
      set 
      {
        // The type can be changed only before Register gives the provider a positive server ID. A
        // provider loaded from the server has a positive ID, so setting its type throws.
        if (m_IdentityProvider.ID > 0)
        {
          throw new InvalidOperationException();
        }
        m_IdentityProvider.IdentityProviderType = (int)value; 
      }
    }

    /// <summary>
    /// This returns the live dictionary. Callers should change values through SetConfiguration,
    /// because changes made any other way are not recorded and Update skips them.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> Configurations
    {
      get { return m_IdentityProvider.Configurations; }
    }

    public IEnumerable<TokenSigningCertificate> Certificates
    {
      get { return m_Certificates; }
    }


    /// <summary>
    /// Constructor for a new identity provider.  Use the Register method to create 
    /// the identity provider on the server.
    /// </summary>
    /// <param name="database">Database object that this identity provider is a part of.</param>
    internal IdentityProvider(Database database)
    {
      m_Database = database;
      m_IdentityProvider = new LicenseManagerService.IdentityProvider();
      // SetConfiguration writes into this dictionary by key, so it must not be null.
      m_IdentityProvider.Configurations = new Dictionary<string, string>();
      m_DirtyKeys = new HashSet<string>();
      m_Certificates = new List<TokenSigningCertificate>();
    }

    /// <summary>
    /// Constructor for an existing identity provider loaded from the license manager server.
    /// </summary>
    /// <param name="database">Database object that this identity provider is a part of.</param>
    /// <param name="provider">Object that identity provider information is 
    /// retrieved from.</param>
    internal IdentityProvider(Database database, LicenseManagerService.IdentityProvider provider)
    {
      m_Database = database;
      m_IdentityProvider = provider;
      m_DirtyKeys = new HashSet<string>();
      // Select is lazy. Each enumeration of Certificates creates new TokenSigningCertificate
      // wrappers, so wrappers from two enumerations are different objects.
      m_Certificates = provider.Certificates.Select((lmsTsc) => { return new TokenSigningCertificate(database, lmsTsc); });
    }

    #region Methods

    /// <summary>
    /// Creates an IdentityProvider object within the local database.  Use the Register method to
    /// create the IdentityProvider object on the server.
    /// </summary>
    /// <param name="database">Database object to create the identity provider object within.</param>
    /// <returns>IdentityProvider object that has been created.</returns>
    public static IdentityProvider Create(Database database)
    {
      return new IdentityProvider(database);
    }

    /// <summary>
    /// Registers this identity provider with the license manager server.
    /// </summary>
    public int Register()
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface())
        {
          // Register sends the whole object, and the ID the server returns replaces the local one.
          // After this, the provider type can no longer be set.
          m_IdentityProvider.ID = client.Client.RegisterIdentityProvider(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider);
          // All fields were just sent, so no field is pending.
          m_Dirty = 0;
          return 0;
        }
      }
      catch (Exception ex)
      {
        // Every failure, from the service or elsewhere, is rethrown in the form that
        // Utils.ConvertLMException returns.
        throw Utils.ConvertLMException(ex);
      }
    }

    /// <summary>
    /// Unregisters the identity provider from the license manager server.
    /// </summary>
    public int Unregister()
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface())
        {
          return client.Client.UnregisterIdentityProvider(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID);
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    /// <summary>
    /// Unregisters the identity provider from the license manager server with additional options.
    /// </summary>
    /// <param name="flags">Additional options for identity provider unregistration.</param>
    public int UnregisterEx(int flags)
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface())
        {
          return client.Client.UnregisterIdentityProviderEx(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID, flags);
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    /// <summary>
    /// Updates an already registered identity provider on the license manager server.
    /// </summary>
    public int Update()
    {
      try
      {
        // Only the fields marked as changed are set on the helper. For example, after Name is set
        // and SetConfiguration("a", …) is called, the helper carries Name and key "a", and leaves
        // Host and the other keys unset.
        LicenseManagerService.IdentityProviderUpdateHelper updateHelper = new LicenseManagerService.IdentityProviderUpdateHelper();
        updateHelper.ID = m_IdentityProvider.ID;
        if ((m_Dirty & ChangeFlags.Configurations)!= 0)
        {
          updateHelper.Configurations = new Dictionary<string, string>();
          // A key that was set several times is sent once, with its latest value.
          foreach(var key in m_DirtyKeys)
          {
            updateHelper.Configurations[key] = m_IdentityProvider.Configurations[key];
          }
        }
        if ((m_Dirty & ChangeFlags.Name) != 0)
        {
          updateHelper.Name = m_IdentityProvider.Name;
        }
        if ((m_Dirty & ChangeFlags.Host) != 0)
        {
          updateHelper.Host = m_IdentityProvider.Host;
        }

        using (var client = m_Database.Server.GetServiceInterface())
        {
          int ret = client.Client.UpdateIdentityProvider(m_Database.GetSessionToken(), m_Database.LicenseDatabase, updateHelper);
          // Change tracking is reset only after the call returns. If the call throws, the flags
          // and keys stay, so a later Update sends them again.
          m_Dirty = 0;
          m_DirtyKeys.Clear();
          return ret;
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    /// <summary>
    /// Gets all the Access Control Entries (ACEs) of the identity provider.
    /// </summary>
    /// <returns>List of ACEs of the identity provider</returns>
    public List<AccessControlEntry> GetACEs()
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface())
        {
          LicenseManagerService.AccessControlEntry[] aces = client.Client.GetIdentityProviderACEs(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID);
          List<AccessControlEntry> aceList = new List<AccessControlEntry>();
          foreach (LicenseManagerService.AccessControlEntry ace in aces)
          {
            aceList.Add(new AccessControlEntry(ace));
          }
          return aceList;
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    /// <summary>
    /// Set the Access Control Entries (ACEs) of the identity provider.
    /// <param name="aces">List of ACEs of the component using the object</param>
    /// </summary>
    /// <returns>-1 if successful; otherwise, the index number of the object for which the set failed</returns>
    public int SetACEs(List<AccessControlEntry> aces)
    {
      try
      {
        // The array keeps the order of the list. The index that the server returns on failure
        // therefore points at the same position in aces.
        LicenseManagerService.AccessControlEntry[] lmsAces = new LicenseManagerService.AccessControlEntry[aces.Count];
        for (int i = 0; i < aces.Count; i++)
        {
          lmsAces[i] = aces[i].ACE;
        }

        using (var client = m_Database.Server.GetServiceInterface())
        {
          return client.Client.SetIdentityProviderACEs(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID, lmsAces);
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    /// <summary>
    /// Retrieve all ADGS Rules for the identity provider.
    /// </summary>
    /// <returns>Lis of all ADGS Rules for the IdentityProvider.</returns>
    public List<ADGSRule> GetSynchronizationRules()
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface())
        {
          var rules = client.Client.GetADGSRulesByIdentityProvider(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID);
          List<ADGSRule> adgsRules = new List<ADGSRule>();
          foreach (var rule in rules)
          {
            adgsRules.Add(new ADGSRule(m_Database, rule));
          }
          return adgsRules;
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    /// <summary>
    /// The number is stored in its string form, so 389 is stored as "389".
    /// </summary>
    public void SetConfiguration(string key, int value)
    {
      SetConfiguration(key, value.ToString());
    }

    public void SetConfiguration(string key, string value)
    {
      // An existing key is overwritten. The key is marked as changed even when the new value is
      // the same as the old one.
      m_IdentityProvider.Configurations[key] = value;
      m_Dirty |= ChangeFlags.Configurations;
      m_DirtyKeys.Add(key);
    }

    public SamlSettings GetSamlSettings()
    {
      try
      {
        // The SAML, LDAP test and group cache calls use the second service interface.
        using (var client = m_Database.Server.GetServiceInterface2())
        {
          return new SamlSettings(client.Client.GetSamlSettings(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID));
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    public int SetSamlSettings(SamlSettings settings)
    {
      // The settings must belong to this provider. A SamlSettings built with its public
      // constructor needs ProviderID set to this provider's ID first, or this throws.
      if (settings.ProviderID != m_IdentityProvider.ID)
      {
        throw new InvalidOperationException();
      }
      try
      {
        using (var client = m_Database.Server.GetServiceInterface2())
        {
          // The Settings property copies back only the organization. Contacts and claim mappings
          // are sent through SetSamlContacts and SetClaimMappings.
          return client.Client.SetSamlSettings(m_Database.GetSessionToken(), m_Database.LicenseDatabase, settings.Settings);
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    public int SetClaimMappings(List<ClaimMapping> claimMappings)
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface2())
        {
          // Mappings are sent in list order. An empty list sends an empty array.
          var claimMappingArray = claimMappings.Select((cm) => { return cm.Mapping; }).ToArray();
          return client.Client.SetClaimMappings(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID, claimMappingArray);
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    public int SetSamlContacts(List<SamlContact> samlContacts)
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface2())
        {
          // Contacts are sent in list order. An empty list sends an empty array.
          var samlContactArray = samlContacts.Select((sc) => { return sc.Contact; }).ToArray();
          return client.Client.SetSamlContacts(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID, samlContactArray);
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    public SamlMetadata ParseSamlIdPMetadata(string metadata)
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface2())
        {
          return new SamlMetadata(client.Client.ParseSamlIdPMetadata(m_Database.GetSessionToken(), m_Database.LicenseDatabase, metadata));
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }

    }

    public string GenerateSpMetadata(SamlMetadataParameters param)
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface2())
        {
          return client.Client.GenerateSPMetadata(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID, param.LicenseManagerParams);
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    public void TestLdapConnection()
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface2())
        {
          client.Client.TestIdentityProviderLdapConnection(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID);
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    public void CacheDirectoryGroups(Dictionary<string, string> groupsSidName)
    {
      try
      {
        using (var client = m_Database.Server.GetServiceInterface2())
        {
          // Each dictionary key is sent as a SID and its value as the name. Because the keys come
          // from a dictionary, no SID is sent twice.
          client.Client.CacheIdentityProviderDirectoryGroups(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_IdentityProvider.ID, groupsSidName.Select((g) => { return new LicenseManagerService.SidAndName { SID = g.Key, Name = g.Value }; }).ToArray());
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }


    #endregion
  }
}
