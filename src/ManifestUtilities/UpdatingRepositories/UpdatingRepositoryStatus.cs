/*
 * Tracks the state of a repository update check for data binding: whether a check is running, the
 * latest results by domain, and the exceptions collected along the way. PropertyChanged is raised
 * whenever any of these changes, including items added to or removed from the exceptions
 * collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace NORSANEX.Manifests {
    public class UpdatingRepositoryStatus : INotifyPropertyChanged {
        private bool checkingForUpdates = false;
        public bool IsCheckingForUpdates {
            get => checkingForUpdates;
            set {
                this.SetField(ref checkingForUpdates, value, nameof(IsCheckingForUpdates));
            }
        }

        /// <summary>
        /// Dictionary uses reference equality, so assigning a different dictionary with the same
        /// contents still raises a change.
        /// </summary>
        private Dictionary<string, UpdateResultsItem> lastResults = null;
        public Dictionary<string, UpdateResultsItem> LastResults {
            get => lastResults;
            set => this.SetField(ref lastResults, value, nameof(LastResults));
        }
        
        public event PropertyChangedEventHandler PropertyChanged;

        private ObservableCollection<Exception> exceptions = new ObservableCollection<Exception>();
        public ObservableCollection<Exception> Exceptions {
            get => exceptions;
            // The handler moves from the old collection to the new one; assigning the same
            // collection removes and re-adds it without raising an event.
            set {
                exceptions.CollectionChanged -= Exceptions_CollectionChanged;
                this.SetField(ref exceptions, value, nameof(Exceptions));
                exceptions.CollectionChanged += Exceptions_CollectionChanged;
            }
        }

        public UpdatingRepositoryStatus() {
            exceptions.CollectionChanged += Exceptions_CollectionChanged;
        }

        /// <summary>
        /// Forwards every add, remove or reset inside the collection as a change to the Exceptions
        /// property itself.
        /// </summary>
        private void Exceptions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Exceptions)));
        }

        /// <summary>
        /// Assigns and notifies only when the value differs under default equality, and returns
        /// whether it changed; CallerMemberName supplies the calling property's name when none is
        /// passed.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
