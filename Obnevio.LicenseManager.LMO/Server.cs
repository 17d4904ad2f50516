using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// A license manager server. Each call opens a service client of its own.
  /// </summary>
  public class Server
  {
    private readonly string m_ServerName;

    private Server(string serverName)
    {
      m_ServerName = serverName;
    }

    /// <summary>
    /// Connects to the server, and fails when it can't be reached.
    /// </summary>
    /// <param name="serverName">Name of the server.</param>
    /// <param name="useSsl">Whether to use SSL; the in-process service has no transport to secure.</param>
    /// <param name="ignoreCertificateErrors">Whether to accept an untrusted server certificate; see useSsl.</param>
    public static Server Connect(string serverName, bool useSsl, bool ignoreCertificateErrors)
    {
      var server = new Server(serverName);
      server.GetAllDatabases();
      return server;
    }

    public List<Database> GetAllDatabases()
    {
      try
      {
        using (var client = GetServiceInterface())
        {
          return client.Client.GetLicenseDatabases().Select((db) => { return new Database(this, db); }).ToList();
        }
      }
      catch (Exception ex)
      {
        throw Utils.ConvertLMException(ex);
      }
    }

    /// <summary>
    /// Realm names are matched ignoring case.
    /// </summary>
    public Database GetDatabaseByRealmName(string realmName)
    {
      return GetAllDatabases().FirstOrDefault((db) => { return string.Equals(db.RealmName, realmName, StringComparison.OrdinalIgnoreCase); }) ??
        throw new ArgumentException(string.Format("The server has no database {0}.", realmName), nameof(realmName));
    }

    public ServiceInterface GetServiceInterface()
    {
      return new ServiceInterface(new LicenseManagerService.LicenseManagerServiceClient(m_ServerName));
    }

    /// <summary>
    /// The client for the SAML, LDAP test and group cache calls.
    /// </summary>
    public ServiceInterface GetServiceInterface2()
    {
      return GetServiceInterface();
    }
  }

  /// <summary>
  /// A service client that is closed when disposed.
  /// </summary>
  public sealed class ServiceInterface : IDisposable
  {
    internal ServiceInterface(LicenseManagerService.LicenseManagerServiceClient client)
    {
      Client = client;
    }

    public LicenseManagerService.LicenseManagerServiceClient Client { get; private set; }

    public void Dispose()
    {
      Client.Dispose();
    }
  }
}
