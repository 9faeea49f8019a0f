using VMware.VSphere.Management.Models;
using VMware.VSphere.Management.Logger;
using Vim25Api;
using System;
using System.Collections.Generic;
using System.Linq;
using VMware.Interfaces.ExceptionHandling;
using VMware.Interfaces.Contracts;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;
using VMware.Interfaces.Operations;
using ManagedObjectReference = Vim25Api.ManagedObjectReference;
using LocalizableMessage = Vim25Api.LocalizableMessage;
using TaskInfo = VMware.Interfaces.Contracts.Generated.TaskInfo;
using TaskInfoState = VMware.Interfaces.Contracts.Generated.TaskInfoState;

namespace VMware.VSphere.Management.Operations
{
    /// <summary>
    /// Repesents the collection of datacenter operations supported by HVC.
    /// </summary>
    public class DatacenterOperations : IDatacenterOperations
    {
        /// <summary>
        /// The same property set is fetched when listing datacenters and when resolving one from a
        /// VM, so DatacenterView always gets the same properties.
        /// </summary>
        private static string[] datacenterProperties = new string[]
        {
            "name",
            "datastore",
            "vmFolder",
            "parent"
        };

        private VimPortType service;
        private ServiceContent serviceContent;

        /// <summary>
        /// Intializes the instance of the <see cref="DatacenterOperations"/> class.
        /// </summary>
        /// <param name="service">The service content of the service to connect to.</param>
        /// <param name="serviceContent">The service content of the server.</param>
        public DatacenterOperations(VimPortType service, ServiceContent serviceContent)
        {
            this.service = service;
            this.serviceContent = serviceContent;
        }

        /// <summary>
        /// Gets the datacenter managed object from the virtual machine for which the view is passed
        /// </summary>
        /// <param name="vmView">A view of the virtual machine.</param>
        /// <returns>The datacenter managed object.</returns>        
        public IDatacenter GetDatacenterFromVmView(IVirtualMachine vmView)
        {
            // Uses the vApp parent when Parent is null. With neither, the walk is skipped and
            // not-found is thrown.
            ManagedObjectReference parent = vmView.Parent != null ? ((VSphereManagedObjectReference)vmView.Parent).InternalMoRef : vmView.ParentVApp != null ? ((VSphereManagedObjectReference)vmView.ParentVApp).InternalMoRef : null;
            ObjectContent oc = null;

            DatacenterView datacenterView = null;
            // Climbs one level per server round trip until a Datacenter-typed reference is reached
            // or the chain ends.
            while (parent != null && (!(parent.type.Contains("Datacenter"))))
            {
                // Fetch the parent entity view for the entity passed.
                oc = VSphereUtilities.GetEntityViewByProperties(parent, new string[] { "parent" }, service, serviceContent);
                // A missing propSet yields a null parent, which ends the walk and leads to
                // not-found.
                parent = (ManagedObjectReference)oc.propSet?.First(prop => prop.name == "parent").val;
            }

            if (!(parent is null))
            {
                oc = VSphereUtilities.GetEntityViewByProperties(parent, datacenterProperties, service, serviceContent);
                datacenterView = new DatacenterView(service, serviceContent, oc);
            }
            else
            {
                VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Unable to find the datacenter for the VM: {0}.", vmView.Name);
                throw VMwareClientException.VmDataCenterNotFound(vmView.Name);
            }

            return datacenterView;
        }

        /// <summary>
        ///  Gets a datacenter managed object associated with the supplied datacenter name.
        /// </summary>
        /// <param name="datacenterName">The name of the datacenter to retrieve.</param>
        /// <returns>The datacenter managed object.</returns>
        public IDatacenter GetDataCenterView(string datacenterName)
        {
            // All datacenters are fetched and filtered locally. Names match ignoring case, and
            // with duplicate names the first one returned wins.
            ObjectContent datacenter = GetDatacenters()
                        .FirstOrDefault(dc => dc.propSet.First(prop => prop.name == "name").val.ToString()
                        .Equals(datacenterName, System.StringComparison.InvariantCultureIgnoreCase));

            if (datacenter == null)
                throw VMwareClientException.DataCenterNotFound(datacenterName);

            return new DatacenterView(service, serviceContent, datacenter);
        }

