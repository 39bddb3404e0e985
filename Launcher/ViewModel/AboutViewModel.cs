/*
 * Supplies the About window's text, image paths and layout margins, choosing between two product
 * variants by the flag passed to the constructor. The flag never changes afterwards, so every
 * property is computed on each read and none raises PropertyChanged.
 */
using System;
using System.Reflection;

namespace Launcher.ViewModel
{
    public class AboutViewModel : ViewModelBase
    {
        /// <summary>
        /// The true initializer is always replaced by the constructor argument.
        /// </summary>
        bool _isBRIROTEC = true;

        public AboutViewModel(bool isBRIROTEC)
        {
            _isBRIROTEC = isBRIROTEC;
        }
        #region Properties
        /// <summary>
        /// Product logo
        /// </summary>
        public string ProductIconPath
        {
            // Returns a resource string; a false flag selects the other pair of resource entries,
            // as ProductBGPath does.
            get
            {
                string prdIcon = string.Empty;
                if (_isBRIROTEC)
                {
                    prdIcon = Properties.Resources.ProductIconPath_BRIROTEC;
                }
                else
                {
                    prdIcon = Properties.Resources.ProductIconPath_DRM;
                }
                return prdIcon;
            }
        }

        /// <summary>
        /// Product background image
        /// </summary>
        public string ProductBGPath
        {
            get
            {
                string prdBG = string.Empty;
                if (_isBRIROTEC)
                {
                    prdBG = Properties.Resources.ProductAboutBGPath_BRIROTEC;
                }
                else
                {
                    prdBG = Properties.Resources.ProductAboutBGPath_DRM;
                }
                return prdBG;
            }
        }

        /// <summary>
        /// Launcher product name
        /// </summary>
        public string ProductName
        {
            get
            {
                // The default name applies when the flag is true; WindowTitle is built from this
                // value.
                string prdName = "BRIROTEC launcher";
                if (!_isBRIROTEC)
                {
                    prdName = "Quavito launcher";
                }
                return prdName;
            }
        }

        /// <summary>
        /// Product name Margin
        /// </summary>
        public string PrdNameMargin
        {
            get
            {
                // If bound to a Margin, WPF reads these values as left, top, right, bottom, so the
                // alternate variant moves the name 45 units left and 50 down.
                string prdNameMargin = "145,30,0,0";
                if (!_isBRIROTEC)
                {
                    prdNameMargin = "100,80,0,0";
                }
                return prdNameMargin;
            }
        }

        /// <summary>
        /// Launcher product version
        /// </summary>
        public string ProductVersion
        {
            get
            {
                return "Version " + Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() 
                    + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Build.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Revision.ToString();
            }
        }

        /// <summary>
        /// Product version Margin
        /// </summary>
        public string PrdVersionMargin
        {
            get
            {
                // Only the left offset differs between variants, 145 versus 100, matching the
                // product name margin.
                string prdVersionMargin = "145,5,0,10";
                if (!_isBRIROTEC)
                {
                    prdVersionMargin = "100,5,0,10";
                }
                return prdVersionMargin;
            }
        }

        /// <summary>
        /// Window title
        /// </summary>
        public string WindowTitle
        {
            // Follows ProductName, so the title switches with the same flag.
            get { return "About " + ProductName; }
        }
        #endregion
    }
}
