/*
 * View model that presents ProjectExecution's current test, reading and writing it through the
 * shared singleton instead of keeping its own copy. When the singleton reports a new current test,
 * it notifies at once. It then loads that test's samples from the database, sorts each target
 * sample's prepared samples newest first, stores them on the test and notifies again.
 */
using GeneralServices;
using CalsaLin;
using PortalWebServer.Api.Data.Entities;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace UIComponents
{
    public class TestSampleDisplayViewModel : NotifiableBase
    {
        public TestSampleDisplayViewModel() : base()
        {
            ProjectExecution.Instance.PropertyChanged += new PropertyChangedEventHandler(Instance_PropertyChanged);
        }

        public Test? CurrentTest
        {
            get => ProjectExecution.Instance.CurrentTest;
            set
            {
                // Skipping an equal value avoids a notification when the binding writes back the
                // same test.
                if (ProjectExecution.Instance.CurrentTest == value)
                    return;
                ProjectExecution.Instance.CurrentTest = value;
                OnPropertyChanged(nameof(CurrentTest));
            }
        }

        private async void Instance_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentTest")
            {
                OnPropertyChanged(nameof(CurrentTest));
                if (ProjectExecution.Instance.CurrentTest != null)
                {
                    var updatedTestSamples = await DatabaseContainer.GetUpdatedTestSamples(ProjectExecution.Instance.CurrentTest);
                    foreach (var testSample in updatedTestSamples)
                    {
                        // Ordering by DatePrepared descending puts the most recent prepared sample
                        // first in each list.
                        testSample.TargetSample.PreparedSample = new ObservableCollection<PreparedSample>(testSample.TargetSample.PreparedSample.OrderByDescending(ps => ps.DatePrepared));
                    }
                    // The refreshed samples become the current test's, which the display shows.
                    ProjectExecution.Instance.CurrentTest.TestSample = new ObservableCollection<TestSample>(updatedTestSamples);
                    OnPropertyChanged(nameof(CurrentTest));
                }
            }
        }

        protected override void CreateCommands()
        {
            base.CreateCommands();
        }
    }
}
