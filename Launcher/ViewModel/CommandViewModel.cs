/*
 * Pairs a caption with the command a view binds to; a null command is rejected at construction,
 * any caption (null included) is accepted, and both values are fixed afterwards.
 */
using System;
using System.Windows.Input;

namespace Launcher.ViewModel
{
    public class CommandViewModel
    {
        public CommandViewModel(string displayName, ICommand command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            DisplayName = displayName;
            Command = command;
        } 

        #region Properties

        public string DisplayName { get; private set; }

        public ICommand Command { get; private set; }

        #endregion // Properties
    }
}