        /// <summary>
        /// Gets the list of all the datacenters in the system.
        /// </summary>        
        /// <returns>The list of datacenter managed objects.</returns>
        public IList<IDatacenter> GetDataCenterViewsByProps()
        {
            return GetDatacenters().
                ConvertAll<IDatacenter>((Converter<ObjectContent, IDatacenter>)
                ((dc) => { return new DatacenterView(service, serviceContent, dc); }
            ));
        }

        /// <summary>
        /// Sets the description of a task.
        /// </summary>
        /// <param name="taskMoRef">Managed object reference of the task.</param>
        /// <param name="description">The description of the task to updated.</param>
        public void SetTaskDescription(IManagedObjectReference taskMoRef, string description)
        {
            // The fixed key marks descriptions set here; GetTaskInfoDescription returns only
            // messages carrying this key.
            LocalizableMessage msg = new LocalizableMessage
            {
                key = "TaskDescription",
                message = description
            };

            this.service.SetTaskDescription(((VSphereManagedObjectReference)taskMoRef).InternalMoRef, msg);
        }

        /// <inheritdoc/>
        public string GetTaskInfoDescription(TaskInfo taskInfo)
        {
            // A null task info, a null description or any other key yields an empty string.
            if (taskInfo?.Description?.Key == "TaskDescription")
            {
                return taskInfo.Description.Message;
            }

            return string.Empty;
        }

        /// <inheritdoc/>
        public TaskInfoState GetTaskState(IManagedObjectReference taskMoRef)
        {
            // A task whose info cannot be read is reported as Success, so it never reads as
            // running or failed.
            if (!VSphereUtilities.TryGetTaskInfo(((VSphereManagedObjectReference)taskMoRef).InternalMoRef, service, serviceContent, out var taskInfo))
            {
                VSphereDiagnostics.TraceWarning(VSphereDiagnostics.Tracer(),
                    $"Could not fetch task info for task '{taskMoRef.Value}'. Assuming success.");

                return TaskInfoState.Success;
            }

            return VMwareAutoMapperProfile.Mapper.Map<TaskInfoState>(taskInfo.state);
        }

        /// <inheritdoc/>
        public List<TaskInfo> EnumerateTasks(IManagedObjectReference datacenterMoRef, List<TaskInfoState> taskStates, bool enumerateRecursively = false)
        {
            return VSphereUtilities.EnumerateTasks(service, serviceContent, (((VSphereManagedObjectReference)datacenterMoRef).InternalMoRef), taskStates, enumerateRecursively)
                .ConvertAll(t => VMwareAutoMapperProfile.Mapper.Map<TaskInfo>(t));
        }

        /// <summary>
        /// Gets the details of a datacenter 
        /// </summary>
        /// <param name="datacenterViews">views of the datacenters</param>
        /// <returns>Details of the datacenter</returns>
        internal List<DatacenterInfo> GetDataCenterInfo(List<IDatacenter> datacenterViews)
        {
            VSphereDiagnostics.TraceInformation(VSphereDiagnostics.Tracer(), "Discovering data center information.");
            var dataCenterInfos = new List<DatacenterInfo>();

            // Each element is cast to DatacenterView; any other IDatacenter implementation throws
            // InvalidCastException.
            foreach (DatacenterView dcView in datacenterViews)
            {
                DatacenterInfo dcInfo = new DatacenterInfo();
                dcInfo.Name = dcView.Name;
                dcInfo.RefId = dcView.MoRef.Value;
                dataCenterInfos.Add(dcInfo);
            }

            return dataCenterInfos;
        }

        private List<ObjectContent> GetDatacenters()
        {
            var datacenterProps = new PropertySpec
            {
                type = "Datacenter",
                pathSet = datacenterProperties
            };

            // This selection spec names the traversal spec below, so the traversal recurses into
            // nested folders.
            var childEntity = new SelectionSpec
            {
                name = "folder2childEntity"
            };

            // The name must equal childEntity.name for the recursion to resolve; only Folder
            // children are followed.
            var folderTraversalSpec = new TraversalSpec
            {
                type = "Folder",
                path = "childEntity",
                name = childEntity.name,
                selectSet = new SelectionSpec[] { childEntity }
            };

            var objectSpec = new ObjectSpec
            {
                obj = serviceContent.rootFolder,
                skip = true,
                selectSet = new SelectionSpec[] { folderTraversalSpec }
            };

            var specSet = new PropertyFilterSpec
            {
                propSet = new PropertySpec[] { datacenterProps },
                objectSet = new ObjectSpec[] { objectSpec }
            };

            return VSphereUtilities.RetrieveProperties(service, serviceContent, specSet);
        }
    }
}
