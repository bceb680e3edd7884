/*
 * Turns slash-separated date text into a DateTime, and returns DateTime.MinValue when the text is
 * null, empty, malformed or out of range.
 */
using System;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Helpers
{
    public static class DateTimeHelper
    {
        public static DateTime ShavlikDateStringtoDateTime(String shavlikDate)
        {
            DateTime result = DateTime.MinValue;
            if (!String.IsNullOrEmpty(shavlikDate))
            {
                var dateSplit = shavlikDate.Split(new[] { @"/" }, StringSplitOptions.None);
                // Parts are read as year, month, day, so "2019/3/7" gives 7 March 2019; dashes or
                // a fourth part fail this check.
                if (dateSplit.Length == 3)
                {
                    int year, month, day;
                    if (int.TryParse(dateSplit[0], out year) && int.TryParse(dateSplit[1], out month) && int.TryParse(dateSplit[2], out day))
                    {
                        // An impossible date such as "2019/2/30" makes the constructor throw, and
                        // result stays MinValue.
                        try
                        {
                            result = new DateTime(year, month, day);
                        }
                        catch (Exception)
                        {
                            //eat it
                        }
                    }
                }
            }
            return result;
        }
    }
}
