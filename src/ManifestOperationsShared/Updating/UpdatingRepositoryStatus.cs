/*
 * Observable status of an updating repository: whether a check is running, the exceptions
 * collected and the last results for each domain. Property setters raise PropertyChanged only when
 * the value actually changes. Any add, remove or clear on the current Exceptions collection also
 * raises PropertyChanged for Exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NORSANEX.Manifests
{
    public class UpdatingRepositoryStatus : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        
        private bool checkingForUpdates;
        public bool IsCheckingForUpdates
        {
            get => checkingForUpdates;
            set => SetField(ref checkingForUpdates, value);
        }

        private ObservableCollection<Exception> exceptions = new ObservableCollection<Exception>();
        public ObservableCollection<Exception> Exceptions
        {
            get => exceptions;
            // Moves the change handler from the old collection to the new one, so only the current
            // collection sends notifications.
            set
            {
                exceptions.CollectionChanged -= Exceptions_CollectionChanged;
                SetField(ref exceptions, value);
                exceptions.CollectionChanged += Exceptions_CollectionChanged;
            }
        }

        private Dictionary<string, UpdateResultsItem> lastResults;
        public Dictionary<string, UpdateResultsItem> LastResults
        {
            get => lastResults;
            // Replacing the dictionary sends a notification; changing its contents does not.
            set => SetField(ref lastResults, value);
        }
        
        public UpdatingRepositoryStatus()
        {
            exceptions.CollectionChanged += Exceptions_CollectionChanged;
        }

        private void Exceptions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Exceptions"));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Values equal by the default comparer return false without raising the event.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
