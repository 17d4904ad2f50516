/*
 * Sets up a Unity container at startup, registers the trace, cache, app state, LFS, LFDS and
 * account migration services as container-wide singletons, and then shows the wizard window. The
 * container is kept in a static field, so screens such as the LFDS configuration control get the
 * same instances from it. An unhandled dispatcher exception is logged if tracing is ready, shown
 * in a message box and ends the app. On exit the app state is saved, and any failure there is
 * ignored.
 */
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.LfdsManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using AppStateManager;
using AccountMigrationManagement;
using LfsManagement;
using LfdsManagement;
using System;
using System.Windows;
using TraceManagement;
using Unity;
using System.Collections.Generic;

namespace Presentation
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Assigned in OnStartup. Any code that resolves from it before then dereferences null.
        /// </summary>
        public static IUnityContainer container;
        /// <summary>
        /// Stays null if startup fails before the trace manager is resolved. The
        /// unhandled-exception handler checks for that case.
        /// </summary>
        private ITraceManager traceManager;
        /// <summary>
        /// Implements Main entrance of Account Migration Client app.
        /// </summary>
        /// <param name="e"> Startup Event </param>
        /// <seealso cref="System.Windows.Application.OnStartup(System.Windows.StartupEventArgs)"/>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            container = new UnityContainer();
            // ContainerControlledLifetimeManager makes each registration one shared instance, so
            // every Resolve returns the same object.
            container.RegisterType<ITraceManager, TraceManager>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            container.RegisterType<IList<CacheEntryModel>, CacheEntryModels>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            container.RegisterType<ICacheIO, CacheIO>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            container.RegisterType<IAppStateManager, AppStateManager.AppStateManager<CacheEntryModel>>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            container.RegisterType<ILfsManager, LfsManager>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            container.RegisterType<ILfdsManager, LfdsManager>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            container.RegisterType<IAccountMigrationManager, AccountMigrationManager<CacheEntryModel>>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            try
            {
                traceManager = container.Resolve<ITraceManager>();
                // Resolved early and the result discarded, so the shared app state instance exists
                // before the wizard window is built.
                container.Resolve<IAppStateManager>();
                // WizardWindow is not registered, so Unity builds the concrete type and injects
                // any registered dependencies it needs.
                container.Resolve<WizardWindow>().Show();
            }
            catch (Exception ex)
            {
                // The inner exception keeps the original cause under the localized startup error
                // message.
                throw new Exception(Obnevio.ITrusteeMigration.Properties.Resources.InitErrorMessage, ex);
            }
        }

        /// <summary>
        /// Gracefully handles unhandled exceptions
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (traceManager != null)
            {
                try
                {
                    traceManager.Error(Obnevio.ITrusteeMigration.Properties.Resources.App_UnhandledException);
                    traceManager.Error(e.Exception);
                }
                catch
                {
                    // Eat exception since the only way we hit this point is if something goes really wrong.
                }
            }
            MessageBox.Show(e.Exception.Message, Obnevio.ITrusteeMigration.Properties.Resources.App_SomethingWentWrong);
            // Setting Handled stops WPF's default crash. Shutdown then raises Exit, so
            // Application_Exit still saves the state.
            e.Handled = true;
            this.Shutdown();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // Returns the same singleton that was created at startup.
                IAppStateManager cacheManager = container.Resolve<IAppStateManager>();
                if (cacheManager != null)
                {
                    cacheManager.Save(false);
                }
            }
            catch
            {
                // Ignore failures while saving the application state on exit.
            }
        }
    }
}
