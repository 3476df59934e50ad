namespace ZALRIVO.CS.Core.Interfaces.WebConfig
{
    /// <summary>
    /// A page of the web configuration, owned by the component that serves it.
    /// </summary>
    public class WebConfigExtension
    {
        private readonly string id;
        private readonly string name;
        private readonly int priority;
        private readonly IWebConfigContentProvider owner;
        private readonly bool isAdvancedExtension;

        public WebConfigExtension(string id, string name, int priority, IWebConfigContentProvider owner, bool isAdvancedExtension)
        {
            this.id = id;
            this.name = name;
            this.priority = priority;
            this.owner = owner;
            this.isAdvancedExtension = isAdvancedExtension;
        }

        public string Id { get { return id; } }
        public string Name { get { return name; } }
        public int Priority { get { return priority; } }
        public IWebConfigContentProvider Owner { get { return owner; } }
        public bool IsAdvancedExtension { get { return isAdvancedExtension; } }
    }

    /// <summary>
    /// A page of the web configuration's start page.
    /// </summary>
    public class WebConfigMainPageExtension : WebConfigExtension
    {
        public WebConfigMainPageExtension(string id, string name, int priority, IWebConfigContentProvider owner, bool isAdvancedExtension)
            : base(id, name, priority, owner, isAdvancedExtension)
        {
        }
    }
}
