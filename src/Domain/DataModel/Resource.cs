namespace Domain.DataModel
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
    public class Resource
    {
        private static CultureInfo resourceCulture;
        private static ResourceManager resourceMan;

        internal Resource()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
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

        public static string FlushDB
        {
            get
            {
                return ResourceManager.GetString("FlushDB", resourceCulture);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager manager = new ResourceManager("Domain.DataModel.Resource", typeof(Resource).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        public static string Schema
        {
            get
            {
                return ResourceManager.GetString("Schema", resourceCulture);
            }
        }

        public static string SchemaDelta
        {
            get
            {
                return ResourceManager.GetString("SchemaDelta", resourceCulture);
            }
        }
    }
}
