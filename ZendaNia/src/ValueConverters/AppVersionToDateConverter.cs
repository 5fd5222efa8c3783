/*
 * Turns a dotted version string into a readable build date: the second part is taken as a year
 * after 2000 and the third as a day number within that year. If there are fewer than three parts,
 * or either part is not an integer, it returns "--". ProvideValue returns the instance itself, so
 * XAML can use the converter inline as a markup extension.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace ZendaNia.ValueConverters
{
  public class AppVersionToDateConverter : MarkupExtension, IValueConverter
  {
    #region Overrides

    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    #endregion

    #region IValueConverter methods implementations

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      var               rv            = "--";
      string            appVersionVal = value as string ?? string.Empty;
      string[]          verPartsSeq = appVersionVal.Split('.');
      if (verPartsSeq.Length > 2)
      {
        if (int.TryParse(verPartsSeq[1], out var year) && int.TryParse(verPartsSeq[2], out var daysOffset))
        {
          // Day numbering starts at 1, so one is subtracted. For example, "1.5.32" gives year 2005
          // and day 32, which is January 1 plus 31 days, formatted with en-US names as "Tue,
          // February 1, 2005".
          DateTime       datePartVal   = new DateTime(2000 + year, 1, 1).AddDays(daysOffset - 1);
          rv = datePartVal.ToString("ddd, MMMM d, yyyy", new CultureInfo("en-US"));
        }
      }
      return rv;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return null;
    }

    #endregion
  }
}
