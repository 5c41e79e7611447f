namespace LastSharp.Properties {
    using System;

    /// <summary>
    /// The resources of Resources.resx.
    /// </summary>
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("LastSharp.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap Add {
            get {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Add")));
            }
        }
    }
}
