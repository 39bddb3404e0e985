/*
 * One heading of the launcher's application list: its title and a button command for each of its
 * applications. Whether the heading is year-specific is already built into those commands, so it
 * is not kept here.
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
            Applications = applications;
        }

        public string Title { get; private set; }

        public ReadOnlyCollection<CommandViewModel> Applications { get; private set; }
    }
}
