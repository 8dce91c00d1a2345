/*
 * Bindable status record for one service, holding name, state, version, message, visibility and
 * last-update time, plus two derived UI properties. StateText turns the state into a Chinese label
 * and StateColor into a WPF brush. Unlike a compare-first setter, every setter here raises
 * PropertyChanged even when the value is unchanged. Event names are string literals, so renaming a
 * property means updating its string too.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Sydario.App.Models
{
    public class ServiceStatus : INotifyPropertyChanged
    {
        private string _name = string.Empty;
        private ServiceState _state;
        private string _version = string.Empty;
        private string _message = string.Empty;
        private bool _isVisible = true;
        /// <summary>
        /// Set to local time when the object is created, not when a status is first received.
        /// </summary>
        private DateTime _lastUpdate = DateTime.Now;

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public ServiceState State
        {
            get => _state;
            // StateText and StateColor are computed from State and have no setters, so the State
            // setter must raise their change events too or bound labels and colours would go
            // stale.
            set { _state = value; OnPropertyChanged("State"); OnPropertyChanged("StateText"); OnPropertyChanged("StateColor"); }
        }

        public string Version
        {
            get => _version;
            set { _version = value; OnPropertyChanged("Version"); }
        }

        public string Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged("Message"); }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set { _isVisible = value; OnPropertyChanged("IsVisible"); }
        }

        public DateTime LastUpdate
        {
            get => _lastUpdate;
            set { _lastUpdate = value; OnPropertyChanged("LastUpdate"); }
        }

        // UI 绑定属性
        public string StateText
        {
            // Any state not listed, including a value outside the enum, falls back to the
            // "unknown" label.
            get => State switch
            {
                ServiceState.Unknown => "未知",
                ServiceState.Starting => "启动中",
                ServiceState.Running => "运行中",
                ServiceState.Stopped => "已停止",
                ServiceState.Error => "错误",
                ServiceState.Warning => "警告",
                ServiceState.NotInstalled => "未安装",
                ServiceState.Passed => "通过",
                ServiceState.Failed => "不通过",
                _ => "未知"
            };
        }

        public Brush StateColor
        {
            // Stopped, Error and Failed share red, and Running and Passed share green, so the
            // colour alone does not tell those states apart.
            get => State switch
            {
                ServiceState.Unknown => Brushes.Gray,
                ServiceState.Starting => Brushes.Orange,
                ServiceState.Running => Brushes.Green,
                ServiceState.Stopped => Brushes.Red,
                ServiceState.Error => Brushes.Red,
                ServiceState.Warning => Brushes.Yellow,
                ServiceState.NotInstalled => Brushes.DarkGray,
                ServiceState.Passed => Brushes.Green,
                ServiceState.Failed => Brushes.Red,
                _ => Brushes.Gray
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The argument must match a real property name exactly, because the literals passed in are
        /// not checked by the compiler.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
