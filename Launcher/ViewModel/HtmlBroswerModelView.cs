/*
 * Supplies the bindings for the window that shows either the welcome screen or the launcher help
 * at a given URL. The welcome flag decides the title and whether welcome-only parts are visible.
 * Together with the product flag it selects which resource title is used, and the product flag
 * alone picks the icon. The constructor does not set SystemConfiguation, so whoever creates this
 * model must assign it before the screen's close button needs it.
 */
using System.Windows;
using System.Windows.Forms;
using Launcher.Model;
using Launcher.Properties;

namespace Launcher.ViewModel
{
    public class HtmlBroswerModelView : ViewModelBase
    {
        bool _welcomeScreen = false;
        bool _isBRIROTEC = true;
        string _broswerUrl = string.Empty;
        string _broswerTitle = string.Empty;


        #region Constructor

        public HtmlBroswerModelView(bool welcomeScreen, string broswerUrl, bool isBRIROTEC)
        {
            _welcomeScreen = welcomeScreen;
            _broswerUrl = broswerUrl;
            _isBRIROTEC = isBRIROTEC;
        }

        #endregion

        #region Public Properties

        public string BroswerSource
        {
            get { return _broswerUrl; }
        }

        public string BroswerScreenTitle
        {
            get 
            {
                string title = string.Empty;
                // Help pages always get the fixed title "Launcher help", whatever the product flag
                // says.
                if (_welcomeScreen)
                {
                    if (_isBRIROTEC)
                    { title = Resources.WelcomeScreenTitle_BRIROTEC; }
                    else
                    { title = Resources.WelcomeScreenTitle_DRM; }
                    
                }
                else
                { title = "Launcher help"; }

                return title; 
            }
        }

        public Visibility IsWelcomeScreen
        {
            get { return _welcomeScreen ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string ProductIconPath
        {
            get
            {
                string iconPath = string.Empty;
                if (_isBRIROTEC)
                { iconPath = Resources.ProductIconPath_BRIROTEC; }
                else
                { iconPath = Resources.ProductIconPath_DRM; }

                return iconPath;
            }
        }
        public SystemConfig SystemConfiguation { get; set; }

        #endregion



    }
}
