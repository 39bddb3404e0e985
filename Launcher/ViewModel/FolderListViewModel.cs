/*
 * Represents one configured application folder as a row whose delete button runs the command
 * supplied by its owner. The row holds no reference to the collection and cannot remove itself.
 */
using System;
using System.Windows.Input;

namespace Launcher.ViewModel
{

    public class FolderListViewModel : ViewModelBase 
    {
        public FolderListViewModel(string folderPath, ICommand command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            FolderPath = folderPath;
            DisplayName = "Delete";
            DeleteCommand = command;
        } 

        #region Properties

        public string FolderPath { get; private set; }

        public ICommand DeleteCommand { get; private set; }

        #endregion // Properties
    }
}
