/*
 * Holds one context-menu entry ready for binding: a CultureAwareString built from a resource key
 * for the label, an optional icon source and a RelayCommand exposed as ICommand. All three are
 * fixed at construction.
 */
using System.Windows.Input;
using milador.core;
using milador.evvodor.viewTypes;

namespace milador.evvodor.core
{
    public class ContextMenuItem : PropertyNotificationObject
    {
        private readonly CultureAwareString _displayText;
        private readonly string _iconSource;
        private readonly RelayCommand _relayCommand;

        public ContextMenuItem(string displayTextResourceKey, RelayCommand command, string iconSource)
            : this(displayTextResourceKey, command)
        {
            _iconSource = iconSource;
        }

        /// <summary>
        /// Used alone, this constructor leaves IconSource null; the three-argument constructor runs
        /// it first and then sets the icon.
        /// </summary>
        public ContextMenuItem(string displayTextResourceKey, RelayCommand command)
        {
            _displayText = new CultureAwareString(displayTextResourceKey);
            _relayCommand = command;
        }

        public CultureAwareString DisplayText
        {
            get { return _displayText; }
        }

        public string IconSource
        {
            get { return _iconSource; }
        }

        public ICommand Command
        {
            get { return _relayCommand; }
        }
    }
}
