// Stand-in for the WPFLocalizeExtension package, which no registry here serves: the culture the
// program's resources are shown in, and the cultures the program ships resources for.
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        private CultureInfo _culture = Thread.CurrentThread.CurrentUICulture;

        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        public LocalizationProvider DefaultProvider { get; } = new LocalizationProvider();

        /// <summary>
        /// Setting it makes the calling (UI) thread look resources up in that culture.
        /// </summary>
        public CultureInfo Culture
        {
            get => _culture;
            set
            {
                _culture = value;
                Thread.CurrentThread.CurrentUICulture = value;
            }
        }
    }

    public class LocalizationProvider
    {
        /// <summary>
        /// The neutral culture, then each culture with a satellite resource assembly of the program
        /// beside it.
        /// </summary>
        public ObservableCollection<CultureInfo> AvailableCultures { get; } = FindCultures();

        private static ObservableCollection<CultureInfo> FindCultures()
        {
            var cultures = new ObservableCollection<CultureInfo> { CultureInfo.InvariantCulture };
            var program = Assembly.GetEntryAssembly();
            if (program == null) return cultures;

            var satellite = program.GetName().Name + ".resources.dll";
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
            {
                if (culture.Name.Length > 0 &&
                    File.Exists(Path.Combine(Path.GetDirectoryName(program.Location), culture.Name, satellite)))
                {
                    cultures.Add(culture);
                }
            }
            return cultures;
        }
    }
}
