using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// One database (realm) of a license manager server. Sign in first: every other call carries
  /// the session token that sign-in gives.
  /// </summary>
  public class Database
  {
    private readonly Server m_Server;
    private readonly LicenseManagerService.LicenseDatabase m_LicenseDatabase;
    private string m_SessionToken;

    internal Database(Server server, LicenseManagerService.LicenseDatabase database)
    {
      m_Server = server;
      m_LicenseDatabase = database;
    }

    public string RealmName
    {
      get { return m_LicenseDatabase.RealmName; }
    }

    public Server Server
    {
      get { return m_Server; }
    }

    public LicenseManagerService.LicenseDatabase LicenseDatabase
    {
      get { return m_LicenseDatabase; }
    }

    public string GetSessionToken()
    {
      return m_SessionToken;
    }

    public void LoginWindows()
    {
      m_SessionToken = Call((client) => { return client.LoginWindows(m_LicenseDatabase); });
    }

    public void LoginObnevio(string organization, string userName, string password)
    {
      m_SessionToken = Call((client) => { return client.LoginObnevio(m_LicenseDatabase, organization, userName, password); });
    }

    public List<Container> GetAllContainers()
    {
      return Call((client) => { return client.GetContainers(m_SessionToken, m_LicenseDatabase).Select((c) => { return new Container(c); }).ToList(); });
    }

    public Container GetContainer(int id)
    {
      return Call((client) => { return new Container(client.GetContainer(m_SessionToken, m_LicenseDatabase, id)); });
    }

    public List<User> GetUsersByContainer(int containerId)
    {
      return Call((client) => { return client.GetUsersByContainer(m_SessionToken, m_LicenseDatabase, containerId).Select((u) => { return new User(this, u); }).ToList(); });
    }

    public List<Group> GetGroupsByContainer(int containerId)
    {
      return Call((client) => { return client.GetGroupsByContainer(m_SessionToken, m_LicenseDatabase, containerId).Select((g) => { return new Group(this, g); }).ToList(); });
    }

    public Group GetGroup(string sid)
    {
      return Call((client) => { return new Group(this, client.GetGroup(m_SessionToken, m_LicenseDatabase, sid)); });
    }

    /// <summary>
    /// Every user of the directory server's own is an <see cref="ObnevioUser"/>.
    /// </summary>
    public User GetUser(string sid)
    {
      return Call((client) => { return new ObnevioUser(this, client.GetUser(m_SessionToken, m_LicenseDatabase, sid)); });
    }

    public List<AttributeDefinition> GetAllAttributeDefinitions()
    {
      return Call((client) => { return client.GetAttributeDefinitions(m_SessionToken, m_LicenseDatabase).Select((a) => { return new AttributeDefinition(this, a); }).ToList(); });
    }

    /// <summary>
    /// Imports the users of a sync batch; each result tells the new SID or the user's error.
    /// </summary>
    public List<UserImportResult> ImportUserList(string wellformedSyncBatch)
    {
      return Call((client) => { return client.ImportUserList(m_SessionToken, m_LicenseDatabase, wellformedSyncBatch).Select((r) => { return new UserImportResult(r); }).ToList(); });
    }

    /// <summary>
    /// Runs one service call, and rethrows its failure in the form that Utils.ConvertLMException
    /// returns.
    /// </summary>
    internal T Call<T>(Func<LicenseManagerService.LicenseManagerServiceClient, T> call)
    {
      try
      {
        using (var client = m_Server.GetServiceInterface())
        {
          return call(client.Client);
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }
  }
}
