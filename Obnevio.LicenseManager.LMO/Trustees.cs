using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// An organization of the database. ID 1 is the root.
  /// </summary>
  public class Container
  {
    private readonly LicenseManagerService.Container m_Container;

    internal Container(LicenseManagerService.Container container)
    {
      m_Container = container;
    }

    public int ID
    {
      get { return m_Container.ID; }
    }

    public int ParentID
    {
      get { return m_Container.ParentID; }
    }

    public string Name
    {
      get { return m_Container.Name; }
    }

    /// <summary>
    /// The name of the organization right under the root that holds this one.
    /// </summary>
    public string EffectiveNamespace
    {
      get { return m_Container.EffectiveNamespace; }
    }
  }

  public class User
  {
    protected Database m_Database;
    protected LicenseManagerService.User m_User;

    internal User(Database database, LicenseManagerService.User user)
    {
      m_Database = database;
      m_User = user;
    }

    public string SIDString
    {
      get { return m_User.SID; }
    }

    public string Name
    {
      get { return m_User.Name; }
    }
  }

  /// <summary>
  /// A user of the directory server's own, who signs in with a password.
  /// </summary>
  public class ObnevioUser : User
  {
    internal ObnevioUser(Database database, LicenseManagerService.User user) : base(database, user)
    {
    }

    /// <summary>
    /// 0 makes the user change the password at the next sign-in. Call Update to send it.
    /// </summary>
    public int PasswordUsesLeft
    {
      get { return m_User.PasswordUsesLeft; }
      set { m_User.PasswordUsesLeft = value; }
    }

    public void Update()
    {
      m_Database.Call((client) => { return client.UpdateUser(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_User); });
    }
  }

  public class Group
  {
    private readonly Database m_Database;
    private readonly LicenseManagerService.Group m_Group;

    internal Group(Database database, LicenseManagerService.Group group)
    {
      m_Database = database;
      m_Group = group;
    }

    /// <summary>
    /// Creates a Group object; Register creates the group on the server.
    /// </summary>
    public static Group Create(Database database)
    {
      return new Group(database, new LicenseManagerService.Group());
    }

    public string Name
    {
      get { return m_Group.Name; }
      set { m_Group.Name = value; }
    }

    public int ContainerID
    {
      get { return m_Group.ContainerID; }
      set { m_Group.ContainerID = value; }
    }

    /// <summary>
    /// Null until the group is registered.
    /// </summary>
    public string SIDString
    {
      get { return m_Group.SID; }
    }

    public void Register()
    {
      m_Group.SID = m_Database.Call((client) => { return client.RegisterGroup(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_Group); });
    }

    /// <summary>
    /// Replaces the group's members with the trustees of these SIDs.
    /// </summary>
    public void SetMembers(List<string> memberSids)
    {
      m_Database.Call((client) => { return client.SetGroupMembers(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_Group.SID, memberSids.ToArray()); });
      m_Group.Members = memberSids.ToArray();
    }
  }

  public class AttributeDefinition
  {
    private readonly Database m_Database;
    private readonly LicenseManagerService.AttributeDefinition m_Definition;

    internal AttributeDefinition(Database database, LicenseManagerService.AttributeDefinition definition)
    {
      m_Database = database;
      m_Definition = definition;
    }

    /// <summary>
    /// Creates an AttributeDefinition object; Register creates it on the server.
    /// </summary>
    public static AttributeDefinition Create(Database database)
    {
      return new AttributeDefinition(database, new LicenseManagerService.AttributeDefinition());
    }

    public AttributeValueType DataType
    {
      get { return (AttributeValueType)m_Definition.DataType; }
      set { m_Definition.DataType = (int)value; }
    }

    public string URI
    {
      get { return m_Definition.URI; }
      set { m_Definition.URI = value; }
    }

    public void Register()
    {
      m_Database.Call((client) => { return client.RegisterAttributeDefinition(m_Database.GetSessionToken(), m_Database.LicenseDatabase, m_Definition); });
    }
  }

  /// <summary>
  /// The outcome for one user of an import: the new SID, or the error.
  /// </summary>
  public class UserImportResult
  {
    private readonly LicenseManagerService.UserImportResult m_Result;

    internal UserImportResult(LicenseManagerService.UserImportResult result)
    {
      m_Result = result;
    }

    public string Error
    {
      get { return m_Result.Error; }
    }

    public string SID
    {
      get { return m_Result.SID; }
    }
  }
}
