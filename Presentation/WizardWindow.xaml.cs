/*
 * Hosts the migration wizard. Each GoTo method removes the current step control and bolds the
 * matching entry in the step list. It then collapses and disables every action button and adds a
 * new step control, which shows the buttons it needs and attaches its own click handlers. The step
 * controls call back into these methods to move on, so the order of the steps is decided by the
 * steps themselves. Only the exit handler is attached by the window, and only once.
 */
using System.Windows;
using System.Windows.Controls;
using Unity;
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration;
using System.Runtime.Remoting;

namespace Presentation
{
    /// <summary>
    /// Interaction logic for WizardWindow.xaml
    /// </summary>
    public partial class WizardWindow : Window
    {
        /// <summary>
        /// Filled by Unity property injection when the window is resolved or built up through the
        /// container.
        /// </summary>
        [Dependency]
        public IAppStateManager cacheManager { get; set; }

        /// <summary>
        /// Matches the step numbers 1 to 9 passed to HighlightStep by the GoTo methods.
        /// </summary>
        private int numOfSteps = 9;

        public WizardWindow()
        {
            InitializeComponent();
            // The constructor opens on the first step. Exit is wired here once, because the step
            // controls only show or enable that button and never attach a handler to it.
            GoToUseNotices();
            this.exitButton.Click += exitButton_Click;
        }

        public void GoToUseNotices()
        {
            this.RemoveFill();
            this.HighlightStep(1);
            // Collapsing must happen before the step is created. The new control's constructor
            // sets the visibility of the buttons it needs, and collapsing afterwards would hide
            // them again.
            this.CollapseActionButtons();
            UseNoticesControl wizardStep = new UseNoticesControl(this);
            wizardContainer.Children.Add(wizardStep);
        }

        public void GoToResumeNotice()
        {
            this.RemoveFill();
            this.HighlightStep(2);
            this.CollapseActionButtons();
            ResumeNoticeControl wizardStep = new ResumeNoticeControl(this);
            wizardContainer.Children.Add(wizardStep);
        }

        public void GoToLfsConfig()
        {
            this.RemoveFill();
            this.HighlightStep(3);
            this.CollapseActionButtons();
            LfsConfigControl wizardStep = new LfsConfigControl(this);
            wizardContainer.Children.Add(wizardStep);
        }

        public void GoToLfdsConfig()
        {
            this.RemoveFill();
            this.HighlightStep(4);
            this.CollapseActionButtons();
            LfdsConfigControl wizardStep = new LfdsConfigControl(this);
            wizardContainer.Children.Add(wizardStep);
        }

        public void GoToExcludeAccount()
        {
            this.RemoveFill();
            this.HighlightStep(5);
            this.CollapseActionButtons();
            ExcludeAccountControl wizardStep = new ExcludeAccountControl(this);
            wizardContainer.Children.Add(wizardStep);

        }

        public void GoToDupName()
        {
            this.RemoveFill();
            this.HighlightStep(6);
            this.CollapseActionButtons();
            DulicateNameValidationControl wizardStep = new DulicateNameValidationControl(this);
            wizardContainer.Children.Add(wizardStep);
        }

        public void GoToProgress()
        {
            this.RemoveFill();
            this.HighlightStep(7);
            this.CollapseActionButtons();
            ProgressControl wizardStep = new ProgressControl(this);
            wizardContainer.Children.Add(wizardStep);
        }

        public void GoToFormsMigration()
        {
            this.RemoveFill();
            this.HighlightStep(8);
            this.CollapseActionButtons();
            FormsMigrationControl wizardStep = new FormsMigrationControl(this);
            this.wizardContainer.Children.Add(wizardStep);
        }

        public void GoToFormsMigrationProgress()
        {
            this.RemoveFill();
            this.HighlightStep(9);
            this.CollapseActionButtons();
            FormsMigrationProgressControl wizardStep = new FormsMigrationProgressControl(this);
            this.wizardContainer.Children.Add(wizardStep);
        }

        /// <summary>
        /// Every button is hidden and disabled, so each step starts from a blank button bar.
        /// </summary>
        private void CollapseActionButtons()
        {
            this.nextButton.Visibility = Visibility.Collapsed;
            this.nextButton.IsEnabled = false;
            this.startButton.Visibility = Visibility.Collapsed;
            this.startButton.IsEnabled = false;
            this.acceptButton.Visibility = Visibility.Collapsed;
            this.acceptButton.IsEnabled = false;
            this.resumeButton.Visibility = Visibility.Collapsed;
            this.resumeButton.IsEnabled = false;
            this.startNewButton.Visibility = Visibility.Collapsed;
            this.startNewButton.IsEnabled = false;
            this.exitButton.Visibility = Visibility.Collapsed;
            this.exitButton.IsEnabled = false;
            this.restartButton.Visibility = Visibility.Collapsed;
            this.restartButton.IsEnabled = false;
        }

        private void RemoveFill()
        {
            // Only the last child is removed, and only when there are more than two children; with
            // two or fewer nothing is removed. For example, with three children the third one,
            // which is the step added last by a GoTo method, is removed.
            UIElementCollection containerCollection = wizardContainer.Children;
            if (containerCollection.Count > 2)
            {
                containerCollection.RemoveRange(containerCollection.Count - 1, 1);
            }
        }

        /// <summary>
        /// stepIndex is 1-based while the container index is 0-based. For example, stepIndex 7
        /// bolds item 6 and sets all the others to regular. Items whose container has not been
        /// generated yet return null and are skipped.
        /// </summary>
        private void HighlightStep(int stepIndex)
        {
            for (int i = 0; i < numOfSteps; i++)
            {
                var stepItem = wizardSteps.ItemContainerGenerator.ContainerFromIndex(i);
                if (stepItem != null)
                {
                    if (i == stepIndex - 1)
                    {
                        stepItem.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                    }
                    else
                    {
                        stepItem.SetValue(TextBlock.FontWeightProperty, FontWeights.Regular);
                    }
                }
            }
        }

        private void exitButton_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just this window.
            App.Current.Shutdown();
        }

    }
}
