/*
 * Bindable description of a single model: its name, display name, description, category, size
 * text, download flag and status text. Every setter routes through SetProperty, which stores the
 * value and raises PropertyChanged only when the new value differs from the old one, so bound
 * views refresh only on real changes. The property name sent with the event is filled in by the
 * compiler from the calling property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WslContainerd.Ollama;

namespace Sydario.App.Models
{
    public class ModelInfo : INotifyPropertyChanged
    {
        private string _name = string.Empty;
        private string _displayName = string.Empty;
        private string _description = string.Empty;
        private ModelCategory _category;
        private string _size = string.Empty;
        private bool _isDownloaded;
        /// <summary>
        /// Status starts as the "not downloaded" text, matching IsDownloaded starting false.
        /// </summary>
        private string _status = "未下载";

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public ModelCategory Category
        {
            get => _category;
            set => SetProperty(ref _category, value);
        }

        public string Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }

        public bool IsDownloaded
        {
            get => _isDownloaded;
            set => SetProperty(ref _isDownloaded, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName supplies the name of the property whose setter called
        /// SetProperty.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is equal under the type's default
        /// comparer; otherwise it writes the field, raises the event and returns true.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
