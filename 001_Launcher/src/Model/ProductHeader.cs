/*
 * One heading of the launcher's application list: its title, whether its programs are started for
 * the selected tax year, and a button command for each of its applications.
 */
using System.Collections.ObjectModel;
using Launcher.ViewModel;

namespace Launcher.Model
{
    public class ProductHeader
    {
        public ProductHeader(string title, bool yearSpecific, ReadOnlyCollection<CommandViewModel> applications)
        {
            Title = title;
            YearSpecific = yearSpecific;
            Applications = applications;
        }

        public string Title { get; private set; }

        public bool YearSpecific { get; private set; }

        public ReadOnlyCollection<CommandViewModel> Applications { get; private set; }
    }
}
