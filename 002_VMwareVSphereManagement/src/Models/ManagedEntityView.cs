/*
 * Base for views of vSphere managed objects built from a property collector result. The
 * constructor stores the service handles and then fills the view from an ObjectContent: the
 * reference, name and parent here, subclass fields through the abstract PopulateView, and into
 * UnmappedProperties each other returned property whose value is primitive or a managed object
 * reference, or an array of these. UpdateViewData reads the object again through
 * VSphereUtilities.RetrieveProperties and repeats the same population, so a view is refreshed in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using VMware.Interfaces.Models;
using VMware.VSphere.Management.Operations;

namespace VMware.VSphere.Management.Models
{
    internal abstract class ManagedEntityView : IManagedEntity
    {
        /// <summary>
        /// Properties this class reads itself. GetMappedProperties returns this array unless a
        /// subclass overrides it, and any name it lists is kept out of UnmappedProperties.
        /// </summary>
        private static string[] managedEntityViewProperties = new string[]
        {
            "name",
            "parent",
        };

        public ManagedEntityView(VimPortType service, ServiceContent serviceContent, ObjectContent objectContent)
        {
            UnmappedProperties = new Dictionary<string, object>();
            Service = service;
            ServiceContent = serviceContent;
            // The fields are assigned first because the virtual PopulateView runs from here,
            // before any subclass constructor body, so subclass population can rely only on these
            // fields and on static fields.
            PopulateManagedEntityView(objectContent);
        }

        public IManagedObjectReference MoRef { get; private set; }

        public string Name { get; private set; }

        public IManagedObjectReference Parent { get; private set; }

        public Dictionary<string, object> UnmappedProperties { get; private set; }

        protected VimPortType Service { get; private set; }

        protected ServiceContent ServiceContent { get; private set; }

        public void UpdateViewData()
        {
            UpdateViewData(null);
        }

        /// <summary>
        /// Builds a filter for this view's own reference. With no names it requests every property
        /// of the object's type and leaves pathSet empty; with names it requests only those paths,
        /// so UpdateViewData("name") fetches just the name.
        /// </summary>
        public void UpdateViewData(params string[] properties)
        {
            var moRef = ((VSphereManagedObjectReference)this.MoRef).InternalMoRef;
            var propertyFilterSpec = new PropertyFilterSpec();

            propertyFilterSpec.propSet = new[] { new PropertySpec() };
            propertyFilterSpec.propSet[0].all = (properties == null || properties.Length == 0);
            propertyFilterSpec.propSet[0].allSpecified = propertyFilterSpec.propSet[0].all;
            propertyFilterSpec.propSet[0].type = moRef.type;
            propertyFilterSpec.propSet[0].pathSet = properties;
            propertyFilterSpec.objectSet = new[] { new ObjectSpec() };
            propertyFilterSpec.objectSet[0].obj = moRef;
            propertyFilterSpec.objectSet[0].skip = false;

            ObjectContent objectContent = VSphereUtilities.RetrieveProperties(Service, ServiceContent, propertyFilterSpec).FirstOrDefault();
            // An empty result throws the DataCenterNotFound exception with the current Name,
            // whatever the object's type is.
            if (objectContent == null)
            {
                throw VMware.Interfaces.ExceptionHandling.VMwareClientException.DataCenterNotFound(Name);
            }
            else
            {
                PopulateManagedEntityView(objectContent);
            }
        }

        protected virtual string[] GetMappedProperties()
        {
            return managedEntityViewProperties;
        }

        protected abstract void PopulateView(ObjectContent objectContent);

        private void PopulateManagedEntityView(ObjectContent objectContent)
        {
            this.MoRef = new VSphereManagedObjectReference(objectContent.obj);
            if (objectContent.propSet == null)
            {
                throw VMware.Interfaces.ExceptionHandling.VMwareClientException.ObjectPropertiesNull();
            }

            object tempObject = null;
            var dictionary = objectContent.propSet.ToDictionary(p => p.name, p => p.val);

            if (dictionary.TryGetValue("name", out tempObject))
            {
                this.Name = tempObject == null ? null : tempObject.ToString();
            }

            if (dictionary.TryGetValue("parent", out tempObject))
            {
                this.Parent = new VSphereManagedObjectReference((ManagedObjectReference)tempObject);
            }

            PopulateView(objectContent);

            var mappedProperties = GetMappedProperties();

            // UnmappedProperties is never cleared, so keys from an earlier read remain after a
            // refresh unless the same key comes back. Arrays are judged by element type: an int[]
            // has element type int and is stored as it is, while a string has no element type, is
            // not primitive, and is left out like any data object.
            foreach (KeyValuePair<string, object> keyValuePair in dictionary.Where(kvp => !mappedProperties.Contains(kvp.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value))
            {
                Type type = keyValuePair.Value.GetType();

                if (keyValuePair.Value is System.Collections.IEnumerable)
                {
                    type = type.GetElementType() ?? type;
                }

                if (type.IsPrimitive)
                {
                    UnmappedProperties[keyValuePair.Key] = keyValuePair.Value;
                }
                else if (type == typeof(ManagedObjectReference))
                {
                    if (keyValuePair.Value is System.Collections.IEnumerable)
                    {
                        // This is stored as a lazy LINQ sequence, so the wrappers are created
                        // again each time it is enumerated.
                        UnmappedProperties[keyValuePair.Key] = ((IEnumerable<object>) keyValuePair.Value).Select(moRef => new VSphereManagedObjectReference((ManagedObjectReference) moRef));
                    }
                    else
                    {
                        UnmappedProperties[keyValuePair.Key] = new VSphereManagedObjectReference((ManagedObjectReference) keyValuePair.Value);
                    }
                }
            }
        }
    }
}
