using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineNo.Models
{
    /// <summary>
    /// A message sent to the parent. Lists and the alert pages redraw when MessageStatus changes,
    /// so it raises PropertyChanged for MessageStatus and IsRead.
    /// </summary>
    public class Alert : INotifyPropertyChanged
    {
        /// <summary>
        /// NEW is an unread alert; IGNORED is one the parent has read. The numbers are sent to the
        /// gateway, so they must stay as they are.
        /// </summary>
        public enum AlertMessageStatus
        {
            NEW = 0,
            IGNORED = 1
        }

        private AlertMessageStatus _messageStatus;

        public event PropertyChangedEventHandler PropertyChanged;

        public int AlertMessageID { get; set; }

        public string MessageTitle { get; set; }

        public string MessageContent { get; set; }

        public DateTime DateAndTimeCreated { get; set; }

        public AlertMessageStatus MessageStatus
        {
            get => _messageStatus;
            set
            {
                _messageStatus = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsRead));
            }
        }

        /// <summary>
        /// Every status other than NEW counts as read.
        /// </summary>
        public bool IsRead => MessageStatus != AlertMessageStatus.NEW;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
