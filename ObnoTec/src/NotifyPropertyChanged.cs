using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace ObnoTec
{
    /// <summary>
    /// Base for objects bound to the user interface.
    /// </summary>
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the name of the given property, as in NotifyChange(() => Name).
        /// </summary>
        protected void NotifyChange<T>(Expression<Func<T>> property)
        {
            var name = ((MemberExpression)property.Body).Member.Name;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
