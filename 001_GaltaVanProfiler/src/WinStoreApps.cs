/*
 * Holds packaged store apps as serializable data contracts: a package keeps a list of its apps,
 * and each app points back to its package by reference and by a stored package id. A collection
 * class takes one page of apps from a sequence, plus the distinct packages those apps belong to,
 * and can merge later pages into itself. The links between packages and apps are not data members,
 * so they are rebuilt after deserialization by matching package ids. An interface describes a
 * source that finds packages by folder or id and lists all packages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;
using System.Windows;

namespace GaltaVan.Profiler
{
    [ObfuscationAttribute(Exclude=true)]
    [DataContract]
    public class WinStorePackage
    {
        [DataMember]
        public string Id { get; private set; }

        [DataMember]
        public string Family { get; private set; }

        [DataMember]
        public string InstallLocation { get; private set; }
        
        [DataMember]
		public string DisplayName { get; private set; }

        [DataMember]
		public string Description { get; private set; }

        [DataMember]
        public string Version { get; private set; }
        
        [DataMember]
        public string IconPath { get; private set; }


        [DataMember(EmitDefaultValue=false)]
        public byte[] IconData { get; private set; }
        
        [DataMember]
        public bool IsIconDataExtracted { get; private set; }

        /// <summary>
        /// This list is not a data member, so it is not serialized; after deserialization the
        /// owning collection refills it by package id.
        /// </summary>
        List<WinStoreApp> apps = new List<WinStoreApp>();

        public WinStorePackage(string id, string family, string installLocation, string version, 
            string displayName, string description, string iconPath, byte[] iconData, bool iconDataExtracted)
        {
            this.Id = id;
            this.Family = family;
            this.Version = version;
            this.InstallLocation = installLocation;
            // Null display name, description and icon path become empty strings, while the id,
            // family, version and install location are stored exactly as given.
            this.DisplayName = displayName ?? "";
            this.Description = description ?? "";
            this.IconPath = iconPath ?? "";
            this.IconData = iconData;
            this.IsIconDataExtracted = iconDataExtracted;
        }
		
		public IList<WinStoreApp> Apps { get { return this.apps; } }    

        public void AddApp(string id, string displayName, string description, string exePath, 
            string userModelId, string iconPath, byte [] iconData, bool iconDataExtracted, string backgroundColor)
        {
            // The app constructor copies this package's Id into PackageId before setting Package,
            // so the setter's id check passes and the new app is linked both ways.
            this.apps.Add(new WinStoreApp(this, id, displayName, description, exePath, userModelId, iconPath, iconData, iconDataExtracted, backgroundColor));
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // The data contract serializer runs no constructors or field initializers, so without
            // this line the list would be null when OnDeserialized later adds apps to it.
            this.apps = new List<WinStoreApp>();
        }

        /// <summary>
        /// Does nothing when the app already references this package. Otherwise the app is first
        /// taken out of its previous package, then attached here. Assigning Package throws if the
        /// app's PackageId differs from this Id.
        /// </summary>
        internal void AddApp(WinStoreApp app)
        {
            if (!Object.ReferenceEquals(app.Package, this))
            {
                if (app.Package != null)
                    app.Package.RemoveApp(app);
                app.Package = this;
                apps.Add(app);
            }
        }

        private void RemoveApp(WinStoreApp app)
        {
            apps.Remove(app);
            // Clearing the back reference leaves the app unowned until the caller assigns its new
            // package.
            app.Package = null;
        }
    }

    [ObfuscationAttribute(Exclude = true)]
    [DataContract]
    public class WinStoreApp
    {
        WinStorePackage package;

        public WinStorePackage Package
        {
            get { return package; }
            set 
            {
                // Assigning the current reference again is a no-op and null is always accepted; a
                // package whose Id differs from PackageId throws, e.g. PackageId "A" with a
                // package of Id "B".
                if (!Object.ReferenceEquals(package, value))
                {
                    if (value != null && value.Id != this.PackageId)
                        throw new ArgumentException("value");
                    package = value;
                }
            }
        }

        [DataMember]
        public string PackageId { get; private set; }

        [DataMember]
        public string Id { get; private set; }

        [DataMember]
        public string DisplayName { get; private set; }

        [DataMember]
        public string Description { get; private set; }

        [DataMember]
        public string UserModelId { get; private set; }

        [DataMember]
        public string IconPath { get; private set; }

        [DataMember(EmitDefaultValue=false)]
        public byte[] IconData { get; private set; }

        [DataMember]
        public bool IsIconDataExtracted { get; private set; }

        [DataMember]
        public string BackgroundColor { get; private set; }
        
        [DataMember(EmitDefaultValue = false)]
        public string ExecutablePath { get; private set; }

        /// <summary>
        /// Two apps count as the same when both the package id and the app id are equal, whatever
        /// their references or display fields.
        /// </summary>
        public bool IsSameApp(WinStoreApp other)
        {
            return other != null && 
                this.PackageId == other.PackageId && 
                this.Id == other.Id;
        }


        internal WinStoreApp(WinStorePackage package, string id, string displayName, string description,
            string exePath, string userModelId, string iconPath, byte[] iconData, bool iconDataExtracted, 
            string backgroundColor)
        {
            // PackageId must be assigned before Package, or the setter would compare package.Id
            // against a null PackageId and throw; a null package fails here on the Id read.
            this.PackageId = package.Id;
            this.Package = package;
            this.Id = id;
            // A missing display name falls back to the app id, and a missing executable path
            // becomes an empty string.
            this.DisplayName = displayName ?? id;
            this.Description = description ?? "";
            this.ExecutablePath = exePath ?? "";
            this.UserModelId = userModelId;
            this.IconPath = iconPath;
            this.IconData = iconData;
            this.IsIconDataExtracted = iconDataExtracted;
            this.BackgroundColor = backgroundColor;
        }
    }

    [ObfuscationAttribute(Exclude = true)]
    [DataContract]
    public class WinStoreAppCollection
    {
        public WinStoreAppCollection(IEnumerable<WinStoreApp> apps)
            : this(apps, Guid.NewGuid(), 0, Int32.MaxValue)
        { }

        /// <summary>
        /// Skips apps before firstAppIndex, then takes apps while itemCount is below maxItems, and
        /// each newly seen package also counts toward that budget. Example: five apps in five
        /// packages, firstAppIndex 2, maxItems 3: app 2 raises itemCount to 2, app 3 raises it to
        /// 4, app 4 is skipped, so two apps and two packages are kept.
        /// </summary>
        public WinStoreAppCollection(IEnumerable<WinStoreApp> apps, Guid collectionId, int firstAppIndex, int maxItems)
        {
            List<WinStoreApp> appsList = new List<WinStoreApp>();
            List<WinStorePackage> packagesList = new List<WinStorePackage>();
            int enumeratedCount = 0;

            if (apps != null)
            {
                int itemCount = 0;
                foreach (var app in apps)
                {
                    // The loop keeps enumerating past the page so that enumeratedCount ends up as
                    // the full count stored in TotalAppsCount.
                    if (itemCount < maxItems && enumeratedCount >= firstAppIndex)
                    {
                        if (app.Package == null)
                            throw new InvalidOperationException("App package must be initialized.");
                        appsList.Add(app);
                        itemCount++;

                        if (packagesList.Find(p => p.Id == app.PackageId) == null)
                        {
                            packagesList.Add(app.Package);
                            itemCount++;
                        }
                    }
                    enumeratedCount++;
                }
            }

            this.CollectionId = collectionId;
            this.Apps = appsList.ToArray();
            this.Packages = packagesList.ToArray();
            this.TotalAppsCount = enumeratedCount;
            this.FirstAppIndex = firstAppIndex;
        }

        public void Merge(WinStoreAppCollection other)
        {
            List<WinStoreApp> appsList = new List<WinStoreApp>();
            List<WinStorePackage> packagesList = new List<WinStorePackage>();

            // A page that does not start at 0 must continue this one: same collection id, same
            // total, and its first index equal to the apps held so far (e.g. 2 held of 5 means
            // FirstAppIndex 2). A page starting at 0 replaces the contents instead.
            if (other.FirstAppIndex != 0)
            {
                if (this.CollectionId != other.CollectionId ||
                        this.TotalAppsCount != other.TotalAppsCount ||
                        other.FirstAppIndex != this.Apps.Length)
                    throw new ArgumentException("Collections must match.");
                appsList.AddRange(this.Apps);
                packagesList.AddRange(this.Packages);
            }
            else
            {
                this.TotalAppsCount = other.TotalAppsCount;
                this.CollectionId = other.CollectionId;
            }
			
			foreach (var app in other.Apps)
            {
                appsList.Add(app);

                // When a package with the same id is already kept, the incoming package object is
                // dropped and the app is moved onto the kept one, so every app of one id shares
                // one package object.
                var package = packagesList.Find(p => p.Id == app.PackageId);
                if (package == null)
                    packagesList.Add(app.Package);
                else
                    package.AddApp(app);
            }
			
            this.Apps = appsList.ToArray();
            this.Packages = packagesList.ToArray();
        }

        [DataMember]
        public Guid CollectionId { get; private set; }

        [DataMember]
        public WinStoreApp[] Apps { get; private set; }

        [DataMember]
        public int TotalAppsCount { get; private set; }

        [DataMember]
        public int FirstAppIndex { get; private set; }

        [DataMember(EmitDefaultValue=false)]
        public WinStorePackage[] Packages { get; private set; }

        /// <summary>
        /// True while fewer apps are held than were counted, e.g. 2 of 5 after the first page.
        /// </summary>
        public bool IsPartial { get { return Apps.Length < TotalAppsCount; } }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Restores the links that serialization drops: each app is attached to the package
            // whose Id matches its PackageId, and an app with no match keeps a null Package.
            if (Apps != null && Packages != null)
            {
                foreach (var app in this.Apps)
                {
                    var package = Array.Find(Packages, p => p.Id == app.PackageId);
                    if (package != null)
                        package.AddApp(app);
                }
            }
        }
    }

    /// <summary>
    /// Hidden from editor member lists; it describes a source of packages that can report whether
    /// the store is available and look packages up by folder or id.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IWinStorePackageRetriever
    {
        bool IsWinStoreAvailable { get; }

        WinStorePackage GetPackageFromFolder(string path);
        WinStorePackage GetPackageFromId(string packageId);

        ICollection<WinStorePackage> GetWinStorePackages(bool extractIconData);
    }
}
