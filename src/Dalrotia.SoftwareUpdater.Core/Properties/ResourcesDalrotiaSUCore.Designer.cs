namespace Dalrotia.SoftwareUpdater.Core.Properties
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ResourcesDalrotiaSUCore
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResourcesDalrotiaSUCore()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Dalrotia.SoftwareUpdater.Core.Properties.ResourcesDalrotiaSUCore", typeof(ResourcesDalrotiaSUCore).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string GeneralErrorMessage
        {
            get
            {
                return ResourceManager.GetString("GeneralErrorMessage", resourceCulture);
            }
        }

        internal static string InvalidEmail
        {
            get
            {
                return ResourceManager.GetString("InvalidEmail", resourceCulture);
            }
        }

        internal static string OtcAndProductIdDontMatch
        {
            get
            {
                return ResourceManager.GetString("OtcAndProductIdDontMatch", resourceCulture);
            }
        }

        internal static string WrongActivationCode
        {
            get
            {
                return ResourceManager.GetString("WrongActivationCode", resourceCulture);
            }
        }
    }
}
