/*
 * Holds the bindable entries and sums their work counts into TotalWork and DoneWork for a progress
 * display. As entries are added or removed, it attaches or detaches a PropertyChanged listener on
 * each one, and it recomputes the sums after each such change and whenever an entry reports a
 * TrusteeStatus change. The collection also implements INotifyDataErrorInfo over a dictionary of
 * messages keyed by property name.
 */
using Obnevio.ITrusteeMigration;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Presentation
{
    public class CacheEntryModels : ObservableCollection<CacheEntryModel>, INotifyPropertyChanged, INotifyDataErrorInfo
    {
        private int _totalWork;
        private int _doneWork;

        private Dictionary<string, ICollection<string>> _errors = new Dictionary<string, ICollection<string>>();

        /// <summary>
        /// Watches for changes to each item in the collection
        /// and recomputes the overall migration progress.
        /// </summary>
        public CacheEntryModels()
        {
            this.CollectionChanged += OnEntriesChange;

            // On an empty collection this sets both totals to zero.
            RecalcProgress();
        }
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        private void RaiseErrorsChanged([CallerMemberName] string propertyName = "")
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        public bool HasErrors
        {
            get
            {
                return _errors.Count > 0;
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                // A null or empty name asks for errors of the whole object, so the messages of
                // every property are flattened into one sequence.
                return _errors.SelectMany(i => i.Value);
            }

            if (!_errors.ContainsKey(propertyName))
            {
                // An unknown property yields null rather than an empty sequence.
                return null;
            }

            return _errors[propertyName];
        }

        private void OnEntriesChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                // A Replace carries both old and new items, so the progress is recomputed twice
                // for it.
                foreach (INotifyPropertyChanged itemRemoved in e.OldItems) // remove change listeners on each item
                {
                    itemRemoved.PropertyChanged -= OnEntryChange;
                }
                RecalcProgress();
            }
            if (e.NewItems != null)
            {
                foreach (INotifyPropertyChanged itemAdded in e.NewItems) // attach change listeners on each item
                {
                    itemAdded.PropertyChanged += OnEntryChange;
                }
                RecalcProgress();
            }
        }

        private void OnEntryChange(object sender, PropertyChangedEventArgs e)
        {
            // Only a TrusteeStatus change affects the work counts. The entry raises it under this
            // exact name via nameof, including when IsExcluded is toggled.
            if (e.PropertyName == "TrusteeStatus")
            {
                RecalcProgress();
            }
        }

        private void RecalcProgress()
        {
            // Aggregate without a seed throws on an empty sequence, so the empty case returns
            // zeros first.
            if (!Items.Any())
            {
                DoneWork = TotalWork = 0;
                return;
            }
            // Sums per-entry counts: entries reporting done 1 and 0 against total 1 and 1 give
            // DoneWork 1 and TotalWork 2.
            DoneWork = Items.Select(ce => ce.DoneWork()).Aggregate((a, b) => a + b);
            TotalWork = Items.Select(ce => ce.TotalWork()).Aggregate((a, b) => a + b);
        }

        [JsonIgnore]
        public int TotalWork
        {
            get
            {
                return _totalWork;
            }
            set
            {
                // Notifies only on a real change, so a recomputation that lands on the same totals
                // raises nothing.
                if (value != _totalWork)
                {
                    _totalWork = value;
                    NotifyPropertyChanged(nameof(TotalWork));
                }
            }
        }

        [JsonIgnore]
        public int DoneWork
        {
            get
            {
                return _doneWork;
            }
            set
            {
                if (value != _doneWork)
                {
                    _doneWork = value;
                    NotifyPropertyChanged(nameof(DoneWork));
                }
            }
        }
    }
}
