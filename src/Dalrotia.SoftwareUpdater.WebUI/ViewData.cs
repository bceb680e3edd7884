using System.Collections.Generic;
using Dalrotia.SoftwareUpdater.Core.Enums;

namespace Dalrotia.SoftwareUpdater.WebUI
{
    /// <summary>
    /// The application state the page shows (ExternalSetErrorState); 1 is the service-down error.
    /// </summary>
    public enum ErrorState
    {
        NoError = 0,
        GeneralError = 1
    }

    /// <summary>
    /// A string table as the Lng/*.json files hold it: {"StringTable":[{"Id":..,"Value":..}]}.
    /// </summary>
    public class StringTableData
    {
        public List<StringTableItem> StringTable { get; set; }

        public class StringTableItem
        {
            public string Id { get; set; }

            public string Value { get; set; }
        }
    }
}

namespace Dalrotia.SoftwareUpdater.WebUI.ResultEntities
{
    /// <summary>
    /// The objects sent to the page as JSON.
    /// </summary>
    public class NameValue
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class OverlayNotification
    {
        public EMessageType Type { get; set; }

        public string Title { get; set; }

        public string Text { get; set; }

        public string Button { get; set; }
    }

    public class TimedNotification
    {
        public EMessageType Type { get; set; }

        public string Text { get; set; }

        public string ResourceId { get; set; }

        public string UniqueId { get; set; }

        public int Time { get; set; }
    }
}
