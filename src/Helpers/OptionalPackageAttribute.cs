using System;

namespace RenroFen.Helpers
{
    /// <summary>
    /// Used to indicate packages that can be loaded which depend on other packages.
    /// Most notably, this allows us to load localized versions of scenes only if the localized
    /// package is there.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    public sealed class OptionalPackageAttribute : Attribute
    {
        // See the attribute guidelines at 
        //  http://go.microsoft.com/fwlink/?LinkId=85236
        readonly string packageName;
        
        /// <summary>
        /// AllowMultiple lets one class name several packages. Inherited is false, so subclasses
        /// don't carry it even when looked up with inherit set to true.
        /// </summary>
        public OptionalPackageAttribute(string packageName)
        {
            this.packageName = packageName;
        }

        public string PackageName
        {
            get { return packageName; }
        }
    }
}
