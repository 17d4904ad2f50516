/*
 * Declares the operations of an account migration: taking the repository's trustees, checking a
 * new name, finding duplicate names and resolving them as a pair of collections, opening a Forms
 * connection with a password that is passed in rather than kept in the config, caching the
 * settings, and running the account and Forms migrations.
 */
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using Obnevio.ITrusteeMigration.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obnevio.ITrusteeMigration
{
    /// <summary>
    /// Migrates the repository's accounts into the directory server, then the Forms databases.
    /// </summary>
    public interface IAccountMigrationManager
    {
        void init(LfsTrustees dataSaveToLfds);

        bool ValidateNewName(string newName);

        Tuple<ObservableCollection<DuplicateNameModel>, ObservableCollection<DuplicateNameModel>> DuplicateNameValidation();

        void SolveDuplicateName(Tuple<ObservableCollection<DuplicateNameModel>, ObservableCollection<DuplicateNameModel>> DuplicateList);

        void FormsConnection(FormsConfig config, string password);

        void saveConfigsToCache();

        IEnumerable<FormsProgress> StartFormsMigration();

        void DoWork();
    }
}
