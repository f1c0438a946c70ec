using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CALDAVO
{
    /// <summary>
    /// Class Message.
    /// Implements the <see cref="System.ComponentModel.INotifyPropertyChanged" />
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    public class Message : INotifyPropertyChanged
    {
        /// <summary>
        /// The content
        /// </summary>
        private string _content;

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>The content.</value>
        public string Content { get { return _content; } set { _content = value; Notify(); } }
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the specified property name.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void Notify([CallerMemberName] string propertyName = "")
        {
            // The event is raised only when something is subscribed. From the Content setter,
            // CallerMemberName supplies "Content", so bindings refresh on every set, even with an
            // unchanged value.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
