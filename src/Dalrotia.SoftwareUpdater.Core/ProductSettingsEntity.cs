using System.ComponentModel;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core
{
    [DataContract]
    public class ProductSettingsEntity
    {
        public static ProductAutoUpdateMode DefaultUpdateMode
        {
            get { return ProductAutoUpdateMode.All; }
        }

        [DataMember]
        public string CultureInfoName { get; set; }

        [DefaultValue(true)]
        [DataMember]
        public bool ChromeBrowser { get; set; }


        [DataMember]
        public int TimeStampUiOpened { get; set; }

        [DefaultValue("0")]
        [DataMember]
        public string MixPanelTracking { get; set; }

        [DataMember]
        public AutoUpdateSettings AutoUpdate { get; set; }

        [DataMember]
        public NewVersionDisplayInfoMode NewVersionDisplayInfo { get; set; }

        [DataMember]
        public NewVersionDisplayInfoMode MajorUpgradeNotification { get; set; }

        /// <summary>
        /// Last heart beat send (day of the Year)
        /// </summary>
        [DataMember]
        public int HeartBeatNotice { get; set; }

        /// <summary>
        /// Last notification may be shown (day of the Year)
        /// </summary>
        [DataMember]
        public int NotificationNotice { get; set; }

        /// <summary>
        /// Number of Ivanti pings today
        /// </summary>
        [DefaultValue(0)]
        [DataMember]
        public int IvantiPingsPerDay { get; set; }

        [DefaultValue("")]
        [DataMember]
        public string IvantiToday { get; set; }

        /// <summary>
        /// Number of UI opens today
        /// </summary>
        [DefaultValue(0)]
        [DataMember]
        public int UIOpenToday { get; set; }

        [DataContract]
        public class AutoUpdateSettings
        {
            private ProductAutoUpdateMode mode;

            [DataMember(IsRequired = true, Order = 0)]
            public ProductAutoUpdateMode Mode
            {
                get
                {
                    return mode;
                }
                set
                {
                    if (!System.Enum.IsDefined(typeof(ProductAutoUpdateMode), (int)value))
                        throw new InvalidDataContractException();
                    this.mode = value;
                }
            }

            [DataMember(Order = 1)]
            public string ListOfProgramIds { get; set; }
        }

        public enum ProductAutoUpdateMode
        {
            None,

            All,

            Selection,

            // Names the service uses for the same three modes; the values stay as saved.
            Manual = None,
            Automatic = All,
            Selected = Selection
        }

        public enum NewVersionDisplayInfoMode
        {
            Initial,
            Display,
            Done,

            // A detected new version waits to be shown (Display) until it has been (Done).
            Pending = Display,
            NotShownButDetected = Display,
            Shown = Done
        }

        [OnDeserializing()]
        void OnDeserializing(StreamingContext context)
        {
            this.ChromeBrowser = true;
        }
    }
}
