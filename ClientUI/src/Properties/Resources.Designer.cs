namespace ClientUI.Properties
{
    /// <summary>
    /// A strongly-typed resource class for the pictures of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("ClientUI.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap blue_car
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("blue_car"))); }
        }

        internal static global::System.Drawing.Bitmap green_car
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("green_car"))); }
        }
    }
}
